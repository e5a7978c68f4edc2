/*
 * Dialog for picking warehouses, in single or multiple mode chosen by args multiple. In single
 * mode, a double-click or the select menu writes the checked row's id to args warehouseId and
 * closes with 1. In multiple mode, checked rows are copied into a second list, keyed by a rec_id
 * attribute so that none is added twice. Save then returns that list's ids in args recIds. Delete
 * and clear change only the on-screen selection list.
 */
using System.Collections.Generic;

using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "setting/basic/warehouse/warehouse_select.html", Title = "选择仓库", Width = 900, Height = 600)]
    class WarehouseSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        public WarehouseSelectWindow()
        {
        }

        protected override void OnLoad()
        {
            //单选
            if (!args.ContainsKey("multiple") || args["multiple"].ToInteger() == 0)
            {
                // A missing or zero multiple key means single mode, marked by a single attribute
                // on body.
                Q("body").SetAttr("single", true);
            }
           
            // Searching on load fills the source list as soon as the dialog opens.
            OnClickSearch();
        }


        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var query = ToQueryParam(".flat_bar", "[qp]");
            Q("#warehouse_list").DbBind("sys_warehouse_query", query);
        }

        [DblClickTR("#warehouse_list"), Command("#mnu_select")]
        void OnDbClickGoodsList()
        {
            //单选
            var data = args;
            if(!data.ContainsKey("multiple") || data["multiple"].ToInteger() == 0)
            {
                Element Row = Q("#warehouse_list > tr:checked");
                if (Row == null)
                {
                    Alert("请选择仓库",false);
                    return;
                }
                // The RecId is converted with ToInteger, so the caller receives an integer id.
                args["warehouseId"] = Row.RecId().ToInteger();
                EndDialog(1);
                return;
            }
            //多选
            long lastRecId = 0;
            // Runs over every checked row in the source list.
            ForEach(element => {
                var input = element.Inputs("[field]:not([not_update]):not([not_insert])");
                long recId = element.RecId();
                Element tr = Q($"#warehouse_select_list > tr[rec_id={recId}]");
                // A row already in the selection list triggers an alert. The return ends only this
                // row's callback, so later checked rows are still processed, and lastRecId keeps
                // the last row actually added.
                if (tr == null)
                    Q("#warehouse_select_temp > tr").Clone()
                        .AppendTo(Q("#warehouse_select_list"), true)
                        .Bind(input)
                        .SetAttr("rec_id", recId);
                else
                {
                    Alert("仓库已经选择了!",false);
                    return;
                }
                lastRecId = recId;

            }, "#warehouse_list > tr:checked");

            // lastRecId stays 0 when nothing new was added. Otherwise only the last added row is
            // left checked and scrolled into view.
            if (lastRecId != 0)
            {
                Q("#warehouse_select_list").Xcall("unselect_all");
                Element lastRow = Q($"#warehouse_select_list > tr[rec_id={lastRecId}]");
                lastRow.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();
            }

        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            List<long> recIds = Q("#warehouse_select_list").AllRowsId();
            // An empty selection list keeps the dialog open.
            if(recIds.Count ==0)
            {
                Alert("请选择仓库",false);
                return;
            }
            args["recIds"] = recIds;
            EndDialog(1);
        }

        [Click("#btn_delete")]
        void OnClickDelete()
        {
            List<long> recIds = Q("#warehouse_select_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择删除的仓库!", false);
                return;
            }
            if (!Confirm("确定要删除该仓库吗？"))
            {
                return;
            }
            // Removes the checked rows from the selection list only; nothing is written to the
            // database.
            Q("#warehouse_select_list > tr:checked").Destroy(true);
        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            if (!Confirm("确定要清空选择的仓库吗？"))
                return;
            Q("#warehouse_select_list").ListViewClear();
        }

    }

}
