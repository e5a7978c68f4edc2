/*
 * Lists all print plans from cfg_print_plan_all and opens PrintPlanWindow to add or change one.
 * Adding passes id 0, which PrintPlanWindow treats as a new plan. Changing passes the checked
 * row's rec_id. The list is refreshed only when the child dialog returns IDOK.
 */
using System;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 打印方案管理
    /// </summary>
    [Window(View = "setting/print/print_plan_mgr.html", Title = "打印方案", Width = 500, Height = 420, 
        Style = Style.WS_CAPTION | Style.WS_POPUPWINDOW | Style.WS_THICKFRAME)]
    class PrintPlanMgrWindow : BaseWindow<Object>
    {
        public PrintPlanMgrWindow()
        {

        }

        protected override void OnLoad()
        {
            this.Q("#print_plan_list").DbBind("cfg_print_plan_all");
        }

        protected override void OnUnload()
        {
        }


        [Click("#btn_add")]
        void OnAddPlan()
        {
            if (this.DoModal<PrintPlanWindow,int>(null, 0) == IDOK)
            {
                this.Q("#print_plan_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// The change button and a double-click on a row both come here, and both act on the
        /// checked row.
        /// </summary>
        [Click("#btn_chg"), DblClickTR("#print_plan_list")]
        void OnChgPlan()
        {

            Element selection = this.Q("#print_plan_list > tr:checked");
            if (selection == null)
            {
                this.Alert("请选择打印方案",false,"旺店通WMS");
                return;
            }

            if (this.DoModal<PrintPlanWindow,int>(null, selection.RecId().ToInteger()) == IDOK)
            {
                this.Q("#print_plan_list").Xcall("refresh");
            }
        }

    }
}
