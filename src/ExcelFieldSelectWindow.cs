using Htmlayout;
using System.Collections.Generic;
using CommonUtil;
namespace RaldeRix.Control
{
    [Window(View = "common/excel_field_select.html", Title = "导入时选择列", Style = Style.WS_DLGFRAME, Width = 300, Height = 200)]
    class ExcelFieldSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        public ExcelFieldSelectWindow() : base()
        {
        }
        protected override void OnLoad()
        {
            SetTitle("选择EXCEL中“" + args["field"] + "”列");
            int firstValue = 0;
            Element optiongroup = Q("#selector > popup > optgroup");
            // args must hold "options" as a list of dictionaries keyed 0 and 1; each entry's key 0
            // is the option value and key 1 its visible text.
            foreach (Dictionary<int, string> element in (List<Dictionary<int, string>>)args["options"])
            {
                // The first entry's value (its column index) is kept in firstValue; later entries
                // cannot replace it unless that value is 0.
                if (firstValue == 0)
                {
                    firstValue = element[0].ToInteger();
                }
                optiongroup.Append(new Element("option", element[1]).SetAttr("value", element[0]));
            }
        }
        [Click("#btn_confirm")]
        void OnEnsure()
        {
            object val = Q("#selector").GetValue();
            // A null value means no column was chosen, so the dialog stays open and args gets no
            // "value".
            if (val == null)
            {
                Alert("请选择" + args["field"], false, "云仓WMS");
                return;
            }
            args["value"] = val;
            EndDialog(1);
        }
    }
}
