/*
 * Builds one settings row per logistics entry, letting the user pick a print template and a
 * printer for each. On load, every row is cloned from a hidden template row. Its dropdown is
 * filled only with the templates tied to that logistics id, and both widgets are set from local
 * config. Save walks the rows and writes the choices back under keys built from the logistics id,
 * then closes with 1.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 物流打印设置 
    /// </summary>
    [Window(View = "stock_out/stockout_sales/stock_sales_logistics_setting.html", Title = "物流单打印设置", Width = 700, Height = 500,
        Style = Htmlayout.Style.WS_DLGFRAME)]
    class LogisticsPrintSetting : BaseWindow<object>
    {
        protected override void OnLoad()
        { 
            Htmlayout.Element parent = Q("#logistics_list");
            Htmlayout.Element list_templete = Q("table.temp > tr");

            List<Row> templates = DB.Rows("cfg_print_template_logistics",0).ToList() ;
            List<Row> templates_d = new List<Row>();
            templates.ForEach((Row item) => { 
                // Wrapping in commas makes the lookup match whole ids: "3,12" becomes ",3,12,", so
                // searching for ",12," finds 12 but not 112 or 1.
                if (item["logistics_ids"].ToString() != string.Empty)
                    item["logistics_ids"] = "," + item["logistics_ids"] + ",";
                templates_d.Add(item);
            });

            RowSet logistics = DB.Rows("cfg_logistics_list");
            //生成物流打印设置
            foreach (var rec in logistics)
            { 
                // Each clone carries the logistics id as rec_id, which save later reads back with
                // RecId().
                var list = list_templete.Clone().AppendTo(parent); 
                list.SetAttr("rec_id", rec["logistics_id"]).Q(".logistics").SetValue(rec["logistics_name"]);
                
                //存储 物流下拉模板
                Htmlayout.Element setts = list.Q("widget.template>popup");
                foreach (var item in templates_d)
                {
                    if (item["logistics_ids"].ToString() != string.Empty && item["logistics_ids"].ToString().Contains("," + rec["logistics_id"]+","))
                    {
                        setts.Append(new Htmlayout.Element("option", item["title"]).SetAttr("value", item["rec_id"]));
                    } 
                }
                // Missing keys fall back to 0 for the template and an empty string for the
                // printer.
                var template_id = LDB.Cfg.Get("print_temp_logistics_" + rec["logistics_id"], 0);
                var printer = LDB.Cfg.Get("print_printer_logistics_" + rec["logistics_id"], string.Empty);
                list.Q("widget.template").SetValue(template_id);
                list.Q("widget.printers").SetValue(printer); 
            } 
        }

        /// <summary>
        /// [方法] 保存模板（以 print_temp_logistics_+物流ID 的方式保存到设置）
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            ForEach((Htmlayout.Element element) =>
            {
               long logistics_id = element.RecId();
               //获取模板 选中值 
               var template_id = element.Q("widget.template").GetValue();
               // Only a positive template id or a non-empty printer is written, so leaving a
               // choice empty keeps whatever value was stored before.
               if (template_id != null && template_id.ToInteger() > 0)
               {
                   LDB.Cfg["print_temp_logistics_" + logistics_id] = template_id.ToInteger();
               }
               //获取打印机
               var printer = element.Q("widget.printers").GetValue().ToString();
               if (printer != string.Empty)
               {
                   LDB.Cfg["print_printer_logistics_" + logistics_id] = printer;
               } 
            }, "#logistics_list > tr:not(.header)" );

            EndDialog(1);
        }
    }
}
