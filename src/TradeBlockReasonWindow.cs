/*
 * Dialog for choosing a block reason: on save it reads the chosen value from #block_id, stores it
 * in args["id"] for the caller and closes with result 1.
 */
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// 选择拦截原因
    /// </summary>
    [Window(View = "sales/trade_query/block_reason.html",Title = "拦截原因选择", Width = 400, Height = 150)]
    internal class TradeBlockReasonWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
        }

         [Click("#btn_save")]
        private void OnClickSave()
        {
            var id = Q("#block_id").GetValue();
            args["id"] = id;
            EndDialog(1);
        }
    }
}
