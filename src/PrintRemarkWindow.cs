/*
 * Popup dialog for editing a print remark. It shows args["message"] on load. On save it writes the
 * edited text back into args["message"] and closes with result 1, so the caller can read the new
 * text.
 */
using System;
using System.Collections.Generic;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "common/note.html", Title = "打印备注", Style = Style.WS_POPUP, Width = 600, Height = 400)]
    class PrintRemarkWindow : BaseWindow<Dictionary<string, object>>
    {
        public PrintRemarkWindow()
        {
        }
        protected override void OnLoad()
        {
            if (args.ContainsKey("title"))
            {
                SetTitle((string)args["title"]);
            }
            Q("#message").SetValue((string)args["message"], true);
        }

        [Click("#btn_save")]
        void OnSave()
        {
            Object message = Q("#message").GetValue();
            // The database update runs only when the caller passed a trade_id; without one, the
            // dialog just hands the text back.
            if (args.ContainsKey("trade_id"))
            {
                RaldeRix.Model.DB.Exec("sales_trade_update_print_remark", new Dictionary<string, object> {
                    {"trade_id",args["trade_id"]},
                    {"print_remark",message}
                });
            }
            args["message"] = message;
            EndDialog(1);
        }
    }
}
