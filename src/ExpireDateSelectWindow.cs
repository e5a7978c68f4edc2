/*
 * Modal picker for an expiry date of a spec's stock. OnLoad presets and locks whichever filters
 * the caller supplied, then runs the first paged search. A double-click returns the chosen row's
 * expiry date, position number and position id through args and closes the dialog with 1.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "common/select_expire_date.html", Title = "选择有效期", Style = Style.WS_THICKFRAME | Style.WS_CAPTION, Width = 1024, Height = 800)]
    class ExpireDateSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            if (args.ContainsKey("spec_id"))
            {
                Q("#spec_id").SetValue((int)args["spec_id"], true);
                Q("#spec_id").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            if (args.ContainsKey("spec_no"))
            {
                Q("[qp='spec_no']").SetValue(args["spec_no"].ToString(), true);
                Q("[qp='spec_no']").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            if (args.ContainsKey("owner_id"))
            {
                Q("[qp='owner_id']").SetValue(args["owner_id"].ToInteger(), true);
                Q("[qp='owner_id']").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            // A warehouse id of 0 or less counts as absent and leaves that filter editable; the
            // same holds for an empty position_no below.
            if (args.ContainsKey("warehouse_id") && args["warehouse_id"].ToInteger() > 0)
            {
                Q("[qp='warehouse_id']").SetValue(args["warehouse_id"].ToInteger(), true);
                Q("[qp='warehouse_id']").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            if (args.ContainsKey("position_no") && !string.IsNullOrEmpty(args["position_no"].ToString()))
            {
                Q("[qp='position_no']").SetValue(args["position_no"].ToString(), true);
                Q("[qp='position_no']").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            // defect comes only from args and defaults to 0. It is merged with the current
            // .flat_bar filter values on every search, including values the user changes later.
            var queryParam = this.ToQueryParam(".flat_bar", new Dictionary<string, object>{ { "defect" , args.ContainsKey("defect") ? args["defect"].ToInteger() : 0 }});
            Q("#expire_date_list").DbPageBind("stock_goods_expire_date_select", queryParam);
        }

        [DblClickTR("#expire_date_list")]
        void OnSave()
        {
            var sel = Q("#expire_date_list > tr:checked");
            args["expire_date"] = sel.Field("expire_date").StringValue;
            args["position_no"] = sel.Field("position_no").StringValue;
            // The position id is read from the row's data-rec_id attribute rather than a field,
            // and is 0 when the attribute is missing.
            args["position_id"] = sel.GetData("rec_id", 0);
            EndDialog(1);
        }
    }
}
