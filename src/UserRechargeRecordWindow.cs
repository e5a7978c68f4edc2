/*
 * Searches recharge and deduction records. The type filter chooses between two list queries.
 * Double-clicking a row opens its recharge detail window. The context menu item opens the
 * deduction detail window for the checked row, and it is enabled or disabled each time the menu
 * pops up, based on the row's type data.
 */
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/sys/user_recharge_record.html",
        Title = "查询『充值/扣费』记录",
        Style = Style.WS_POPUPWINDOW,
        Width = 1024, Height = 768)]
    public class UserRechargeRecordWindow : BaseWindow<object>
    {
        /// <summary>
        /// ALL (0) is the row type value compared against when the popup menu sets the deduction
        /// detail item's disabled state.
        /// </summary>
        private const int ALL = 0;
        /// <summary>
        /// OPERATION_LOG is 1 and RECHARGE_RECORD follows as 2. These are matched against the
        /// integer value of the type filter.
        /// </summary>
        enum TYPE
        {
            OPERATION_LOG = 1,// 操作记录
            RECHARGE_RECORD//充值记录
        }
        
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string query_param = ToQueryParam(".flat_bar", "[qp]");
            // The type filter picks the query. Any value other than 1 or 2 runs neither query, and
            // the list keeps its previous contents.
            int type = Q("[qp='type']").IntegerValue;
            if (type == TYPE.OPERATION_LOG.ToInteger())
            {
                Q("#record_list").DbPageBind("fee_user_operation_log_query", query_param, 0);
            }
            else if (type == TYPE.RECHARGE_RECORD.ToInteger())
            {
                Q("#record_list").DbPageBind("user_recharge_record_query", query_param);
            }
        }

        [DblClickTR("#record_list > tr:not(.header)")]
        private void OnDblClickRecordList()
        {
            Element tr_record = Q("#record_list > tr:checked");
            if (tr_record == null)
            {
                Alert("请选择充值记录");
                return;
            }
            // A row without rec_id data reads as 0, and no detail window is opened.
            int rec_id = tr_record.GetData("rec_id", 0);
            if (rec_id == 0)
            {
                return;
            }
            DoModal<UserRechargeRecordDetailWindow, int>(null, rec_id);
        }

        [UpdatePopupUI("#record_ctx_menu")]
        void OnPopupUIRecordMenu(Element e)
        {
            Element tr_record = Q("#record_list > tr:checked");
            if (tr_record == null)
            {
               return;
            }
            int type = tr_record.GetData("type", 0);
            // The checked row's type data, compared with ALL, decides the disabled state of the
            // deduction detail menu item. If no row is checked, the item keeps its previous state.
            e.S("#mnu_deduction_detail").ChangeState(type != ALL, Htmlayout.ElementState.STATE_DISABLED);
        }

        [Command("#mnu_deduction_detail")]
        private void OnShowDeductionDetail()
        {
            Element tr_record = Q("#record_list > tr:checked");
            if (tr_record == null)
            {
                Alert("请选择扣费记录");
                return;
            }
            // Uses the row's RecId as a long, matching the long argument of the deduction detail
            // window. A 0 id opens nothing.
            long rec_id = tr_record.RecId();
            if (rec_id == 0)
            {
                return;
            }
            DoModal<DeductionFeeDetailWindow, long>(null, rec_id);
        }

    }
}
