namespace RaldeRix.Service.ServiceNode
{
    /// <summary>
    /// What IVideo.RecordVideo records: the order it belongs to.
    /// </summary>
    public class VideoParam
    {
    }

    /// <summary>
    /// Where IVideo.PreviewVideo shows the camera picture.
    /// </summary>
    public class PreviewVideoParam
    {
    }

    /// <summary>
    /// Where IVideo.SetSubTitle puts the subtitle on the picture.
    /// </summary>
    public class SubTitlePositionParam
    {
    }
}
