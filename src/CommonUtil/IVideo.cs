/*
 * Defines a video contract: recording and previewing can start separately or together, each with
 * its own close call, plus a subtitle overlay and a check for active work.
 */
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using RaldeRix.Service.ServiceNode;

namespace CommonUtil
{
    public interface IVideo
    {
        void RecordAndPreviewVideo(VideoParam videoParam, PreviewVideoParam previewVideoParam);

        void RecordVideo(VideoParam param);

        void CloseRecordVideo();

        void PreviewVideo(PreviewVideoParam param);

        void ClosePreviewVideo();

        void CloseRecordAndPreviewVideo();

        void SetSubTitle(string subTitle, SubTitlePositionParam position);

        bool IsWorking();
    }
}
