namespace RaldeRix.Service.ServiceNode
{
    /// <summary>
    /// What IVideo.RecordVideo records: the order it belongs to.
    /// </summary>
    public class VideoParam
    {
        /// <summary>The kind of order (VideoRecorder.NewRecord's orderType: 1 sales, 5 packing...).</summary>
        public int orderType;
        public long orderId;
    }

    /// <summary>
    /// Where IVideo.PreviewVideo shows the camera picture.
    /// </summary>
    public class PreviewVideoParam
    {
        public Htmlayout.Element previewElement;
        public int width;
        public int height;
    }

    /// <summary>
    /// Where IVideo.SetSubTitle puts the subtitle on the picture.
    /// </summary>
    public class SubTitlePositionParam
    {
    }
}
