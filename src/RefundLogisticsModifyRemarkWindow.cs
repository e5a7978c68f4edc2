/*
 * Sets one remark on several refund logistics records at once. The caller passes the record ids as
 * a List<long> under "ids", and saving sends them with the remark text to
 * "refund_logistics_multi_modify_remark".
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "stock_in/refund_logistics_modify_remark.html", Title = "批量修改备注",
        Style = Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_VISIBLE, Width = 700, Height = 350)]
    public class RefundLogisticsModifyRemarkWindow : BaseWindow<Dictionary<string, object>>
    {
        [Click("#btn_save")]
        private void OnClickSave()
        {
            String ids = DB.ImportArray((List<long>)args["ids"]);
            object remark = Q("#remark_content").GetValue();
            // A null value stops the save with an alert. On an exception only the message is shown
            // and the dialog stays open; success shows an alert and closes with IDOK.
            if (remark == null)
            {
                Alert("请输入备注");
                return;
            }
            try
            {
                DB.Exec("refund_logistics_multi_modify_remark",
                    new Dictionary<string, object>() {
                        { "ids", ids },
                        { "remark", remark }
                    });
            }
            catch (Exception exp)
            {
                Alert(exp.Message);
                return;
            }
            Alert("修改备注成功！");
            EndDialog(IDOK);
        }
    }
}
