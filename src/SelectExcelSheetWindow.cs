/*
 * Lets the user choose one worksheet from args["options"] and hands it back to the caller as
 * args["activeSheet"].
 */
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "common/import/select_sheet.html", Title = "选择工作表", Width = 400, Height = 200)]
    class SelectExcelSheetWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // options can be any enumerable; OptionList.FromArray turns it into the choices of the
            // sheet list.
            Q("#sheet_list").FillOptions(OptionList.FromArray((IEnumerable) args["options"]), true);
        }

        [Click("#btn_ok")]
        void OnOK()
        {
            args["activeSheet"] = Q("#sheet_list").GetValue();
            EndDialog(IDOK);
        }
    }
}
