/*
 * Defines an empty 700 by 350 child window for playback_video.html; VideoSettingWindow finds it as
 * the widget it plays server previews into.
 */
using Htmlayout;
namespace RaldeRix.Control
{
    [Window(
        View = "setting/video/playback_video.html",
        Title = "回放视频",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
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
