/*
 * Lists goods capacity records with paging and filters, and hosts add, change and delete actions.
 * Add and change both open GoodsCapacityEditWindow, add with no argument so it inserts and change
 * with the checked row's id so it updates; the list is refreshed only when the editor returns
 * IDOK.
 */
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/goods/goods_capacity_mgr.html", Title = "货品容量", Style = Style.WS_OVERLAPPEDWINDOW, Width = 800, Height = 450)]
    class GoodsCapacityMgrWindow : BaseWindow<object>
    {
        public GoodsCapacityMgrWindow()
        {
        }

        //当前窗口加载
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        //当前窗口卸载
        protected override void OnUnload()
        {
        }


        //通过条件查询按键点击事件
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects every element marked with a qp attribute inside the filter bar into one
            // query parameter string.
            string qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_capacity_list").DbPageBind("goods_capacity_relationship_query", qp);
        }


        //删除
        [Click("#btn_delete_goods_capacity")]
        private void OnClickDeleteGoodsCapacity()
        {
            List<Int64> ids = Q("#goods_capacity_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要删除的信息");
                return;
            }

            if (!Confirm("确认删除选择的货品容量信息吗？"))
            {
                return;
            }
            // The delete call passes no ids; they reach the database only through this import of
            // the JSON id list, so the two calls must stay in this order.
            Model.DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(ids));
            Model.DB.Exec("goods_capacity_relationship_delete");
            Q("#goods_capacity_list").Xcall("refresh");
            Alert("货品容量删除成功");
        }

        //添加按键点击事件
        [Click("#btn_add_goods_capacity")]
        private void OnClickAddGoodsCapacity()
        {
            if (this.DoModal("GoodsCapacityEditWindow") == IDOK)
            {
                Q("#goods_capacity_list").Xcall("refresh");
                return;
            }
        }

        //修改按键点击事件
        [Click("#btn_chg_goods_capacity")]
        private void OnClickChgGoodsCapacity()
        {
            Htmlayout.Element element = Q("#goods_capacity_list > tr:checked");
            if (element == null)
            {
                Alert("请选择要修改的信息");
                return;
            }
            if (((Window)this).DoModal("GoodsCapacityEditWindow", element.RecId()) == IDOK)
            {
                Q("#goods_capacity_list").Xcall("refresh");
                return;
            }
        }

    }
}
