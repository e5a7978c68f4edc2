/*
 * Picker dialog that lists enabled consumables and builds a staging list of chosen items with
 * quantities. Selecting checked rows, by menu or double-click, copies each into the staging list
 * from a template row, or adds one to its quantity if it is already there. Save returns two lists,
 * ids under "consumeids" and quantities under "nums", by writing them into the caller's args and
 * ending with 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    /**
     * @Html:consume/consume_spec_select.html
     * @Title:耗材品选择
     */
    [Window(View = "consume/consume_spec_select.html"
    , Style = Style.WS_THICKFRAME | Style.WS_DLGFRAME
    , Title = "耗材品选择"
    , Width = 900
    , Height = 600)]
    public class ConsumeSpecSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The filter always includes is_disabled 0, so disabled items never appear here; the
            // other parameters come from the [qp] elements inside .flat_bar.
            var sql_filter = this.ToQueryParam(".flat_bar", new Dictionary<string, object>() { { "is_disabled", 0 } }, "[qp]");
            this.Q("#consume_list").DbPageBind("consume_goods_query", sql_filter);
        }

        [Command("#mnu_select"), DblClickTR("#consume_list")]
        private void OnDbClickConsumeList()
        {
            // Runs once per checked row. An item already staged gets its number raised by one
            // instead of a second row, e.g. picking the same item three times yields one row with
            // 3.
            Q("#consume_list").ForEach(el =>
            {
                int consume_id = (int)el.RecId();
                {
                    Element e_existed = Q("#consume_select_list").FindFirst("tr[rec_id=" + consume_id.ToString() + "]");
                    if (e_existed != null)
                    {
                        Element e_number = e_existed.FindFirst("[field='number']");
                        decimal number = e_number.DecimalValue + 1;
                        e_number.SetValue(number, true);
                        // Ends only this row's handling, skipping the copy below.
                        return;
                    }
                }
                // New staged row cloned from the row under #consume_spec_temp, then filled field
                // by field from the search row.
                Element e = Q("#consume_spec_temp > tr").Clone();
                Q("#consume_select_list").Append(e, true);
                // rec_id is what the duplicate lookup above and OnClickSave read back.
                e.SetAttr("rec_id", consume_id.ToInteger(), true);
                e.FindFirst("[field='consume_no']").SetValue(el.FindFirst("[field='consume_no']").GetValue(), true);
                e.FindFirst("[field='consume_name']").SetValue(el.FindFirst("[field='consume_name']").GetValue(), true);
                e.FindFirst("[field='consume_code']").SetValue(el.FindFirst("[field='consume_code']").GetValue(), true);
                e.FindFirst("[field='number']").SetValue(1, true);
            }, "tr:checked");
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<object> lConsumeIDs = new List<object>();
            List<object> lNums = new List<object>();
            Q("#consume_select_list").ForEach(el =>
            {
                int consume_id = (int)el.RecId();
                decimal num = el.FindFirst("[field='number']").DecimalValue;
                // Both lists are appended together, so index i of the ids matches index i of the
                // quantities.
                lConsumeIDs.Add(consume_id);
                lNums.Add(num);
                return false;
            }, "tr:not(.header)");
            // An empty staging list keeps the dialog open and leaves args untouched.
            if (lConsumeIDs.Count <= 0)
            {
                this.Alert("当前选择单品列表为空!");
                return;
            }
            this.args["consumeids"] = lConsumeIDs;
            this.args["nums"] = lNums;

            this.EndDialog(1);
        }


        [Click("#btn_clear")]
        private void OnClickClean()
        {
            this.Q("#consume_select_list").ListViewClear();
        }

        [Click("#btn_delete"), DblClickTR("#consume_select_list")]
        private void OnClickDelete()
        {
            var e_trs_consume = this.Q("#consume_select_list > tr:checked");
            // With nothing checked an alert is shown; otherwise every checked staged row is
            // removed.
            if (e_trs_consume == null)
            {
                this.Alert("请选择要删除的记录");
                return;
            }
            this.S("#consume_select_list > tr:checked").Destroy();
        }
    }
}
