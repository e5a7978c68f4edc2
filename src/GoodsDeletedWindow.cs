/*
 * Runs the goods recycle bin window. It fills the spec property labels and the header maps, binds
 * a paged goods list, binds the spec and log tabs for the clicked row, and restores the selected
 * goods. Restore posts the selected ids through Res.sys_import_tmp before running
 * Res.goods_goods_restore, whose returned rows are the failures. A failure list window is kept in
 * errorWin so OnUnload can close it along with this window. The window opens maximized.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Control;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "goods/goods_archive/goods_deleted.html",
        Title = "货品回收站", Style = (Style)0x10CD0000, Width = 1000, Height = 600)]
    class GoodsDeletedWindow : BaseWindow<bool>
    {
        /// <summary>
        /// Holds the last failure list window opened by restore; it stays null until one has been
        /// shown.
        /// </summary>
        Window errorWin;
        Dictionary<string, string> specCustHeaders;
        Dictionary<string, string> goodsCustHeaders;

        public GoodsDeletedWindow() { }

        #region Overrides
        protected override void OnLoad()
        {
            specCustHeaders = new Dictionary<string, string>();
            goodsCustHeaders = new Dictionary<string, string>();
            // Only the spec property selectors are labelled here; the goods property names feed
            // the header map only.
            for (int i = 1; i <= 6; i++)
            {
                Q("#sel_spec_prop" + i).SetText(Cache.GetCfg("goods_spec_prop" + i, "", false), true);
                goodsCustHeaders["prop" + i] = Cache.GetCfg("goods_prop" + i, "", false);
                specCustHeaders["prop" + i] = Cache.GetCfg("goods_spec_prop" + i, "", false);
            }
            Q("#goods_log_list").Xcall("attach", Res.goods_log_by_goodsid);
            OnClickSearch();
            ShowWindow(SW_MAXIMIZE);
        }

        protected override void OnUnload()
        {
            try
            {
                // Closes an open failure list with result 1. A DbException raised while closing is
                // ignored so that unloading continues.
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (DbException) { }
        }
        #endregion
        #region Commands
        [ClickTR("#goods_list")]
        void OnClickSpecView()
        {
            Element row = Q("#goods_list > tr:checked");
            if (row == null) return;
            long rowID = row.RecId();
            BindTab("#bottom_tabs", OnBindTab, (int)rowID);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Rebinds the newly expanded tab for the checked row; when no row is checked, nothing
            // is bound.
            OnClickSpecView();
        }

        void OnBindTab(string name, Element el, int goodsID)
        {
            switch (name)
            {
                case "goods_spec":
                    // Spec rows come from the deleted-goods variant of the spec query.
                    el.Q("#goods_spec_list").DbBind2(Res.goods_spec_get_bygoodsid_deleted, specCustHeaders, goodsID);
                    break;
                case "goods_log":
                    Q("#goods_log_list").DbBind(Res.goods_log_by_goodsid, goodsID);
                    break;
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string goodsSearch = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind2(Res.goods_goods_query, goodsCustHeaders, goodsSearch);
        }

        [Click("#btn_restore")]
        [Command("#mnu_restore")]
        void OnRestoreGoods()
        {
            var idList = Q("#goods_list").SelectedRowsId(false);
            if (idList.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            DB.Exec(Res.sys_import_tmp, JSON.Stringify(idList));
            //恢复函数将使用之前的临时表记录
            RowSet err_list = DB.Rows(Res.goods_goods_restore);
            // Each returned row describes one item that could not be restored. The rows are keyed
            // by goods_no and shown with goods number, name, spec code, spec name and reason.
            if (err_list.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "恢复失败原因",
                    Key = "goods_no",
                    Head = new TupleList { 
                    {"goods_no","货品编号"},{"goods_name","货品名称"},{"spec_no","商家编码"},{"spec_name","规格名称"},{"error","错误原因"}
                    },
                    Rows = err_list
                });
            }
            else
                Alert("恢复成功！");
            // The list is refreshed in both branches, so it reflects the outcome whether or not
            // some restores failed.
            Q("#goods_list").Xcall("refresh");
        }
        #endregion
        [UpdatePopupUI("#goods_ctx_menu")]
        void OnMenuPopup(Element e)
        {
            // Runs each time the context menu opens and sets the refresh item's disabled state
            // with a value of 0.
            Q("#mnu_refresh").SetState(ElementState.STATE_DISABLED, 0);
        }
    }
}
