/*
 * System log viewer. On load it sets both date inputs and their defval attribute to today's
 * session date. It then runs the paged sys_log_other_search, filtered by the [qp] inputs in
 * .flat_bar.
 */
namespace RaldeRix.Control {
    using CommonUtil;
    using fastJSON;
    using Htmlayout;
    using Microsoft.CSharp.RuntimeBinder;
    using System.Runtime.CompilerServices;
    using System.Xml.Serialization;
    using System.Security.Cryptography;
    using Model;
    using Service;

    [Window(View = "statistic/SysLog.html", Title = "系统日志", Style = Style.WS_OVERLAPPEDWINDOW, Width = 1024, Height = 768)]
    public class SyslogWindow: BaseWindow<object> {
        public SyslogWindow() {}

        protected override void OnLoad() {
            // The date comes from Session.Now, formatted as yyyy-MM-dd, and the same string is
            // used for both value and defval.
            string today = Session.Now.ToString("yyyy-MM-dd");
            this.Q("#start_date").SetValue(today, true).SetAttr("defval", today, true);
            this.Q("#end_date").SetValue(today, true).SetAttr("defval", today, true);
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            var where = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#system_log_list").DbPageBind("sys_log_other_search", where);
        }
    }
}
