/*
 * Lets the user pick pre-packaging policies and turns them into a list of goods, each with a
 * quantity and a storage position, which goes back to the caller. The caller's args may fix the
 * owner and warehouse filters before the policy list loads. Changing a policy's count in the
 * policy list adds, adjusts or removes rows in the selected-goods list. Each policy row's last_num
 * field is the baseline for that change. Saving checks that every selected goods row has a
 * position, then writes parallel lists into args and closes with IDOK.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(
        View = "setting/strategy/prepackaged/pre_packaged_goods_select.html",
        Title = "预打包策略选择",
        Width = 800, Height = 600,
        Style = Style.WS_MINIMIZEBOX
            | Style.WS_MAXIMIZEBOX
            | Style.WS_THICKFRAME
            | Style.WS_OVERLAPPEDWINDOW)]
    internal class PrePackagedGoodsSelectWindow : BaseWindow<Dictionary<String, Object>>
    {
        /// <summary>
        /// Set only from args in OnLoad. warehouseId is passed on to the position picker, so it
        /// stays 0 when the caller gives no warehouse_id.
        /// </summary>
        private Int32 ownerId;
        private Int32 warehouseId;

        public PrePackagedGoodsSelectWindow()
            : base()
        { }

        protected override void OnLoad()
        {
            // Each preset filter is filled, kept as its default through defval and disabled, so
            // the first search is already limited when the window opens.
            if (args.ContainsKey("owner_id"))
            {
                ownerId = args["owner_id"].ToInteger();
                Q("#owner_id").SetValue(ownerId)
                        .SetAttr("defval", ownerId)
                        .SetState(ElementState.STATE_DISABLED);
            }
            if (args.ContainsKey("warehouse_id"))
            {
                warehouseId = args["warehouse_id"].ToInteger();
                Q("#warehouse_id").SetValue(warehouseId)
                        .SetAttr("defval", warehouseId)
                        .SetState(ElementState.STATE_DISABLED);
            }
            OnSearch();
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            // The filter string is built from the [qp] fields inside .flat_bar, so the disabled
            // owner and warehouse fields are part of it.
            String filter = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#policy_list").DbBind("cfg_pre_packaged_policy_select", filter);
        }

        [DblClickTR("#policy_list")]
        private void OnClickTr()
        {
            // A double-click adds one to the checked policy row's count and then runs the same
            // update as a manual edit, which reads the value set here.
            Element tr = Q("#policy_list>tr:checked");
            tr.Q("[field='number']").SetValue(tr.Q("[field='number']").IntegerValue + 1);
            OnEditChangeNum(tr.Q("[field='number']"));
        }

        [EditValueChanged("#policy_list td[field='number']")]
        private void OnEditChangeNum(Element e)
        {
            Element tr = e.SelectParent("tr");
            Int32 nextNum = e.IntegerValue;
            Int64 policyId = tr.RecId();
            // last_num holds the count already applied to the goods list, so only the difference
            // is applied now. Example: a detail with num 2, last_num 1 and a new count of 3 adds
            // (3 - 1) * 2 = 4 to the existing goods row.
            Int32 lastNum = tr.Field("last_num").IntegerValue;
            RowSet details = DB.Rows("cfg_pre_packaged_policy_detail_get", policyId);
            foreach (Row detail in details)
            {
                Int32 specId = detail["spec_id"].ToInteger();

                Element oldDetail = Q(string.Format("#spec_select_list > tr[data-spec_id={0}]", specId));
                // A goods row not yet in the list is cloned from the #spec_temp template with
                // quantity nextNum * num. When the new count is 0 there is nothing to add, so the
                // detail is skipped.
                if (oldDetail == null)
                {
                    if (nextNum == 0) continue;
                    //添加新货品
                    Element newDetail = Q("#spec_temp > tr").Clone();
                    newDetail.AppendTo(Q("#spec_select_list"))
                                .Bind(detail)
                                .SetData("spec_id", detail["spec_id"].ToInteger())
                                .Field("number").SetValue(nextNum * detail["num"].ToInteger());
                }
                else
                {
                    oldDetail.Field("number").SetValue(oldDetail.Field("number").IntegerValue
                        + (nextNum - lastNum) * detail["num"].ToInteger());
                    Int32 num = oldDetail.Field("number").IntegerValue;
                    // A goods row whose quantity drops to exactly 0 is removed from the list.
                    if (num == 0) oldDetail.Destroy();
                }
            }
            // Storing the new count makes it the baseline for the next change of this policy row.
            tr.Field("last_num").SetValue(nextNum);
        }

        [Click("#btn_sel_pos")]
        private void OnClickPositionSelect(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (tr == null) return;
            Int32 specId = tr.GetData("spec_id", 0);
            var p = new Dictionary<String, Object>();
            p["warehouseId"] = warehouseId;
            p["spec_id"] = specId;
            p["show_type"] = 1;
            p["show_stock_num"] = true;
            p["defect"] = 0;
            // The picker gets the warehouse and the row's spec_id. On IDOK, the position number
            // and id are read back from the same dictionary, and the id is kept as row data for
            // the save.
            if (DoModal<PositionSelectWindow, Dictionary<String, Object>>(null, p) == IDOK)
            {
                tr.Q("[field=position_no]").SetValue(p["position_no"]);
                tr.SetData("position_id", p["position_id"]);
            }
        }

        [Click("#btn_clear")]
        private void onClickClear()
        {
            // Counts and baselines are reset together with the goods list, so later count changes
            // start again from an empty list.
            Q("#spec_select_list").ListViewClear();
            S("#policy_list td[field='number']").SetValue(0);
            S("#policy_list td[field='last_num']").SetValue(0);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // At least one goods row is needed before saving.
            List<Int64> recIds = Q("#spec_select_list").AllRowsId();
            if (recIds.Count == 0)
            {
                Alert("请选择货品", false);
                return;
            }

            List<decimal> nums = new List<decimal>();
            List<int> specIds = new List<int>();
            List<int> positionIds = new List<int>();
            List<int> batchIds = new List<int>();
            List<string> productionDates = new List<string>();
            List<string> expireDates = new List<string>();
            List<string> positionNos = new List<string>();
            bool isEmptyPosition = false;
            ForEach(delegate(Element element)
            {
                nums.Add(element.Field("number").DecimalValue);
                specIds.Add(element.GetData("spec_id", 0));
                positionIds.Add(element.GetData("position_id", 0));
                positionNos.Add(element.Field("position_no").StringValue);
                // Batch id and both dates get the same fixed placeholder values for every row.
                batchIds.Add(0);
                productionDates.Add("0000-00-00 00:00:00");
                expireDates.Add("0000-00-00 00:00:00");
                // Any row whose position id is 0 blocks the save once the loop has finished.
                if (element.GetData("position_id",0).Equals(0))
                {
                    isEmptyPosition = true;
                }
            }, "#spec_select_list>tr:not(.header)");
            if (isEmptyPosition)
            {
                Alert("货品中货位不能为空", false);
                return;
            }
            // nums through positionnos are filled in the same loop, so an index in one list refers
            // to the same goods row in the others.
            args["recIds"] = recIds;
            args["nums"] = nums;
            args["specids"] = specIds;
            args["positionids"] = positionIds;
            args["batchids"] = batchIds;
            args["productiondates"] = productionDates;
            args["expiredates"] = expireDates;
            args["positionnos"] = positionNos;
            EndDialog(IDOK);
        }
    }
}
