/*
 * Lists picking carts page by page and lets the user create, edit, force-release, import and
 * disable them. The search bar's [qp] fields become the query parameter for #cart_list, and most
 * actions refresh that list afterwards. Clicking a row loads that cart's log into the lower pane.
 * Creation and editing run in PickingCartEditWindow, which returns 1 when saved. A status of 0 is
 * treated as idle: only idle carts may be edited, and only non-idle ones may be force-released.
 */
namespace RaldeRix.Control
{
    using Htmlayout;
    using System;
    using System.Collections.Generic;
    using RaldeRix.Model;
    using CommonUtil;

    [Window(View = "stock_out/stockout_sales/picking_car_manage.html", Title = "拣货车管理", Width = 0x400, Height = 0x300, Style = Style.WS_MINIMIZE | Style.WS_MAXIMIZE | Style.WS_DLGFRAME)]
    internal class PickingCarQueryWindow : BaseWindow<object>
    {

        /// <summary>
        /// Holds the error list opened by a disable run so it can be closed later; it stays null
        /// until a disable reports failures.
        /// </summary>
        private Window errorWin = null;

        protected override void OnLoad()
        {
            // Runs the list query once at open, using whatever defaults the search bar holds.
            this.OnClickSearch();
        }

        private void UnLoad()
        {
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (DbException)
            {

            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string param = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#cart_list").DbPageBind("picking_cart_query", new object[] { param });
        }

        [Click("#btn_new")]
        private void OnClickNew()
        {
            // An argument of 0 tells the edit window to create a new cart.
            if (this.DoModal<PickingCartEditWindow, int>(null, 0, null) == 1)
            {
                this.Q("#cart_list").Xcall("refresh", new object[0]);
            }
        }

        [Click("#btn_modify"), Command("#mnu_modify"), DblClickTR("#cart_list")]
        private void OnClickChange()
        {
            // Only a checked row counts as the selection; with none the user is told and nothing
            // opens.
            Element element = this.Q("#cart_list > tr:checked");
            if (element == null)
            {
                base.Alert("请选择修改的拣货车", false, "仓储管理系统");
                return;
            }
            // A row without a status reads as 0, so it is treated as idle and may be edited.
            if (element.GetData("status", 0) != 0)
            {
                base.Alert("非空闲状态不可修改", false, "仓储管理系统");
                return;
            }
            long recId = element.RecId();
            if (this.DoModal<PickingCartEditWindow, int>(null, recId.ToInteger(), null) == 1)
            {
                // After a save only this row is rebound from picking_cart_get, instead of
                // reloading the whole page.
                element.Bind("picking_cart_get", new object[] { recId });
            }
        }

        /// <summary>
        /// 小车强制释放
        /// </summary>
        [Click("#btn_force_release")]
        private void OnClickForceRelease()
        {
            Element ele = this.Q("#cart_list > tr:checked");
            if (ele == null)
            {
                base.Alert("请选择修改的拣货车", false, "仓储管理系统");
                return;
            }
            if (ele.GetData("status", 0) == 0)
            {
                base.Alert("空闲状态不用释放", false, "仓储管理系统");
                return;
            }
            // The confirmation warns that the linked picking lists are set to completed by the
            // release.
            if (!this.Confirm("确定强制释放此小车吗？ 释放后关联的分拣单状态会置为已完成", "仓储管理系统"))
            {
                return;
            }
            // The id is read again from the list's selected row, which is expected to be the
            // checked row tested above.
            long recId = this.Q("#cart_list").SelectedRow().RecId();
            try
            {
                DB.Exec("picking_cart_force_release", new object[] { recId });
            }
            catch (Exception exe)
            {
                // Any exception, not only a database one, is shown and leaves the list
                // unrefreshed.
                base.Alert(exe.ToString(), false, "仓储管理系统");
                return;
            }
            Alert("强制释放成功", false, "仓储管理系统");
            this.Q("#cart_list").Xcall("refresh", new object[0]);

        }

        [ClickTR("#cart_list")]
        private void OnClickCartList()
        {
            long selId = this.Q("#cart_list").SelectedRow().RecId();
            // The log pane is paged separately and filtered by the clicked cart's id.
            this.Q("#picking_cart_log_detail").DbPageBind("picking_cart_log", new object[] { selId });
        }

        [Click("[import_code='picking_cart'] button")]
        private void OnImport(Element btn)
        {
            // The import call's result takes one of three forms. A dictionary carries an error
            // message, 0 means failure, and any other value means success; for example, a result
            // of 0 shows the failure alert and skips the refresh.
            object obj2 = this.Q("[import_code=picking_cart]").Xcall("import", new object[] { 0 });
            if (obj2 is Dictionary<string, object>)
            {
                this.Alert((string)((Dictionary<string, object>)obj2)["error"], false, "仓储管理系统");
            }
            else if (obj2.ToInteger() == 0)
            {
                base.Alert("导入失败", false, "仓储管理系统");
            }
            else
            {
                base.Alert("导入成功", false, "仓储管理系统");
                this.Q("#cart_list").Xcall("refresh", new object[0]);
            }
        }

        [Click("#btn_disable"), Command("#mnu_disable")]
        private void OnClickDisable()
        {
            // Collects the ids of all selected rows; an empty list stops here with a prompt.
            List<long> list = this.Q("#cart_list").SelectedRowsId(false);
            if (list.Count == 0)
            {
                base.Alert("请选择要停用的拣货车", false, "仓储管理系统");
            }
            else
            {
                // picking_cart_disable is called with no arguments, so the ids reach it only
                // through this staging call made just before.
                DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(list) });
                RowSet rows = DB.Rows("picking_cart_disable", new object[0]);
                // The list is refreshed before the result is examined, so carts that were disabled
                // show their new state even when others failed.
                this.Q("#cart_list").Xcall("refresh", new object[0]);
                // Each returned row describes a cart that could not be disabled, keyed by rec_id
                // and shown with its number and reason.
                if (rows.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "停用失败原因",
                        Key = "rec_id",
                        Head = new TupleList {
                            { 
                                "cart_no",
                                "拣货单编号"
                            },
                            { 
                                "error",
                                "错误原因"
                            }
                        },
                        Rows = rows
                    });
                }
                else
                {
                    base.Alert("停用成功", false, "仓储管理系统");
                }
            }
        }
    }
}
