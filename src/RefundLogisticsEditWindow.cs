/*
 * Runs a modal dialog for entering tracking numbers for returned goods. OnLoad focuses the number
 * box and starts a 2.5-second timer that keeps pulling focus back to it, so scanned numbers land
 * there. Add copies a template row into the list, storing the carrier id and the number on the
 * row. Save sends every non-header row to the database as JSON, then runs the insert. On errors it
 * shows an error list and checks the failing rows; on success it closes with code 1. OnUnload
 * closes any open error list and stops the timer.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "stock_in/refund_logistics_edit.html", Title = "退货物流单号录入",
        Style = Style.WS_OVERLAPPED,
        Width = 700, Height = 350)]
    class RefundLogisticsEditWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Set after a failed save and kept so OnUnload can close it together with this dialog.
        /// </summary>
        private ErrorListWindow errorWin = null;
        /// <summary>
        /// Id of the focus-check interval, needed so OnUnload can clear it.
        /// </summary>
        private int timeId = 0;

        protected override void OnLoad()
        {
            Window.SetTimeout(() => Q("#edt_logistics_no").SetState(ElementState.STATE_FOCUS), 10);

            timeId = Window.SetInterval(() =>
                    {
                        CheckFocus();
                    }, 2500);
        }

        private void CheckFocus()
        {
            Element eleLogisticsNo = Q("#edt_logistics_no");
            if (eleLogisticsNo.GetState(ElementState.STATE_FOCUS)) //当前聚焦在快递单号上
                return; //则什么也不做
            //否则，将焦点切回物流单号，如果里面有内容，则是期望扫描到的快递单号
            Element eleFocus = Element.FocusElement(Hwnd());
            if (eleFocus == null) //没有获取到焦点，则不做
                return;

            CtlType ct = eleFocus.CtrlType();
            // Focus is pulled back only from a control of unknown type or a dropdown select, so
            // the user can still work in other kinds of controls.
            if (ct != CtlType.CTL_UNKNOWN && ct != CtlType.CTL_DD_SELECT) //不是同类型控件，不聚焦，不做
                return;

            //聚焦切换
            eleLogisticsNo.SetState(ElementState.STATE_FOCUS);
        }

        protected override void OnUnload()
        {
            // Any exception from closing the error list is swallowed, so the timer below is still
            // cleared.
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (Exception)
            {
            }

            Window.ClearTimer(timeId);
            errorWin = null;
        }

        [Click("#btn_add")]
        void OnBtnAdd()
        {
            string logisticsNo = Q("#edt_logistics_no").GetValue().ToString().Trim();
            // Blank or whitespace-only input adds no row.
            if (string.IsNullOrEmpty(logisticsNo))
                return;
            string logisticsId = Q("#logistics_id").GetValue().ToString();

            Element logisticsTr = Q("#logistics_list_temp > tr").Clone().AppendTo(Q("#logistics_list"))
                .SetData("logistics_id", logisticsId);
            logisticsTr.Field("logistics_no").SetValue(logisticsNo);
            // The number is also stored as row data so that OnBtnSave can find this row with a
            // [data-logistics_no=...] selector.
            logisticsTr.SetData("logistics_no", logisticsNo);
            logisticsTr.Field("logistics_name").SetValue(Session.Transform("logistics_name", logisticsId));

            // The box is cleared for the next scan.
            Q("#edt_logistics_no").SetValue(string.Empty);
        }

        [Click("#btn_save")]
        void OnBtnSave()
        {
            Element eleLogistics = Q("#logistics_list");

            List<object> detailParams = new List<object>();
            // Each data row becomes a two-item array, e.g. [3, "SF123"], with 0 used when the row
            // has no carrier id; header rows are skipped.
            eleLogistics.ForEach((Element element) =>
            {
                detailParams.Add(new object[]{
                    element.GetData("logistics_id", 0),
                    element.Field("logistics_no").GetValue()
                });
            }, "tr:not(.header)");

            try
            {
                // The rows must be staged first, because the insert call that follows runs without
                // parameters and returns one row per failure; an empty result means success.
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                RowSet error = DB.Rows("stock_refund_logistics_insert");
                if (error.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "错误列表",
                        Head = new TupleList() { { "logistics_no", "物流单号" }, { "error", "错误原因" } },
                        Rows = error,
                    });

                    Element first = null;
                    // Every failing row is checked, and first ends up holding the row of the last
                    // error, which is then scrolled into view.
                    foreach (Row row in error)
                    {
                        string logisticsNo = row["logistics_no"].ToString();
                        S(string.Format("#logistics_list>tr[data-logistics_no={0}]", logisticsNo)).SetState(ElementState.STATE_CHECKED);
                        first = Q(string.Format("#logistics_list>tr[data-logistics_no={0}]", logisticsNo));
                    }

                    if (first != null)
                        first.ScrollToView();
                    // Returning keeps the dialog open so the flagged rows can be corrected or
                    // deleted.
                    return;
                }
            }
            catch (Exception e)
            {
                // Exceptions are shown in full and also leave the dialog open.
                Alert(e.ToString(), false, "仓储管理系统");
                return;
            }

            //成功
            EndDialog(1);
        }

        [DblClickTR("#logistics_list")]
        [Command("#mnu_delete")]
        void OnClickLogisticsList()
        {
            // Removes every checked row, not only the one that was double-clicked.
            if (!Confirm("是否删除该行信息?", "仓储管理系统"))
                return;
            S("#logistics_list > tr:checked").Destroy();
        }

    }
}
