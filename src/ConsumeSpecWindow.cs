/*
 * Main consumables window: paged search results, a bottom tab with the in/out log of the clicked
 * item, and actions on the list. Add and modify both open ConsumeSpecDetailWindow, in create or
 * edit mode, and refresh the list when it returns 1. Re-enabling selected items imports their ids
 * first and then runs an update that takes only the flag value.
 */
using System;
using System.Collections.Generic;

using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    /**
     * @Html:consume/consume_spec.html
     * @Title:耗材品列表
     */
    [Window(View = "consume/consume_spec.html"
        , Style = Style.WS_SYSMENU | Style.WS_THICKFRAME
        , Title = "耗材品列表"
        , Width = 900
        , Height = 600
        )]
    public class ConsumeSpecWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            this.Q("#consume_spec_list").Xcall("attach", "consume_goods_query");
            this.Q("#spec_log_list").Xcall("attach", "consume_inout_log_goods_query_for_goods");
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Filter built only from the [qp] elements in .flat_bar; unlike the picker, disabled
            // items are not excluded.
            var sql_filter = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#consume_spec_list").DbPageBind("consume_goods_query", sql_filter);
        }

        [ClickTR("#consume_spec_list")]
        private void OnCLickTrConsumeList()
        {
            // A click that leaves no checked row does nothing.
            var els = this.Q("#consume_spec_list>tr:checked");
            if (els == null)
            {
                return;
            }
            long consumeId = els.RecId();
            // The clicked row's id is handed to BindTab and arrives as OnBindTab's last parameter.
            BindTab("#bottom_tabs", new Action<string, Element, long>(OnBindTab), (object)consumeId);
        }

        private void OnBindTab(string name, Element el, long consumeId)
        {
            // Only the "spec_log" tab loads data; other tab names are ignored.
            switch (name)
            {
                case "spec_log":
                    el.Q("#spec_log_list").DbBind("consume_inout_log_goods_query_for_goods", consumeId); ;
                    break;
            }
        }

        [Click("#btn_add_consume")]
        private void OnClickAddConsume()
        {
            // No "consumeId" key, so the detail dialog opens in create mode.
            Dictionary<string, object> args = new Dictionary<string, object>();
            var su = this.DoModal<ConsumeSpecDetailWindow, Dictionary<string, object>>(null, args, null);
            if (su == 1)
            {
                this.Q("#consume_spec_list").Xcall("refresh");
            }
        }

        [Click("#btn_modify")]
        [DblClickTR("#consume_spec_list")]
        private void OnClickModify()
        {
            Element e_consumetr = this.Q("#consume_spec_list>tr:checked");
            if (e_consumetr == null)
            {
                this.Alert("请选择耗材品");
                return;
            }
            var args = new Dictionary<string, object>();
            // Supplying the row's consume_id switches the detail dialog into edit mode.
            args["consumeId"] = e_consumetr.GetData("consume_id");
            var su = this.DoModal<ConsumeSpecDetailWindow, Dictionary<string, object>>(null, args, null);
            if (su == 1)
            {
                this.Q("#consume_spec_list").Xcall("refresh");
            }
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
            this.ExportListView("#consume_spec_list");
        }

        [Command ("#mnu_disabled_cancel")]
        private void OnClickCancelDisabled()
        {
            var consumeList = this.Q("#consume_spec_list").SelectedRowsId();
            if (consumeList == null || consumeList.Count == 0)
            {
                this.Alert("请选中要启用的耗材品");
                return;
            }
            // The selected ids are imported as JSON first, then the update runs with flag 0 and no
            // ids of its own, so these two calls must stay in this order.
            DB.Exec("sys_import_tmp", JSON.Stringify(consumeList));
            DB.Exec("consume_goods_update_disabled",0);
            this.Q("#consume_spec_list").Xcall("refresh");
        }
    }
}
