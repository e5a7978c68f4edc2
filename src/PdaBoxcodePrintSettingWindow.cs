/*
 * Edits the PDA print port record and picks the boxcode print template and printer. OnLoad binds
 * the port fields by the port id and unique code it is given, and sets whether ip and port are
 * read-only from the stored auto-get flag. It then clones one row into the list and fills that
 * row's popup with the templates of type pda_moregoods_boxcode. Save writes the chosen template
 * and printer to local config, sends the port fields to cfg_print_port_update and ends the dialog
 * with 1. The caller reloads the port only when it gets that 1.
 */
using Htmlayout;
using System.Collections.Generic;
using System.Linq;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    /// <summary>
    /// PDA箱码打印设置
    /// </summary>
    [Htmlayout.Window(View = "stock/stock_barcode_print/stock_pda_print_setting.html", Title = "PDA箱码打印设置", Style = Style.WS_DLGFRAME, Height = 500, Width = 900)]
    class PdaBoxcodePrintSettingWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // Both keys must be present in args; the print window always passes port_id and
            // unique_code.
            int portId = args["port_id"].ToInteger();
            int uniqueCode = args["unique_code"].ToInteger();

            this.Q("#port_info").DbBind("cfg_print_port_get", portId, uniqueCode);

            bool auto = LDB.Cfg.Get("pda_print_ip_auto_get", true);

            // With auto-get off, the read-only state is cleared so ip and port can be typed.
            if (!auto)
            {
                S("#ip,#port").SetState(0, Htmlayout.ElementState.STATE_READONLY);
            }

            var listView = this.Q("#boxcode_list");
            var temp = Q("#boxcode_temp > tr");

            List<Row> boxCodeTemplates = new List<Row>();
            List<Row> boxcodeTemplates_d = new List<Row>();

            boxCodeTemplates = DB.Rows("cfg_print_template_by_type", "pda_moregoods_boxcode").ToList();
            boxCodeTemplates.ForEach(item =>
            {
                boxcodeTemplates_d.Add(item);
            });

            //获取打印配置信息
            var source_s = temp.Clone().AppendTo(listView);
            var newTemplate = source_s.Q(".boxcode_template > popup");
            int printTemplate = 0;
            string printPrinter = string.Empty;

            foreach (var item in boxcodeTemplates_d)
            {
                newTemplate.Append(new Htmlayout.Element("option", item["title"]).SetAttr("value", item["rec_id"]));
            }

            // These are the values saved earlier, or 0 and empty if none were saved, so the cloned
            // row shows the current choice.
            printTemplate = LDB.Cfg.Get("print_template_boxcode", 0);
            printPrinter = LDB.Cfg.Get("print_printer_boxcode", string.Empty);
            source_s.Q(".boxcode_template").SetValue(printTemplate);
            source_s.Q("widget.boxcode_printers").SetValue(printPrinter);
        }

        [Click("#auto_get")]
        private void OnClickAutoGet()
        {
            var status = this.Q("#auto_get").GetValue().ToBool();        // true表示自动获取

            // The flag is stored as soon as the box is clicked, so it stays even if the dialog is
            // closed without saving.
            LDB.Cfg["pda_print_ip_auto_get"] = status;
            if (status)
            {
                S("#ip,#port").SetState(ElementState.STATE_READONLY);
                string ip = Utils.GetLocalIp();
                int port = Utils.PortOccupancy(ip, 0);

                Q("#ip").SetValue(ip);
                Q("#port").SetValue(port);
            }
            else
            {
                S("#ip,#port").SetState(0, Htmlayout.ElementState.STATE_READONLY);
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            ForEach(element =>
            {
                var template = element.Q("widget.boxcode_template").GetValue();
                // Only a positive template id replaces the stored one, so an empty or zero choice
                // keeps the previous template.
                if (template != null && template.ToInteger() > 0)
                {
                    LDB.Cfg["print_template_boxcode"] = template.ToInteger();
                }
                var printer = element.Q("widget.boxcode_printers").StringValue;
                if (printer != string.Empty)
                {
                    LDB.Cfg["print_printer_boxcode"] = printer;
                }
            }, "#boxcode_list > tr:not(.header)");

            // Only inputs that have a field attribute and are not marked not_update or not_insert
            // go into the update.
            string query = Window.ToQueryParam(Q("#port_info").Inputs("[field]:not([not_update]):not([not_insert])"));
            DB.Exec("cfg_print_port_update", query);
            // A result of 1 tells the print window to re-read the port record.
            EndDialog(1);
        }
    }
}
