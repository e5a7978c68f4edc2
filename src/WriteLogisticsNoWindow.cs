/*
 * Collects a list of logistics numbers. args arrives as the starting list, and each entry or
 * scanned number becomes a row cloned from a hidden template row. Checked rows can be deleted, and
 * saving rebuilds args from the grid before ending with 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using System.Windows.Forms;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/write_logistics_no.html", Title = "批量填写物流单号页面", Style = Htmlayout.Style.WS_DLGFRAME, Width = 350, Height = 600)]
    class WriteLogisticsNoWindow : BaseWindow<List<String>>
    {
        public WriteLogisticsNoWindow()
        {
        }

        protected override void OnLoad()
        {
            // Focus on the scan box is set after a 10 ms timeout rather than directly during
            // loading.
            Window.SetTimeout(() => Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0), 10);
            // args must not be null. An empty list just leaves the grid empty.
            if (args.Count == 0)
            {
                return;
            }
            Element tbList = Q("#logistics_no_list");
            for (int i = 0; i < args.Count; i++)
            {
                // The template row is cloned for every entry so the template itself never joins
                // the list. The value is set only after the row is appended.
                Element tr = Q("#logistics_no_list_temp > tr").Clone();
                tbList.Append(tr);
                tr.Field("logistics_no").SetValue(args[i]);
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // args is rebuilt from the rows in the grid, so deleting a row removes its number.
            // Duplicates are skipped by exact string match.
            args.Clear();
            Q("#logistics_no_list").ForEach((element) =>
            {
                String str = element.Field("logistics_no").StringValue;
                if (!args.Contains(str))
                {
                    args.Add(str);
                }
            }, "tr:not(.header)");
            EndDialog(1);
        }

        [Click("#btn_logistics_delete")][Command("#mnu_btn_delete")]
        void OnClickDeleteLogisiticsInfo()
        {
            Element el = Q("#logistics_no_list > tr:checked");
            if (el == null)
            {
                Alert("请选择要删除的物流单号");
                return;
            }
            // Destroys every checked row, not only the first one tested above.
            S("#logistics_no_list > tr:checked").Destroy();
        }

        [Click("#btn_input_scan_no")]
        void OnScanLogistics()
        {
            String str = Q("#edt_scan_no").StringValue;
            // Empty input is ignored. The box is cleared before the row is added, and repeated
            // numbers are allowed here until save removes them.
            if (string.IsNullOrEmpty(str))
            {
                return;
            }
            Q("#edt_scan_no").SetValue(String.Empty);
            Element el = Q("#logistics_no_list_temp > tr").Clone();
            Q("#logistics_no_list").Append(el);
            el.Field("logistics_no").SetValue(str);
        }
    }
}
