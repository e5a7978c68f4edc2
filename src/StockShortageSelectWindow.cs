/*
 * A dialog for picking out-of-stock goods. The upper list shows the results of
 * sales_trade_lack_query, and chosen rows are copied into #spec_select_list. OnLoad sets up the
 * owner and origin-owner selects before the first search runs. Saving writes parallel lists of
 * lack counts, spec ids and warehouse ids, plus the origin owner, into args and then ends the
 * dialog.
 */
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;
using System.Collections.Generic;

namespace RaldeRix.Control
{
    /// <summary>
    /// 缺货库存查询窗体
    /// </summary>
    [Htmlayout.Window(View = "stock/stock_position_adjust/stock_shortage_select.html", 
        Title = "缺货货品选择",
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_TABSTOP,
        Width = 900, Height = 600)]
    class StockShortageSelectWindow : BaseWindow<Dictionary<string,object>>
    {
        public StockShortageSelectWindow() { }

        protected override void OnLoad()
        {
            // When virtual owners are enabled, the origin-owner box is shown and the owner select
            // is rebound to owners that are not origin owners.
            bool is_virtual_owner = DB.Cfg.Get("virtual_owner_manage", false);
            //如果开启虚拟货主 则显示原货主选择框
            if (is_virtual_owner)
            {
                Q("#origin_owner").SetStyleAttr("display", "block", true);
                Q("#owner_id").DbBindSelect("sys_goods_owner_not_origin");
            }
                //如果货主有选择 则绑定原货主
            if (Q("#owner_id").GetValue() != null)
            {
                // If an owner is already selected, its origin owners are loaded so the box is
                // filled before the first search.
                int owner_id = Q("#owner_id").GetValue().ToInteger();
                Q("#origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", owner_id);                              
            }
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            string queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbBind("sales_trade_lack_query", queryParams);
        }

        //货主变化,绑定原货主
        [Htmlayout.SelectChanged("#owner_id")]
        void OnChangeOwner()
        {
            int owner_id = Q("#owner_id").GetValue().ToInteger();
            Q("#origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", owner_id);
        }

        /// <summary>
        /// Runs on a double-click of a row or on the select menu command. A warehouse and an owner
        /// must be chosen first, because both are written onto every copied row.
        /// </summary>
        [Htmlayout.DblClickTR("#goods_list")]
        [Htmlayout.Command("#mnu_select")]
        void OnDbClickGoodsList()
        {
            //检测必填字段
            object warehouse_id = Q("#warehouse_id").GetValue();
            if (warehouse_id.ToInteger() <= 0)
            {
                Alert("请选择仓库!", false, "仓储管理系统");
                return;
            }
            object owner_id = Q("#owner_id").GetValue();
            if (owner_id.ToInteger() <= 0)
            {
                Alert("请选择货主", false, "仓储管理系统");
                return;
            }
            long lastRecId = 0;
            ForEach(delegate(Element element)
            {
                Dictionary<string, object> data = element.Inputs("[field]:not([not_update]):not([not_insert])");
                long rec_id = element.RecId();
                data["spec_id"] = element.GetData("spec_id", 0);
                data["warehouse_id"] = warehouse_id;
                data["owner_id"] = owner_id;
                data["rec_id"] = rec_id;
                // Rows are matched by rec_id, so a goods row that is already in the picked list is
                // not added twice.
                Element tr = Q("#spec_select_list > tr[rec_id=" + rec_id + "]");
                if (tr==null)
                {
                    // A new row is cloned from the #goods_spec_temp template, appended, and bound
                    // to the assembled data keyed by rec_id.
                    Q("#goods_spec_temp > tr").Clone().AppendTo(Q("#spec_select_list"), true).Bind(data, "rec_id", "sales_trade_lack_query", null);
                }
                lastRecId = rec_id;
            }, "#goods_list > tr:checked");

            // lastRecId stays 0 when no row is checked, and then the selection is left alone.
            // Otherwise only the last copied or already present row ends up checked and scrolled
            // into view.
            if (lastRecId != 0)     //forEach循环是否进入
            {
                Q("#spec_select_list").Xcall("unselect_all");
                Element tr = Q("#spec_select_list > tr[rec_id=" + lastRecId + "]");
                tr.SetState(Htmlayout.ElementState.STATE_CHECKED, 0, true).ScrollToView(false, false);
            }
        }

        [Htmlayout.Click("#btn_clear")]
        void OnClickClear()
        {
            Q("#spec_select_list").ListViewClear();
        }

        [Htmlayout.Click("#btn_delete")]
        [Htmlayout.DblClickTR("#spec_select_list")]
        void OnClickDelete()
        {
            // Double-clicking a picked row also deletes; every checked row is removed at once.
            if (Q("#spec_select_list > tr:checked") == null)
            {
                Alert("请选择要删除的记录", false, "仓储管理系统");
                return;
            }
            S("#spec_select_list >tr:checked").Destroy();
        }

        [Htmlayout.Click("#btn_save")]
        void OnClickSave() 
        {
            List<long> list = Q("#spec_select_list").AllRowsId();
            if (list.Count == 0)
            {
                Alert("请选择货品", false, "仓储管理系统");
                return;
            }
            //存在原货主时必须选择原货主
            if (Q("#origin_owner_id optgroup").ChildrenCount > 1 &&  Q("#origin_owner_id").IntegerValue == 0)
            {
                Alert("请选择原货主", false, "仓储管理系统");
                return;
            }

            //调整完成需要数量还需要spec_id同时传入
            List<int> numList = new List<int>();
            List<long> specIdList = new List<long>();
            List<long> warehouseIdList = new List<long>();
            // The three lists are filled in the same row order, skipping the header, so index i in
            // each one refers to the same picked row.
            ForEach(delegate(Element element)
            { 
                numList.Add(element.Field("lack_count").IntegerValue);
                specIdList.Add(element.GetData("spec_id", 0));
                warehouseIdList.Add(element.GetData("warehouse_id", 0));
            }, "#spec_select_list>tr:not(.header)");

            args["specIds"] = specIdList;         
            args["numArr"] = numList;
            args["warehouseIds"] = warehouseIdList;           
            //不需要判断是否为虚拟货主
            args["origin_owner_id"] = Q("#origin_owner_id").IntegerValue;

            // Ends the dialog with result 1 once args is filled.
            EndDialog(1);         
        }
    }
}
