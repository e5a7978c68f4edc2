/*
 * Lists goods mappings with paging, imports them through a file component, and opens the edit
 * dialog for a selected row. Search reads the [qp] fields of the .flat_bar filter bar and pages
 * goods_list. Clicking a row binds the bottom tabs with that row's id, and the log tab loads
 * goods_mapping_log for it. After a successful edit only that row is refetched and rebound in
 * place, and the whole list is not reloaded.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Htmlayout.Window(View = "goods/goods_mapping/goods_mapping.html", 
                    Style = Htmlayout.Style.WS_OVERLAPPEDWINDOW, //生成对话框
                    Title = "货品映射", Width = 900, Height = 600)]
    internal class GoodsMappingWindow : BaseWindow<Object>
    {
        private Htmlayout.Window errorWin = null;

        public GoodsMappingWindow()
        {
        }

        protected override void OnLoad()
        {
            // The log list is attached to goods_mapping_log, and then the first search runs so the
            // grid is filled when the window opens.
            Htmlayout.Element goodsLogList = Q("#goods_log_list");
            goodsLogList.Xcall("attach", "goods_mapping_log");

            OnClickSearch();
        }

        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1); //关闭对话框
            }
            catch (DbException) { /*do nothing*/ }            
        }

        /*
         * 搜索
         */
        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            String criteria = ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind("goods_mapping_query", criteria);
        }

        /*
         * 导入
         */
        [Htmlayout.Click("[import_code='goods_mapping'] button")]
        private void OnImport(Htmlayout.Element btn)
        {
            // The import component returns one of three things: a dictionary carrying an error
            // entry, a value of zero for failure, or any other value, which counts as success and
            // leads to a new search.
            Object ret = Q("[import_code='goods_mapping']").Xcall("import", 0);

            if (ret is Dictionary<String, Object>)
            { //导入错误
                Alert((String)((Dictionary<String, Object>)ret)["error"], false, "旺店通WMS");
                return;
            }
            else if (ret.ToInteger() == 0)
            { //导入失败
                Alert("导入失败", false, "旺店通WMS");
                return;
            }

            OnClickSearch();//搜索
        }

        [Htmlayout.ClickTR("#goods_list")]
        void OnClickSpecView()
        {
            Htmlayout.Element item = Q("#goods_list > tr:checked");
            if (item == null)
                return;
            Int64 recId = item.RecId();

            // The cast narrows the 64-bit row id to the int that the tab callback expects.
            BindTab("#bottom_tabs", new Action<String, Htmlayout.Element, int>(OnBindTab), (int)recId);
        }

        [Htmlayout.Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch() {
            //Tab切换时,自动刷新基本信息
            OnClickSpecView();
        }

        private void OnBindTab(String name, Htmlayout.Element el, int specId)
        {
            // Only the log tab has data to load; any other tab name binds nothing.
            switch (name)
            {
                case "goods_log":
                    el.Q("#goods_log_list").DbBind("goods_mapping_log", specId);
                    break;
            }
        }

        [Htmlayout.Click("#btn_chg_goods"),
         Htmlayout.Command("#mnu_modify")]
        private void OnClickChgView()
        {
            Htmlayout.Element item = Q("#goods_list > tr:checked");
            if (item == null)
            {
                Alert("选择货品无效，请重新选择!", false, "旺店通WMS");
                return;
            }

            // Rows whose is_update_goods is 1 are refused before the dialog opens.
            int isUpdateGoods = item.GetData("is_update_goods");
            if (isUpdateGoods == 1)
            {
                Alert("货品的原货主开启了更新虚拟货主货品，不能修改映射!", false, "旺店通WMS");
                return;
            }

            var args = new Dictionary<String, Object>();
            var recId = item.RecId();
            args["origin_spec_id"] = recId;
            // The edit dialog returns 1 only after a successful save. The row is then refetched by
            // its id and rebound with spec_id as the key and the columns of goods_mapping_query.
            if (DoModal<GoodsMappingEditWindow, Dictionary<String, Object>>(null, args) == 1)
            {
                Row r = DB.Row("goods_mapping_get", recId);
                item.Bind(r, "spec_id", "goods_mapping_query");
            }
        }
    }
}
