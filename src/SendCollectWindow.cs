/*
 * Shows a shipping summary for a consignment time range, grouped by the option chosen in
 * #type_collect_list. On open the range defaults to the first of the current month at 00:00:00
 * through today at 23:59:59, both taken from Session.Now. A search runs at once with these
 * defaults.
 */
namespace RaldeRix.Control
{
    using Htmlayout;
    using RaldeRix.Model;
    using RaldeRix.Service;
    using CommonUtil;

    [Window(Title="发货汇总", View="statistic/sta_send/send_collect.html", Width=960, Height=640, Style = Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX | Style.WS_DLGFRAME)]
    internal class SendCollectWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // For example, on the 15th of a month the range becomes the 1st at 00:00:00 to the
            // 15th at 23:59:59; defval keeps these as the reset values.
            string str = Session.Now.ToString("yyyy-MM-01");
            str = str + " 00:00:00";
            this.Q("#consign_from").SetValue(str, true).SetAttr("defval", str, true);
            string str2 = Session.Now.ToString("yyyy-MM-dd");
            str2 = str2 + " 23:59:59";
            this.Q("#consign_to").SetValue(str2, true).SetAttr("defval", str2, true);
            this.OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            int num = this.Q("#type_collect_list").GetValue().ToInteger();
            string param = this.ToQueryParam(".flat_bar", "[qp]");
            // Values 1, 2 and 3 group by owner, warehouse and logistics; any other value leaves
            // the list as it was.
            switch (num)
            {
                case 1:
                    this.Q("#collect_list").DbBind("sta_send_collect_byowner", new object[] {param});
                    return;

                case 2:
                    this.Q("#collect_list").DbBind("sta_send_collect_bywarehouse", new object[] {param});
                    return;

                case 3:
                    this.Q("#collect_list").DbBind("sta_send_collect_bylogistics", new object[] {param});
                    return;
            }
        }
    }
}
