/*
 * Summarizes the unpicked goods of a pick list and can print a shortage replenishment sheet. On
 * load, the spec_detail counts are imported as temporary rows and the goods list is bound by pick
 * list number. OK closes with is_print set to 0. The print button builds shortage data for pick_id
 * and previews or prints it without closing the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// 未分拣汇总
    /// </summary>
    [Window(View = @"stock_out/stockout_sales/stock_sales_sort_unpick.html", Title = "未分拣汇总",
        Style = Style.WS_OVERLAPPEDWINDOW, Width = 1100, Height = 600)]
    class StockoutSalesSortUnpickWindow : BaseWindow<Dictionary<string,object>>
    {
        protected override void OnLoad()
        {
            string picklist_no = args["picklist_no"].ToString();
            Dictionary<string,object> spec_detail = args["spec_detail"] as Dictionary<string, object>;
            List<object> importer = new List<object>();
            // Each spec_detail entry becomes a row of key, quantity and an empty string. The whole
            // list is sent as JSON to sys_import_tmp before the goods list is bound.
            foreach (var key in spec_detail.Keys)
            {
                decimal num = spec_detail[key].ToDecimal(0);
                importer.Add(new object[] {key, num, string.Empty});
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(importer));

            Q("#goods_list").DbBind("stockout_sales_sort_unpick", picklist_no);
            Window.SetTimeout(() => { Q("#btn_ok").SetState(ElementState.STATE_FOCUS); }, 10);
        }
        [Click("#btn_ok")]
        private void OnClickOk()
        {
            args["is_print"] = 0;
            EndDialog((int)IDOK);
        }


        [Click("#btn_print_unpick")]
        private void OnClickPrintUnick(Element btn)
        {
            Dictionary<long, Dictionary<string, object>> map = args["stockout_map"] as Dictionary<long, Dictionary<string, object>>;
            // An empty stockout_map is reported as everything already picked, and no print
            // settings are shown.
            if (map.Count == 0)
            {
                Alert("货品已经全部分拣", false, "旺店通WMS");
                return;
            }

            List<long> ids = new List<long>() { args["pick_id"].ToLong() };

            Dictionary<string, object> spec_detail = args["spec_detail"] as Dictionary<string, object>;

            List<object> detailParams = new List<object>();

            foreach (var shortageSkuArr in spec_detail) 
            {
                decimal skuNum = spec_detail[shortageSkuArr.Key].ToDecimal(0);
                detailParams.Add(new object[] {shortageSkuArr.Key, skuNum});
            }

            // Print settings for template type 19 are requested. A null result ends the method,
            // and actions other than preview and print do nothing.
            Dictionary<string, object> seting = CommonPrintSettingWindow.Get(this, 19, true);

            if (seting == null) return;

            switch (seting["action"].ToString())
            {
                case "preview":

                    Func<PrintTemplate, List<long>, object, List<PrintData>> getPringData = (doc, orders, sort)
                         => StockSplitOrderCreateWindow.GetShortageData(orders, doc, detailParams, args["pick_id"].ToInteger(), 2);

                    // The preview builds its data through the same shortage query with the chosen
                    // template. Only IDOK from the preview falls through to the print case.
                    if (this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams()
                    {
                        Template = seting["template"].ToInteger(),
                        More = true,
                        Orders = ids,
                        GetPrintData = getPringData

                    }) != (int)IDOK)
                        return;
                    goto case "print";

                case "print":

                    // The template is loaded with the selected printer, and each returned print
                    // data item is printed once under a fixed title.
                    PrintTemplate template = PrintTemplate.Load(seting["template"].ToInteger(), seting["printer"].ToString(), false);

                    List<PrintData> items = StockSplitOrderCreateWindow.GetShortageData(ids, template, detailParams, args["pick_id"].ToInteger(), 2);

                    foreach (var item in items) 
                    {
                        PrintTemplate.SimplePrint(template, "缺货补货单", item.Order, item.Tables, 1);
                    }

                    break;
            }


        }
    }
}
