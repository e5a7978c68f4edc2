/*
 * A child window hosts an ActiveX browser control that opens a page on the application's push
 * host. The session id is passed as the "sid" query value. A true window argument opens the window
 * maximized.
 */
using System.IO.Compression;
using Htmlayout;

using CommonUtil;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(
        View = "setting/basic/position/goods_position_draw.html",
        Title = "货位分布图",
        Style = Style.WS_THICKFRAME |
                Style.WS_MAXIMIZEBOX | Style.WS_CHILD,
        Width = 1024, Height = 768)]
    public class GroupPositionDrawWindow : BaseWindow<bool>
    {
        private dynamic web;
        private string host = string.Empty;

        protected override void OnLoad()
        {
            if (args) ShowWindow(SW_MAXIMIZE);
            web = AxCtrl("#web_ctrl");
            web.RegisterAsDropTarget = false;
            web.Silent = true;
            host = Utils.GetAppPushHost();
            web.Navigate("http://" + host + "/basic_service/hot_pos/php/home.php?sid=" + Session.SID());
        }
    }
}
