/*
 * Stock spec picker. OnLoad locks the owner and warehouse filters the caller passes, picks the
 * visible columns and the query name from args["mode"], then runs the first search. Without
 * "multiple", or with it set to 0, the window is in single mode: a double-click or menu command
 * returns the checked row's fields at once. In multiple mode picks build up in #spec_select_list
 * with a number per row, and save returns lists built from it. The query field is shared by the
 * search bind and the bind of rows copied into the selection.
 */
using System.Collections.Generic;
using RaldeRix.Model;
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "goods/goods_select/ware_spec_select.html", Title = "单品选择", Width = 1024, Height = 600)]
    internal class WareSpecSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Set from args["mode"] in OnLoad and only read in the switch there.
        /// </summary>
        int mode;
        /// <summary>
        /// Query name used to page #goods_list and also passed when binding copied rows; it keeps
        /// this default when no mode or an unknown mode is given.
        /// </summary>
        string query = "stock_spec_select_mode_spec";

        protected override void OnLoad()
        {
            // A positive owner_id fixes the filter: the value is set, the control disabled and
            // defval kept, and the brand list is loaded for that owner.
            if (args.ContainsKey("owner_id") && args["owner_id"].ToInteger() > 0)
            {
                Q("#owner_id").SetValue(args["owner_id"])
                    .SetState(ElementState.STATE_DISABLED)
                    .SetAttr("defval", args["owner_id"]);

                // The owner id is read back from the control rather than from args.
                var ownerId = Q("#owner_id").GetValue();
                
                Q("#sel_goodsbrand").DbBindSelect("goods_brand_select_byowner", ownerId);
            }

            if (args.ContainsKey("warehouse_id") && args["warehouse_id"].ToInteger() > 0)
                Q("#warehouse_id").SetValue(args["warehouse_id"])
                    .SetState(ElementState.STATE_DISABLED)
                    .SetAttr("defval", args["warehouse_id"]);

            // 如果是由多选变成了单选的模式，那么需要调整布局
            if (!args.ContainsKey("multiple") || args["multiple"].ToInteger() == 0)
                Q("body").SetAttr("single", true);

            if (args.ContainsKey("hidden_number"))
                Q("td.number").SetAttr("hidden");

            if(args.ContainsKey("defect"))
                Q("#defect").SetValue(args["defect"]);

            if(args.ContainsKey("unkown_position"))
                Q("#unkown_position").SetValue(args["unkown_position"]);

            if(args.ContainsKey("position_type"))
                Q("#position_type").SetValue(args["position_type"]);

            // Each mode hides the columns that do not apply and picks a matching query; for
            // example, mode 2 hides position and expiry and uses the batch query. Mode 3 keeps all
            // columns.
            if (args.ContainsKey("mode"))
            {
                mode = args["mode"].ToInteger();
                switch (mode)
                {
                    case 0:
                        S("td.position,td.batch,td.expire_date").SetAttr("hidden");
                        query = "stock_spec_select_mode_spec";
                        break;
                    case 1:
                        S("td.batch,td.expire_date").SetAttr("hidden");
                        query = "stock_spec_select_mode_position";
                        break;
                    case 2:
                        S("td.position,td.expire_date").SetAttr("hidden");
                        query = "stock_spec_select_mode_batch";
                        break;
                    case 3:
                        query = "stock_spec_select_mode_expire";
                        break;
                    case 4:
                        S("td.batch,td.expire_date").SetAttr("hidden");
                        query = "stock_spec_select_mode_goods_position";
                        break;
                    default:
                        break;
                }
            }

            // The first search runs after the query is chosen, so it already uses the mode's
            // query.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The filter string comes from the [qp] elements under .flat_bar and goes with the
            // query name to the paged bind.
            string where = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#goods_list").DbPageBind(query, where);
        }

        /// <summary>
        /// 仓库发生变化，需要刷新
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChange(Element e)
        {
            // A warehouse change searches again with the current filters.
            OnClickSearch();
        }

        [DblClickTR("#goods_list")]
        [Command("#mnu_select")]
        private void OnDbClickGoodsList()
        {
            // dic is the same dictionary as args.
            var dic = args;

            // 单选模式
            if (!args.ContainsKey("multiple") || dic["multiple"].ToInteger() == 0)
            {
                // Takes the first checked row; in single mode the dialog returns with its spec,
                // position, batch, expiry and stock fields.
                var row = Q("#goods_list > tr:checked");
                // With no checked row the command does nothing.
                if (row == null)
                    return;
                args["specId"] = row.RecId();
                args["specNo"] = row.Q("td[field='spec_no']").GetValue();
                args["specName"] = row.Q("td[field='spec_name']").GetValue();
                args["specCode"] = row.Q("td[field='spec_code']").GetValue();
                // Position and batch ids default to 0 from row data, and stock and reserve numbers
                // default to the string "0".
                args["position_id"] = row.GetData("position_id", 0);
                args["position_no"] = row.Q("td[field='position_no']").GetValue();
                args["batch_id"] = row.GetData("batch_id", 0);
                args["expire_date"] = row.Q("td[field='expire_date']").GetValue();
                args["stock_num"] = row.GetData("stock_num", "0");
                args["reserve_num"] = row.GetData("reserve_num", "0");
                EndDialog(1);
                return;
            }

            // 多选模式
            var warehouseId = Q("#warehouse_id").GetValue();

            // Multiple mode needs a warehouse, because it is copied into every selected row.
            if (warehouseId.ToInteger() <= 0)
            {
                Alert("请选择仓库!");
                return;
            }

            // Records the last row handled so it can be highlighted after the loop; it stays 0
            // when nothing is checked.
            long lastRecId = 0;

            ForEach((element) =>
            {
                // Starts from the row's field inputs, leaving out those marked not_update or
                // not_insert, then adds the values the saved row needs.
                var bind = element.Inputs("[field]:not([not_update]):not([not_insert])");
                bind["number"] = 1;
                bind["spec_id"] = element.GetData("spec_id", 0);
                bind["brand_id"] = element.GetData("brand_id", 0);
                bind["position_id"] = element.GetData("position_id", 0);
                bind["batch_id"] = element.GetData("batch_id", 0);
                bind["expire_date"] = element.GetData("expire_date", "");
                bind["warehouse_id"] = warehouseId;
                bind["owner_id"] = element.GetData("owner_id", 0);
                bind["defect"] = element.GetData("defect", 0);

                var recId = element.RecId();
                bind["rec_id"] = recId;

                // 搜寻是否已经存在
                var row = Q(string.Format("#spec_select_list > tr[rec_id={0}]", recId));
                if (row == null)
                {
                    Q("#goods_spec_temp > tr").Clone().AppendTo(Q("#spec_select_list"))
                        .Bind(bind, "rec_id", query);
                }
                else
                {
                    var number = row.Field("number");
                    number.SetValue(number.GetValue().ToInteger() + 1);
                }

                lastRecId = recId;
            },
            "#goods_list > tr:checked");

            // The selection list is cleared of checks and only the last added row is checked and
            // scrolled into view.
            if (lastRecId != 0)
            {
                Q("#spec_select_list").Xcall("unselect_all");

                var row = Q(string.Format("#spec_select_list > tr[rec_id={0}]", lastRecId));
                row.SetState(ElementState.STATE_CHECKED)
                    .ScrollToView();
            }
        }

        [Click("#btn_clear")]
        private void OnClickClear()
        {
            // Empties the whole selection list, not just the checked rows.
            Q("#spec_select_list").ListViewClear();
        }

        [Click("#btn_delete")]
        [DblClickTR("#spec_select_list")]
        private void OnClickDelete()
        {
            if (Q("#spec_select_list > tr:checked") == null)
            {
                Alert("请选择要删除的记录");
                return;
            }

            S("#spec_select_list >tr:checked").Destroy();
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Saving with an empty selection list is refused.
            var allRecId = Q("#spec_select_list").AllRowsId();

            if (allRecId.Count == 0)
            {
                Alert("请选择货品");
                return;
            }

            var numArr = new List<object>();
            var specIds = new List<int>();
            var defects = new List<int>();
            var positionIds = new List<int>();

            // The four lists are filled in one pass over the data rows, so index i in each refers
            // to the same row.
            ForEach((element) =>
            {
                numArr.Add(element.Field("number").GetValue());
                specIds.Add(element.GetData("spec_id", 0));
                defects.Add(element.GetData("defect", 0));
                positionIds.Add(element.GetData("position_id", 0));
            },
            "#spec_select_list>tr:not(.header)");

            args["recIds"] = allRecId;
            args["numArr"] = numArr;
            args["specIds"] = specIds;
            args["defects"] = defects;
            args["positionIds"] = positionIds;
            EndDialog(1);
        }
    }
}
