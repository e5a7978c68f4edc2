/*
 * Picks virtual warehouses in one of two modes set by args["multiple"]. Missing or 0 means single
 * mode: body gets the single attribute and picking a row returns its id in args["warehouseId"].
 * Otherwise picked rows are copied into a separate selection list, save returns all its ids in
 * args["recIds"], and delete and clear change only that list.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Control;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/warehouse/virtual_warehouse_select.html",
        Title = "选择虚拟仓库",
        Width = 900,
        Height = 600)]
    partial class VirtualWarehouseSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        public VirtualWarehouseSelectWindow()
        {
        }

        protected override void OnLoad()
        {
            if (!args.ContainsKey("multiple") || args["multiple"].ToInteger() == 0)
            {
                Q("body").SetAttr("single", true);
            }
            OnClickSearch();
        }

        protected override void OnUnload() { }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            string queryParama = ToQueryParam(".flat_bar", "[qp]");
            Q("#virtual_warehouse_list").DbBind("sys_virtual_warehouse_query", queryParama);
        }

        [DblClickTR("#virtual_warehouse_list")]
        [Command("#mnu_select")]
        void OnDbClickGoodsList()
        {
            if (!args.ContainsKey("multiple") || args["multiple"].ToInteger() == 0)
            {
                Element row = Q("#virtual_warehouse_list > tr:checked");
                if (row == null)
                {
                    Alert("请选择仓库");
                    return;
                }
                // The checked row's id is returned and the dialog
                // closes.
                args["warehouseId"] = row.RecId().ToInteger();
                EndDialog(1);
                return;
            }

            // In multi mode each checked result row is copied once, keyed by rec_id; one already
            // selected alerts and is skipped while the rest still go in, and lastRecId ends as the
            // last id actually added.
            long lastRecId = 0;
            ForEach(element =>
            {
                Dictionary<string, object> inputs = element.Inputs();
                long recId = element.RecId();
                Element selRow = Q(string.Format("#virtual_warehouse_select_list > tr[rec_id={0}]", recId));
                if (selRow == null)
                {
                    Element doc = Q("#virtual_warehouse_select_temp > tr");
                    doc.Clone().AppendTo(Q("#virtual_warehouse_select_list")).Bind(inputs).SetAttr("rec_id", recId);                    
                }
                else
                {
                    Alert("仓库已经选择了!");
                    return;
                }
                lastRecId = recId;
            }, "#virtual_warehouse_list > tr:checked");//ListView默认选择和多选的拆分

            // After copying, only the last added row is checked and scrolled into view; adding 4
            // then 9 leaves 9 checked, and 0 means nothing new was added.
            if(lastRecId != 0)
            {
                Q("#virtual_warehouse_select_list").Xcall("unselect_all");
                Element newCheckedTr = Q(string.Format("#virtual_warehouse_select_list > tr[rec_id={0}]", lastRecId));
                newCheckedTr.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
            }            
        }

        /// <summary>
        /// 保存数据,并退出当前窗口
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            // An empty selection list keeps the dialog open; otherwise the ids are handed back and
            // the dialog ends with 1.
            List<long> recIds = Q("#virtual_warehouse_select_list").AllRowsId();
            if (recIds.Count == 0)
            {
                Alert("请选择仓库");
                return;
            }
            args["recIds"] = recIds;
            EndDialog(1);
        }

        /// <summary>
        /// 删除选中的仓库
        /// </summary>
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            // SelectedRowsId(false) decides whether anything is selected, then every checked row
            // of the selection list is removed after confirmation.
            List<long> recIds = Q("#virtual_warehouse_select_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择删除的仓库!");
                return;
            }
            if(!Confirm("确定要删除该仓库吗？"))
            {
                return;
            }
            Q("#virtual_warehouse_select_list > tr:checked").Destroy();
        }

        /// <summary>
        /// 清空所有选中的仓库
        /// </summary>
        [Click("#btn_clear")]
        void OnClickClear()
        {
            if(!Confirm("确定要清空选择的仓库吗？"))
            {
                return;
            }
            // Empties the selection list only; the search results are left as they are.
            Q("#virtual_warehouse_select_list").ListViewClear();
        }
    }
}
