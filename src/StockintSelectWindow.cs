/*
 * Dialog for picking a stock-in order. The caller may pin the source order type, warehouse and
 * owner; each pinned field is set, disabled and marked keep_qp. Search results page in the upper
 * grid. Clicking a row binds that order's detail lines into the bottom tab with six goods-spec
 * captions. Double-clicking writes the row's id, number, owner and warehouse back into the
 * argument dictionary and closes with IDOK.
 */
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    //入库单查询  
    [Window(View = "stock_in/stockin_select.html", Title = "入库单据查询", Style = Style.WS_DLGFRAME, Width = 960, Height = 640)]
    class StockintSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        private Window errorWin;
        /// <summary>
        /// Spec captions built once on load and reused for every detail bind.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;
        protected override void OnLoad()
        {
            if (args != null && args.ContainsKey("order_type"))
            {
                Q("[qp='src_order_type']").SetValue(args["order_type"].ToInteger()).SetState(ElementState.STATE_DISABLED).SetAttr("keep_qp", string.Empty);
            }
            if (args != null && args.ContainsKey("warehouse_id"))
            {
                Q("[qp='warehouse_id']").SetValue(args["warehouse_id"].ToInteger()).SetState(ElementState.STATE_DISABLED).SetAttr("keep_qp", string.Empty);
            }
            if (args != null && args.ContainsKey("owner_id"))
            {
                Q("[qp='owner_id']").SetValue(args["owner_id"].ToInteger()).SetState(ElementState.STATE_DISABLED).SetAttr("keep_qp", string.Empty);
            }

            specCustHeaders = new Dictionary<string, string>();
            for (int i = 1; i <= 6; i++)
            {
                specCustHeaders["prop" + i] = Cache.GetCfg("goods_spec_prop" + i, String.Empty);
            }

            // The detail grid gets its query name and captions through an attach2 call before the
            // first search.
            Q("#stockin_order_detail_list").Xcall("attach2", new object[] { "stockin_order_detail_get_by_stockinid", specCustHeaders });
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // A still-open error window is closed along with this dialog; a DbException from that
            // close is ignored, and the reference is cleared either way.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(IDOK);
                }
            }
            catch (DbException)
            {
            }
            errorWin = null;
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // An empty extra dictionary is passed, so only the [qp] fields make up the query.
            string param = this.ToQueryParam(".flat_bar", new Dictionary<string, object>(), "[qp]");
            Q("#stockin_order_list").DbPageBind("stockin_order_query", new object[] { param });
        }

        [ClickTR("#stockin_order_list>tr:not(.header)")]
        private void OnClickOrderList()
        {
            //空白行按鼠标不会变成手指
            Element tr1 = Q("#stockin_order_list>tr:checked");
            // A click that leaves no checked row does nothing.
            if (tr1 == null)
            {
                return;
            }

            long stockInId = tr1.RecId();
            // The tab binder hands the selected id to OnBindTab together with the tab's name.
            BindTab("#bottom_tabs", OnBindTab, stockInId);
        }

        private void OnBindTab(string name, Element el, long stockInId)
        {
            switch (name)
            {
                // Only the detail tab has content; other tab names bind nothing.
                case "stockin_order_detail":
                    el.Q("#stockin_order_detail_list").DbPageBind2("stockin_order_detail_get_by_stockinid", new object[] { specCustHeaders, stockInId });
                    break;
            }
        }

        [DblClickTR("#stockin_order_list")]
        private void OnDoubleClickList()
        {
            Element tr1 = Q("#stockin_order_list>tr:checked");
            if (tr1 == null)
            {
                Alert("请选择其它入库单据", false);
                return;
            }

            // Results are written into the caller's dictionary, so this needs a non-null args; a
            // missing owner or warehouse reads as 0.
            args["orderId"] = tr1.RecId();
            args["orderNo"] = tr1.Field("stockin_no").GetValue();
            args["ownerId"] = tr1.GetData("owner_id",0);
            args["warehouseId"] = tr1.GetData("warehouse_id",0);

            EndDialog(IDOK);
        }
    }
}
