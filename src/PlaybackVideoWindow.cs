using Htmlayout;
namespace RaldeRix.Control
{
    [Window(
        View = "setting/video/playback_video.html",
        Title = "回放视频",
        Style = Style.WS_Child | Style.WS_Visible | Style.WS_ClipChildren,
        Width = 700,
        Height = 350
   )]
    class PlaybackVideoWindow : BaseWindow<int>
    {
        public PlaybackVideoWindow()
        {
        }

        protected override void OnLoad()
        {
        }
    }
}
