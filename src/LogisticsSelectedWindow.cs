/*
 * Picker dialog that lists logistics companies filtered by .flat_bar, loading on open and when
 * #btn_serach is clicked. Confirming with the OK button or a double click writes the checked row's
 * record id, logistics_no and logistics_name into args as objectId, objectNO and objectName, then
 * closes with IDOK.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/logistics/logistics_selected.html",
        Style = Style.WS_CAPTION | Style.WS_THICKFRAME,
            Title = "物流选择", Width = 900, Height = 600)]
    class LogisticsSelectedWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_serach")]
        private void OnClickSearch()
        {
            string qs = this.ToQueryParam(".flat_bar");
            Q("#logistics_list").DbBind("cfg_logistics_query", qs);
        }

        [Click("#btn_ok")]
        [DblClickTR("#logistics_list")]
        private void OnSelectLogistics()
        {
            Element sel = Q("#logistics_list > tr:checked");
            if (sel == null)
            {
                Alert("请选择物流公司！");
                return;
            }
            // If the collected inputs lack logistics_no or logistics_name, the dictionary indexer
            // below throws KeyNotFoundException.
            Dictionary<string, object> Row
                = sel.Inputs("[field]:not([not_update]):not([not_insert])");
            //写输出参数
            args["objectId"] = sel.RecId();
            args["objectNO"] = Row["logistics_no"];
            args["objectName"] = Row["logistics_name"];

            this.EndDialog(IDOK);
        }
    }
}
