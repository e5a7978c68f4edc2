/*
 * Runs the goods archive window. It loads six configurable property names into labels and into
 * header maps, binds a paged goods list from the search bar, and binds the bottom tabs for
 * whichever row is clicked. Edit, flag and delete commands act on the checked rows. Flag change
 * and delete first post the selected ids as JSON through Res.sys_import_tmp, then run a statement
 * that is given no id list, so that order must be kept. The header maps exist from OnLoad to
 * OnUnload and are used by every goods and spec list binding.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Control;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "goods/goods_archive/goods_archive.html", Title = "货品档案",
       Style = (Style)0x52000000, Width = 900, Height = 600)]
    class GoodsArchiveWindow : BaseWindow<object>
    {
        /// <summary>
        /// Maps the keys "prop1" to "prop6" to the configured goods property names, and is passed
        /// as custom column headers each time the goods list is bound.
        /// </summary>
        Dictionary<string, string> goodsCustHeaders;
        Dictionary<string, string> specCustHeaders;

        public GoodsArchiveWindow() { }

        #region Overrides
        protected override void OnLoad()
        {
            goodsCustHeaders = new Dictionary<string, string>();
            specCustHeaders = new Dictionary<string, string>();
            for (int i = 1; i <= 6; i++)
            {
                // Each label gets a trailing colon, so an unset name read as the empty default
                // still shows as ":". The same six names are read again for the header maps below.
                Q("#prop" + i).SetText(Cache.GetCfg("goods_prop" + i, "", false) + ":", true);
                Q("#sel_spec_prop" + i).SetText(Cache.GetCfg("goods_spec_prop" + i, "", false), true);
                goodsCustHeaders["prop" + i] = Cache.GetCfg("goods_prop" + i, "", false);
                specCustHeaders["prop" + i] = Cache.GetCfg("goods_spec_prop" + i, "", false);
            }
            Q("#goods_log_list").Xcall("attach", Res.goods_log_by_goodsid);
            // Runs an initial search so the list is filled on open; it depends on the header maps
            // built just above.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            goodsCustHeaders = null;
            specCustHeaders = null;
        }
        #endregion
        #region Commands
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the search values from the elements marked [qp] inside .flat_bar.
            string goodsSearch = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind2(Res.goods_goods_query, goodsCustHeaders, goodsSearch);
        }

        [GotFocus(".more_search  [delay_fill]")]
        void OnLoadGoodsProp(Element e)
        {
            // The delay value is the element's src attribute plus 10: a missing src gives 10, and
            // src="3" gives 13.
            e.FillDelay((e.AttrInt("src", 0)) + 10);
        }

        [ClickTR("#goods_list")]
        void OnClickSpecView()
        {
            Element row = Q("#goods_list > tr:checked");
            if (row == null) return;
            long rowID = row.RecId();
            // The record id is narrowed to int for the tab callback. After binding, the flag
            // selector mirrors the row's flag_id, or 0 when the row has none.
            BindTab("#bottom_tabs", OnBindTab, (int)rowID);

            int flagID = row.GetData("flag_id", 0);
            Q("#goods_flag").SetValue(flagID);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Rebinds the newly expanded tab for the currently checked row; nothing happens when
            // no row is checked.
            OnClickSpecView();
        }

        /// <summary>
        /// Binds only the tab being shown, chosen by name; any other tab name is ignored.
        /// </summary>
        void OnBindTab(string name, Element el, int goodsID)
        {
            switch (name)
            {
                case "goods_spec":
                    el.Q("#goods_spec_list").DbBind2(Res.goods_spec_get_bygoodsid, specCustHeaders, goodsID);
                    break;
                case "goods_log":
                    el.Q("#goods_log_list").DbBind(Res.goods_log_by_goodsid, goodsID);
                    break;
            }
        }

        [DblClickTR("#goods_list")]
        [Click("#btn_chg_goods")]
        [Command("#mnu_modify")]
        void OnClickChgView()
        {
            Element goodsEle = Q("#goods_list > tr:checked");
            if (goodsEle == null)
            {
                Alert("选择货品无效，请重新选择!");
                return;
            }

            var modalParams = new Dictionary<string, object>();
            long id = goodsEle.RecId();
            modalParams["goods_id"] = id;
            modalParams["is_new"] = 0;//是否是新增
            modalParams["type"] = 0;
            // Opens the editor for an existing record (is_new 0). Only a result of 1 triggers a
            // refresh, and then just this row is re-read and rebound in place instead of
            // re-querying the list.
            int status = this.DoModal<GoodsEditWindow, Dictionary<string, object>>(null, modalParams, null);
            if (status == 1)
            {
                Row row = DB.Row(Res.goods_goods_get, id);
                goodsEle.Bind(row, "goods_id", Res.goods_goods_query);
            }
        }

        [Click("#btn_deleted")]
        void OnClickDeleted()
        {
            this.DoModal<GoodsDeletedWindow, bool>(null, false, null);
        }

        [SelectChanged("#goods_flag")]
        [Command("#mnu_chg_flag > li")]
        void OnChgGoodsFlag(Element e)
        {
            // Shared by the flag dropdown and the context-menu items. Picking a dropdown option
            // marked unuse resets the dropdown to 0 and changes no goods.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            // A menu item supplies its value attribute, or 0 if it has none; the dropdown supplies
            // its current value.
            object flagID = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
            var idList = Q("#goods_list").SelectedRowsId(false);
            if (idList.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            if (!Confirm("确定要修改所选货品标记吗？"))
                return;
            DB.Exec(Res.sys_import_tmp, JSON.Stringify(idList));
            DB.Exec(Res.goods_goods_chg_flag, flagID);
            // Only the selected rows are re-read and rebound, so the rest of the page keeps its
            // state.
            RebindSelected("#goods_list", Res.goods_goods_cur_select, "goods_id", Res.goods_goods_query);
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // Once the flag editor closes, both flag lists are refreshed so they reflect any
            // changes made there.
            this.DoModal<FlagWindow, int>(null, 2, null);
            Q("#goods_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [Click("#btn_del_goods")]
        [Command("#mnu_delete")]
        void OnClickDeleteGoods()
        {
            var idList = Q("#goods_list").SelectedRowsId(false);
            if (idList.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            if (!Confirm("确定删除所选货品吗？\n(如果货品是包装物,则会自动停用该货品的所有包装策略)"))
                return;
            DB.Exec(Res.sys_import_tmp, JSON.Stringify(idList));
            DB.Exec(Res.goods_goods_delete);
            // The checked rows are removed from the view directly instead of re-running the
            // search.
            Destroy(S("#goods_list > tr:checked"));
            Alert("删除成功");
        }
        #endregion
    }
}
