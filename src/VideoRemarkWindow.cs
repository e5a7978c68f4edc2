/*
 * Edits a remark in a dialog. OnLoad sets the title when args has one and fills #message from
 * args["message"], which must be present. Saving writes the edited text back into args["message"]
 * and ends the dialog with 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "common/note.html", Title = "视频备注", Width = 1024, Height = 768)]
    public class VideoRemarkWindow : BaseWindow<Dictionary<String, Object>>
    {
        protected override void OnLoad()
        {
            if (args.ContainsKey("title"))
            {
                SetTitle(args["title"].ToString()); 
            }
            Q("#message").SetValue(args["message"].ToString());         
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            var result = args;
            result["message"] = Q("#message").StringValue;
            EndDialog(1);
        }
    }

}
