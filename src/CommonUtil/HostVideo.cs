using Htmlayout;
using RaldeRix.Service;
using RaldeRix.Service.ServiceNode;

namespace CommonUtil
{
    /// <summary>
    /// IVideo over the host program's camera recorder (the Utils internal calls and
    /// VideoRecorder, which registers each recording with the server): one recording and one
    /// preview at a time, for the window that asked for it.
    /// </summary>
    public class HostVideo : IVideo
    {
        readonly Window window;

        public HostVideo(Window window)
        {
            this.window = window;
        }

        public void RecordAndPreviewVideo(VideoParam videoParam, PreviewVideoParam previewVideoParam)
        {
            VideoRecorder.NewRecord(videoParam.orderType, videoParam.orderId, window, null,
                previewVideoParam.previewElement, previewVideoParam.width, previewVideoParam.height);
        }

        public void RecordVideo(VideoParam param)
        {
            VideoRecorder.NewRecord(param.orderType, param.orderId, window);
        }

        public void CloseRecordVideo()
        {
            Utils.VideoCloseRecord();
        }

        public void PreviewVideo(PreviewVideoParam param)
        {
            Utils.PreviewVideo(param.previewElement, param.width, param.height);
        }

        public void ClosePreviewVideo()
        {
            VideoUtils.StopPreviewVideo();
        }

        public void CloseRecordAndPreviewVideo()
        {
            Utils.VideoCloseRecord();
            VideoUtils.StopPreviewVideo();
        }

        public void SetSubTitle(string subTitle, SubTitlePositionParam position)
        {
            Utils.SetSubTitle(subTitle);
        }

        public bool IsWorking()
        {
            return Utils.VideoGetIsWorking();
        }
    }
}
