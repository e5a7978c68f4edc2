/*
 * Modal picker for a stock batch. OnLoad copies the optional owner, spec, warehouse and show_all
 * arguments into filters or fields and runs the first search. A double-click on a result row
 * writes that row's id and batch number back into args and closes the dialog with 1.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "common/select_batch.html", Title = "选择批次", Style = Style.WS_THICKFRAME | Style.WS_CAPTION, Width = 800, Height = 600)]
    class BatchSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// These are filled only from args in OnLoad. warehouseId and showAll never appear as form
        /// fields and reach the query only through OnSearch, so they stay 0 when the caller omits
        /// them.
        /// </summary>
        int ownerId;
        int warehouseId;
        int specId;
        int showAll;
        protected override void OnLoad()
        {
            if (args.ContainsKey("ownerId"))
            {
                ownerId = (int)args["ownerId"];
                Q("#owner_id").SetValue((int)ownerId, true).SetAttr("defval", args["ownerId"], true);
                // The owner filter is locked once it is supplied, while the spec field set below
                // stays editable.
                Q("#owner_id").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            if (args.ContainsKey("specId"))
            {
                specId = (int)args["specId"];
                Q("#spec_id").SetValue(specId, true);

            }
            if (args.ContainsKey("warehouseId"))
            {
                warehouseId = (int)args["warehouseId"];
            }

            if (args.ContainsKey("show_all"))
            {
                showAll = (int)args["show_all"];
            }

            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", new Dictionary<string, object>{
                {"warehouse_id",warehouseId},
                {"show_all",showAll}});
            Q("#batch_list").DbPageBind("stock_goods_batch_select", queryParam);
        }

        [DblClickTR("#batch_list")]
        void OnSave()
        {
            var sel = Q("#batch_list>tr:checked");
            args["batch_id"] = sel.RecId();
            args["batch_no"] = sel.Field("batch_no").StringValue;
            EndDialog(1);
        }
    }
}
