/*
 * Lets the user choose a label printer and, for each shop, a BarTender format, and keeps these
 * choices in local config. On load, the saved printer is restored and the format dropdown is
 * filled from a running BarTender instance. Then one row per shop is cloned from a template row,
 * with that shop's saved format preselected. Saving writes the printer and each row's chosen
 * option text, keyed by shop id, and closes the dialog with result 1.
 */
using Htmlayout;
using System;
using System.Linq;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stock_sales_shop_tag_print_setting.html", Title = "吊牌打印设置", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 700, Height = 500)]
    class ShopTagPrintSetting : BaseWindow<Object>
    {
        /// <summary>
        /// Dropdown filled by LoadBartenderTemplate and searched again by OnLoad when preselecting
        /// each shop's format.
        /// </summary>
        Element printTemplate;

        protected override void OnLoad()
        {
            Element shopTagList = Q("#shop_tag_list");
            Element shopTagTemp = Q("#shop_tag_temp > tr");

            var shopInfo = DB.Rows("sys_shop_list");

            Q("#printer_list").SetValue(LDB.Cfg.Get("stockout_sales_label_print_printer", string.Empty));

            // If BarTender is unreachable, no shop rows are built, so saving would store only the
            // printer.
            if (!LoadBartenderTemplate()) return;

            foreach (var row in shopInfo)
            {
                var elementShopTag = shopTagTemp.Clone().AppendTo(shopTagList);
                elementShopTag.SetAttr("rec_id", row["shop_id"]).Q(".shop").SetValue(row["shop_name"]);
                var selectedTemplateId = LDB.Cfg.Get("shop_tag_template_" + row["shop_id"], string.Empty);
                var templates = printTemplate.Q("popup");
                for (int i = 0; i < templates.Length; i++)
                {
                    // Preselects by position: a saved value that equals the option at index 2 sets
                    // that row's dropdown to 2.
                    if (templates[i] != null && selectedTemplateId.Equals(templates[i].StringValue))
                    {
                        elementShopTag.Q("#shop_tag_template").SetValue(i);
                    }
                }
            }
        }

        bool LoadBartenderTemplate()
        {
            dynamic bartenderApp = CommonUtil.DynamicScriptObject.GetObject("BarTender.Application");
            if (bartenderApp == null) {
                Alert("无法连接到BarTender!");
                return false;
            }
            printTemplate = Q("#shop_tag_template");
            var popup = printTemplate.Q("popup");
            popup.Clear();
           
            dynamic formats = bartenderApp.Formats;
            var count = formats.Count;
            // The bound is inclusive because index 0 is the 无 (none) entry and 1..count map to
            // formats, so 3 formats give 4 options.
            for (int i = 0; i <= count; i++)
            {
                if (i == 0)
                {
                    //添加无选项
                    Element et = new Element("option", "无");
                    et.SetAttr("value", i);
                    popup.Append(et);
                }
                else
                {
                    dynamic nextFormat = formats.GetFormat(i);
                    var title = nextFormat.Title;
                    Element option = new Element("option", title);
                    option.SetAttr("value", i);
                    popup.Append(option);
                }
            }
            // Defaults to the none entry.
            printTemplate.SetValue(0);
            return true;
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var selectedPrinter = Q("#printer_list").GetValue();
            LDB.Cfg["stockout_sales_label_print_printer"] = selectedPrinter;
            Q("#shop_tag_list").ForEach(rec =>
            {
                var recId = rec.RecId();
                // Stores the option's visible text rather than its numeric value.
                var selectedTemplate = rec.Q("#shop_tag_template option:current").GetText();
                LDB.Cfg["shop_tag_template_" + recId] = selectedTemplate;
            }, "tr:not(.header)");

            EndDialog(1);
        }
    }
}
