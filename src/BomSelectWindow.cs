/*
 * Lets the user pick a bill of materials from a paged list and hands the choice back to the caller
 * through the shared args dictionary. On load, both detail tables are attached, any owner passed
 * in args is set and locked, and the list is filled by an initial search. Clicking a row binds the
 * bottom tabs for that row's record id. A double-click or the menu command copies the row's name,
 * fee, remark and id into args and closes with IDOK.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(
        View = "goods/goods_process/bom_select.html",
        Title = "物料单选择",
        Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_OVERLAPPEDWINDOW | Style.WS_DLGFRAME,
        Width = 1024,
        Height = 768)]
    public class BomSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        public BomSelectWindow()
        {

        }

        protected override void OnLoad()
        {
            Q("#material_list").Xcall("attach", "goods_bom_get_detail");
            Q("#product_list").Xcall("attach", "goods_bom_get_detail");
            if (args.ContainsKey("owner_id"))
            {
                // The owner is set and disabled before the initial search at the end of OnLoad
                // runs.
                Q("#owner_id").SetValue(args["owner_id"], true).SetAttr("defval", args["owner_id"], true);
                Q("#owner_id").SetState(ElementState.STATE_DISABLED);
            }

            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // is_disabled 0 is always sent, merged with the [qp] inputs found under .flat_bar.
            var argsParam = new Dictionary<string, object> { { "is_disabled", 0 } };

            var p = ToQueryParam(".flat_bar", argsParam, "[qp]");
            Q("#bom_list").DbPageBind("goods_bom_query", p);
        }

        [DblClickTR("#bom_list > tr:not(.header)")]
        [Command("#mnu_select")]
        void OnDbClickBomList()
        {
            var dic = this.args;
            var selectElement = Q("#bom_list > tr:checked");
            // With no checked row, nothing is copied and the dialog stays open.
            if (selectElement == null) return;
            dic["bom_name"] = selectElement.Field("bom_name").GetValue();
            dic["bom_fee"] = selectElement.Field("bom_fee").GetValue();
            dic["bom_remark"] = selectElement.Field("bom_remark").GetValue();
            dic["bom_id"] = selectElement.RecId();
            EndDialog(IDOK);
        }

        [ClickTR("#bom_list > tr:not(.header)")]
        void OnClickTrBomList()
        {
            var selectElement = Q("#bom_list > tr:checked");
            if (selectElement == null) return;
            var bomId = selectElement.RecId();
            // The row's record id is passed on to OnBindTab as bomId.
            this.BindTab("#bottom_tabs", OnBindTab, bomId);
        }

        [Expanded("#bottom_tabs")]
        void OnChangeTabs()
        {
            // Rebinds the newly expanded tab for whichever row is currently checked.
            OnClickTrBomList();
        }

        void OnBindTab(string name, Element el, Int64 bomId)
        {
            // The second argument of goods_bom_get_detail is 0 for raw materials and 1 for
            // products. Any other tab name binds nothing.
            switch (name)
            {
                case "raw_material":
                    Q("#material_list").DbBind("goods_bom_get_detail", 0, bomId);
                    break;

                case "product":
                    Q("#product_list").DbBind("goods_bom_get_detail", 1, bomId);
                    break;

            }

        }
    }
}
