/*
 * Looks up goods barcodes by fuzzy search and returns the spec ids of the checked rows to the
 * caller. OnLoad presets the owner and barcode from args and runs the search once. Saving writes
 * the result into args and ends the dialog with 1.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "common/select_barcode.html", Title = "选择条码", Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 800, Height = 600)]
    class BarcodeSelectWindow : BaseWindow<Dictionary<String, Object>>
    {
        public BarcodeSelectWindow()
        {
            
        }

        protected override void OnLoad()
        {
            // A passed owner is fixed: it is set, kept as the element's defval, and disabled.
            if (args.ContainsKey("owner_id"))
            {
                int ownerId = (int)args["owner_id"];
                Q("#owner_id").SetValue(ownerId).SetAttr("defval", ownerId);
                Q("#owner_id").SetState(ElementState.STATE_DISABLED);
            }
            if (args.ContainsKey("barcode"))
            {
                Q("#barcode").SetValue((string)args["barcode"]);
            }
            OnSearch();
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            string queryArg = ToQueryParam(".flat_bar", "[qp]");
            Q("#barcode_list").DbBind("goods_barcode_fuzzy_get", queryArg);
            Q("#barcode_list").SetState(ElementState.STATE_FOCUS);
        }


        [Click("#btn_save")]
        [DblClickTR("#barcode_list")]
        private void OnSave()
        {
            List<Object> specIds = new List<Object>();
            List<Object> nums = new List<Object>();
            // specids and nums are parallel lists with one entry per checked row, each with a
            // quantity of 1. With no row checked, both lists are empty and the dialog still ends
            // with 1.
            ForEach((element =>
            {
                specIds.Add(element.GetData("spec_id", 0));
                nums.Add(1);
            }), "#barcode_list>tr:not(.header):checked");
            args["specids"] = specIds;
            args["nums"] = nums;
            EndDialog(1);
        }
    }
}
