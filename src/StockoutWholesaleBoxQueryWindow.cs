/*
 * Manages wholesale picking boxes. It offers a paged list with search, create and edit through
 * StockoutWholesaleBoxEditWindow, forced release, import, and batch disable, and clicking a box
 * shows its pick log. Editing is allowed only for boxes in status 0, and release only for boxes in
 * any other status. Batch disable stages the selected ids and then opens an error list window for
 * boxes that failed; that window is kept in errorWin so UnLoad can close it.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
namespace RaldeRix.Control
{
    [WindowAttribute(
          View = "stock_out/stockout_sales/wholesale_box_manage.html",
          Title = "批销拣货筐管理", Width = 1024, Height = 768,
          Style = Style.WS_MAXIMIZEBOX | Style.WS_DLGFRAME)]
    class StockoutWholesaleBoxQueryWindow : BaseWindow<Object>
    {
        /// <summary>
        /// The error list from the last batch disable, or null if none has been shown.
        /// </summary>
        private Htmlayout.Window errorWin;

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        private void UnLoad()
        {
            try
            {
                // Closes any open error list along with this window; a DbException raised while
                // closing is ignored.
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException)
            {
            }
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string sql = ToQueryParam(".flat_bar", "[qp]");
            Q("#box_list").DbPageBind("stockout_wholesale_box_query", sql);
        }

        [Click("#btn_new")]
        private void OnClickNew()
        {
            // Passing 0 opens the edit window in create mode; the list is reloaded only when it
            // ends with 1.
            if (DoModal<StockoutWholesaleBoxEditWindow, int>(null, 0) == 1)
            {
                Q("#box_list").Xcall("refresh");
            }
        }

        [Click("#btn_modify"), DblClickTR("#box_list"), Command("#mnu_modify")]
        private void OnClickChange()
        {
            Element tr = Q("#box_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择修改的拣货筐");
                return;
            }
            // Only idle boxes (status 0) can be edited; after a successful edit only that row is
            // rebound instead of refreshing the whole list.
            if (tr.GetData("status", 0) != 0)
            {
                Alert("非空闲状态不可修改");
                return;
            }
            long recId = tr.RecId();
            if (DoModal<StockoutWholesaleBoxEditWindow, int>(null, recId.ToInteger()) == 1)
            {
                tr.Bind("stockout_wholesale_box_get", recId);
            }
        }

        [Click("#btn_force_release")]
        private void OnClickForceRelease()
        {
            Element tr = Q("#box_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择修改的拣货筐"); return;
            }
            if (tr.GetData("status", 0) == 0)
            {
                Alert("空闲状态不用释放");
                return;
            }
            if (!Confirm("确定强制释放此拣货筐吗"))
            {
                return;
            }
            // The id is read from the list's selected row; Exec errors are shown in full and stop
            // before the success message.
            long recId = Q("#box_list").SelectedRow().RecId();
            try
            {
                Model.DB.Exec("stockout_wholesale_box_force_release", recId);
            }
            catch (Exception ex)
            {
                Alert(ex.ToString());
                return;
            }
            Alert("强制释放成功");
            this.Q("#box_list").Xcall("refresh");
        }

        [ClickTR("#box_list")]
        private void OnClickCartList()
        {
            long recId = Q("#box_list").SelectedRow().RecId();
            // Loads the pick log for the clicked box into the lower paged list.
            Q("#stockout_box_log_detail").DbPageBind("stock_pick_log", recId, 4);
        }

        [Click("[import_code='stockout_wholesale_box'] button")]
        private void OnImport(Element btn)
        {
            // The import call returns either a dictionary carrying an "error" message or a value
            // where 0 means failure; the list is refreshed only otherwise.
            object ret = Q("[import_code=stockout_wholesale_box]").Xcall("import", 0);
            if (ret is Dictionary<string, object>)
            {
                this.Alert((string)((Dictionary<string, object>)ret)["error"]);
                return;
            }
            if (ret.ToInteger() == 0)
            {
                this.Alert("导入失败"); return;
            }
            this.Q("#box_list").Xcall("refresh");
        }

        [Click("#btn_disable"), Command("#mnu_disable")]
        private void OnClickDisable()
        {
            List<long> recIds = Q("#box_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择要停用的拣货筐");
                return;
            }
            // The selected ids are staged through sys_import_tmp before the disable call, which
            // returns one row per box it could not disable. The list is refreshed before the
            // errors are shown, so boxes that were disabled already appear updated.
            Model.DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(recIds));
            RowSet errorrs = Model.DB.Rows("stockout_wholesale_box_disable");
            this.Q("#box_list").Xcall("refresh");
            if (errorrs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "停用失败原因", Rows = errorrs, Head = new TupleList()
                                {
                                    {"box_list", "拣货筐编号"},{"error","错误原因"}
                                },
                    Key = "rec_id"
                });
            }
            else
                this.Alert("停用成功");
        }
    }
}
