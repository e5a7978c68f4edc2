/*
 * Runs production for several bills of materials at once, listed from the ids passed in and shown
 * for one fixed owner. Both action buttons build the same list of [bom_id, query string of fee,
 * number, count and remark, operator] entries from the rows and stage it in sys_import_tmp. They
 * then call either the separate production procedure or the combined one. If any row has a count
 * below 1, nothing is sent, and the dialog closes with 1 only when the procedure succeeds.
 */
using Htmlayout;
using CommonUtil;
using System.Collections.Generic;
using RaldeRix.Model;
using System;

namespace RaldeRix.Control
{
    [Window(View = "goods/goods_process/bom_mass_production.html", Title = "批量生产", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 960, Height = 600)]
    public class BomMassProductionWindow : BaseWindow<Dictionary<string, object>>
    {
        public BomMassProductionWindow()
        {
        }
        protected override void OnLoad()
        {
            // Process type and owner are locked, so the listed bills stay under the owner they
            // were opened with.
            this.Q("#process_type").SetState(ElementState.STATE_DISABLED);//禁用下拉框
            this.Q("#owner_id").SetValue(args["owner_id"]).SetState(ElementState.STATE_DISABLED);
            // The selected bill ids are converted by DB.ImportArray into the value the list query
            // takes.
            String bomIds = DB.ImportArray((List<Int64>)args["ids"]);//选中的货品
            this.Q("#bom_list").DbBind("goods_bom_mass_production_list", bomIds);
        }

        [Click("#btn_process")]
        private void OnClickProcess()
        {//批量生产
            List<Object> tempArr = new List<Object>();
            Int32 operatorId = this.Q("#operator_id").IntegerValue;//生产人
            Boolean processCountFlag = false;//生产次数标识
            Q("#bom_list").ForEach((e) =>
            {
                Dictionary<string, object> mass_process = new Dictionary<string, object>();
                mass_process["bom_fee"] = e.Field("bom_fee").DecimalValue;//一次生产的成本
                mass_process["bom_no"] = e.Field("bom_no").StringValue;//生产编号
                // Returning here skips only this row; the flag then blocks the whole batch after
                // the loop.
                if (e.Field("process_count").IntegerValue < 1)
                {
                    processCountFlag = true;
                    return;
                }
                mass_process["process_count"] = e.Field("process_count").IntegerValue;//一次生产的次数
                mass_process["remark"] = e.Field("remark").StringValue;//备注
                tempArr.Add(new Object[] { e.GetData("bom_id", 0), ToQueryParam(mass_process), operatorId });
            }, "tr:not(.header)");
            if (processCountFlag)
            {
                this.Alert("生产次数不能为小于1次");
                return;
            }
            try
            {
                // All rows are staged first, and goods_bom_mass_process runs with no arguments
                // after that.
                DB.Exec("sys_import_tmp", JSON.Stringify(tempArr));
                DB.Exec("goods_bom_mass_process");
            }
            catch (Exception e)
            {
                // On failure the error text is shown and the dialog stays open, so the user can
                // correct rows and retry.
                this.Alert(e.Message);
                return;
            }
            this.Alert("批量生产成功！");
            this.EndDialog(1);
        }
        [EditValueChanged("[field='bom_fee']")]
        private void OnBomFeeChange(Element e)
        {//金额变化时 验证 金额是否合法
            // When the edited fee is marked invalid, it is reset to 0 in its own row.
            Element tr = e.SelectParent("tr");
            if (tr.Q("td > edit[field='bom_fee'][invalid]") != null)
            {
                tr.Field("bom_fee").SetValue(0);
                this.Alert("数量不合法，请重新输入！");
                return;
            }
        }
        /// <summary>
        /// Same steps as OnClickProcess, except that the staged rows go to
        /// goods_bom_combine_process.
        /// </summary>
        [Click("#btn_combine_process")]
        private void OnClickCombineProcess()
        {
            List<Object> tempArr = new List<Object>();
            Int32 operatorId = this.Q("#operator_id").IntegerValue;//生产人
            Boolean processCountFlag = false;//生产次数标识
            Q("#bom_list").ForEach((e) =>
            {
                Dictionary<string, object> mass_process = new Dictionary<string, object>();
                mass_process["bom_fee"] = e.Field("bom_fee").DecimalValue;//一次生产的成本
                mass_process["bom_no"] = e.Field("bom_no").StringValue;//生产编号
                if (e.Field("process_count").IntegerValue < 1)
                {
                    processCountFlag = true;
                    return;
                }
                mass_process["process_count"] = e.Field("process_count").IntegerValue;//一次生产的次数
                mass_process["remark"] = e.Field("remark").StringValue;//备注
                tempArr.Add(new Object[] { e.GetData("bom_id", 0), ToQueryParam(mass_process), operatorId });
            }, "tr:not(.header)");
            if (processCountFlag)
            {
                this.Alert("生产次数不能为小于1次");
                return;
            }
            try
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(tempArr));
                DB.Exec("goods_bom_combine_process");
            }
            catch (Exception e)
            {
                this.Alert(e.Message);
                return;
            }
            this.Alert("合并生产成功！");
            this.EndDialog(1);
        }
    }
}
