/*
 * Handles batch management: a paged query list with search, create, edit, disable, recover and
 * import, plus the edit dialog it opens. The list passes null to StockBatchNewWindow for a new
 * batch and a dictionary holding batchId for an edit. The dialog uses that null check to switch
 * both its layout and its save path. Bulk actions send the selected ids to sys_import_tmp, then
 * call a procedure that takes no ids of its own, so the two calls must stay in that order.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// [页面] 批次管理
    /// </summary>
    [Window(View = "stock/stock_batch/stock_batch_query.html", Title = "批次管理", Width = 1024, Height = 768, 
        Style = Htmlayout.Style.WS_THICKFRAME)]
    class StockBatchQueryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Loading runs the same search as the button, so the list opens filtered by the
            // current bar values.
            OnClickSearch();
        }
        protected override void OnUnload()
        {
        }
        /// <summary>
        /// 刷新页面
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the [qp] inputs inside .flat_bar into one query string for the paged bind.
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#batch_list").DbPageBind("stock_goods_batch_query", qp);
        }
        [Click("#btn_new")]
        void OnClickNew()
        {
            if (DoModal("StockBatchNewWindow") == 1)
            {
                Q("#batch_list").Xcall("refresh");
            }
        }
        /// <summary>
        /// 修改批次记录
        /// </summary>
        [Click("#btn_chg")]
        [DblClickTR("#batch_list")]
        void OnClickChg()
        {
            Htmlayout.Element element = Q("#batch_list>tr:checked");
            if (element == null)
            {
                Alert("请选择修改的批次", false, "旺店通WMS");
                return;
            }

            Dictionary<string, object> dict = new Dictionary<string, object>
            { 
                { "batchId" , (int)element.RecId() } 
            };
            // batchId is stored as an int because the dialog reads it back with an (int) cast.
            if (DoModal<StockBatchNewWindow, Dictionary<string, object>>(null, dict) == 1)
            {
                // Only the edited row is rebound, which leaves the rest of the page and the
                // current paging as they are.
                element.Bind("stock_goods_batch_get", element.RecId());
            }
        }
        /// <summary>
        /// 停用批次 
        /// </summary>
        [Click("#btn_disable"), Command("#mnu_disable")]
        void OnClickDisable()
        {
            // An empty selection stops here, before any database call.
            List<long> recId = Q("#batch_list").SelectedRowsId(); 
            if (recId.Count == 0)
            {
                Alert("请选择停用的批次", false, "旺店通WMS");
                return;
            }
            // The disable call gets no ids itself; it runs right after the selected ids are handed
            // to sys_import_tmp.
            DB.Exec("sys_import_tmp", JSON.Stringify(recId));
            DB.Exec("stock_goods_batch_disable");
            Alert("停用成功", false, "旺店通WMS");
            Q("#batch_list").Xcall("refresh");
        }
        /// <summary>
        ///  恢复批次 
        /// </summary>
        [Click("#btn_recover"), Command("#mnu_recover")]
        void OnClickRecover()
        {
            List<long> recId = Q("#batch_list").SelectedRowsId(); 
            if (recId.Count == 0)
            {
                Alert("请选择恢复的批次", false, "旺店通WMS");
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(recId));
            DB.Exec("stock_goods_batch_recover");
            Alert("恢复成功", false, "旺店通WMS");
            Q("#batch_list").Xcall("refresh");
        }
        [Click("[import_code='stock_batch'] button")]
        void OnImport(Htmlayout.Element btn)
        {
            // The import call returns either a dictionary with an "error" text or a count; a count
            // of 0 is reported as failure.
            object rs = Q("[import_code=stock_batch]").Xcall("import", 0);
            if(rs is Dictionary<string,object>)
            {
                Alert((string)((Dictionary<string, object>)rs)["error"], false, "旺店通WMS");
                return;
            }
            if (rs.ToInteger() ==0)
            {
                Alert("导入失败", false, "旺店通WMS");
                return;
            }
            Alert("导入成功", false, "旺店通WMS");
            Q("#batch_list").Xcall("refresh");
        }
    }
    /// <summary>
    /// 编辑批次 和新建批次记录
    /// </summary>
    [Window(View = "stock/stock_batch/stock_batch_edit.html", Title = "编辑批次", Width = 400, Height = 320)]
    class StockBatchNewWindow : BaseWindow<Dictionary<string, object>>
    { 
        protected override void OnLoad()
        {
            if (args != null)
            {
                // On edit, the batch number is read-only and the owner disabled, so neither can be
                // changed here, and the bulk-insert fields are hidden.
                Q("[field='batch_no']").SetState(Htmlayout.ElementState.STATE_READONLY);
                Q("[field='owner_id']").SetState(Htmlayout.ElementState.STATE_DISABLED); 
                S("#insert_num,#insert_num_instruction").SetStyleAttr("display", "none");
                Q("#batch_info").DbBind("stock_goods_batch_get", (int)args["batchId"]); 
            }
            else
            {
                // For a new batch, the disable section is hidden and the title switches to the
                // new-batch text.
                Q("#disable_con").SetStyleAttr("display", "none");
                SetTitle("新建批次");
            }
        } 
        protected override void OnUnload()
        {
        }
        /// <summary>
        /// 批次保存
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        { 
            try
            {
                if (args != null)
                {
                    Q("#batch_info").DbUpdate("stock_goods_batch_update", (int)args["batchId"]);
                }
                else {
                    Q("#batch_info").DbInsert("stock_goods_batch_insert");
                }
            }
            catch (DbException e)
            {
                // A duplicate batch number for the same owner maps to this message, and the dialog
                // stays open.
                ShowException(e, new Dictionary<string, string> {
                    {"UK_stock_goods_batch_no", "同一货主批次编号不能重复" } 
                });
                return;
            }
            EndDialog(1); 
        }
    } 
}
