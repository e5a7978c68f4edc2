/*
 * Shows goods box codes page by page, filtered by the [qp] inputs inside .flat_bar, with a log
 * list for whichever row is clicked. The new and edit buttons open modal dialogs. After the new
 * dialog the whole list refreshes, and after the edit dialog only the edited row refreshes, each
 * only when the dialog returns 1. On load the log list is attached to its search procedure and a
 * first search runs.
 */
namespace RaldeRix.Control {
    using CommonUtil;
    using fastJSON;
    using Htmlayout;
    using Microsoft.CSharp.RuntimeBinder;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Xml.Serialization;
    using System.Security.Cryptography;
    using Model;
    using Service;

    [Window(View = "goods/goods_boxcode/goods_boxcode.html", Title = "货品箱码", Width = 700, Height = 350, Style = Style.WS_OVERLAPPEDWINDOW)]
    class GoodsBoxCodeWindow: BaseWindow<object> {
        public GoodsBoxCodeWindow() {}

        protected override void OnLoad() {
            // The log list is attached before the first search so that later DbBind calls have a
            // procedure to use.
            this.Q("#boxcode_log_list").Xcall("attach", "goods_boxcode_log_search");
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            var where = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#goods_boxcode_info").DbPageBind("goods_boxcode_query", where);
        }

        [ClickTR("#goods_boxcode_info")]
        void OnClickBoxcodeList() {
            // The selected row's record id is the only parameter of the log search.
            long boxid = this.Q("#goods_boxcode_info").SelectedRow().RecId();
            this.Q("#boxcode_log_list").DbBind("goods_boxcode_log_search", boxid);
        }

        [Click("#btn_new_goods_boxcode")]
        void OnClickNewGoodsBarCode() {
            var args = new Dictionary<string, object>();
            var owner_id = this.Q("[qp='owner_id']").IntegerValue;
            // IntegerValue gives 0 when no owner is chosen, and a new box code needs an owner to
            // pass to the add dialog.
            if(owner_id == 0) {
                this.Alert("请选择货主后新建箱码", false, "旺店通WMS");
                return;
            }
            args["owner_id"] = owner_id;
            // Any result other than 1 leaves the list as it is.
            if(this.DoModal<GoodsBoxcodeAddWindow, Dictionary<string, object>>(null, args) != 1) {
                return;
            }
            this.Q("#goods_boxcode_info").Xcall("refresh");
        }

        [Click("#btn_chg_goods_boxcode"), DblClickTR("#goods_boxcode_info")]
        void OnClickChgGoodsBarCode() {
            // This is the checked row rather than the clicked one, and it is null when no row is
            // checked.
            var current_one = this.Q("#goods_boxcode_info >tr:checked");
            if(current_one == null) {
                this.Alert("请选择要修改的箱码！", false, "旺店通WMS");
                return;
            }

            // The id is narrowed to int to match GoodsBoxCodeNewWindow's argument, where a
            // positive value puts it in edit mode.
            var id = (int)current_one.RecId();
            if(this.DoModal<GoodsBoxCodeNewWindow, int>(null, id) != 1) {
                return;
            }
            // Only this row is reloaded from goods_boxcode_get_by_recid, so the current page and
            // scroll position are kept.
            current_one.Bind("goods_boxcode_get_by_recid", id);
        }
    }
}
