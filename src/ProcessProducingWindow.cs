/*
 * Records one production run of a process. The window loads the process's raw-material and product
 * lines and scales every line by the run count entered. OnLoad writes the process id to
 * sys_import_tmp before binding goods_process_cur_select, which is called with no arguments. It
 * then clones a template row for each detail record, with its quantity zeroed and locked. Changing
 * the run count, or filling it with the maximum, recomputes all quantities, while editing a
 * product's damaged count recomputes only that row. Saving checks quantities and stock, writes
 * every detail row to sys_import_tmp, then calls goods_process_producing with the header fields.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(
        View = "goods/goods_process/process_producing.html",
        Title = "生产",
        Style = Style.WS_MAXIMIZE | Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_OVERLAPPEDWINDOW,
        Width = 960,
        Height = 640)]
    internal class ProcessProducingWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Process id from args. It stays 0 when args lack processId and is also used for the
        /// maximum lookup.
        /// </summary>
        int recId;

        public ProcessProducingWindow()
        {

        }
        protected override void OnLoad()
        {
            if (args.ContainsKey("processId"))
            {
                recId = args["processId"].ToInteger();
                DB.Exec("sys_import_tmp", JSON.Stringify(new int[] { recId }));
                Q("#process_info").DbBind("goods_process_cur_select");
                // The run count starts at 0, so every line shows zero until a count is entered.
                Q("#reality_count").SetValue(0, true);
                var materailDetailData = DB.Rows("goods_process_material_detail_byprocessid", recId);
                foreach (var resultData in materailDetailData)
                {
                    var tr = Q("#template > tr").Clone();
                    var rowId = resultData["rec_id"];
                    // Save later reads each row's RecId() to pair the row's inputs with its detail
                    // record.
                    tr.AppendTo(Q("#material_list"), true).Bind(resultData).SetAttr("rec_id", rowId);
                    tr.Field("num").SetValue(0, true);
                    // num is computed from the run count, never typed.
                    tr.Field("num").SetState(ElementState.STATE_DISABLED);
                }
                var productDetailData = DB.Rows("goods_process_product_detail_byprocessid", recId);
                foreach (var resultData in productDetailData)
                {
                    var tr = Q("#template > tr").Clone();
                    var rowId = resultData["rec_id"];
                    tr.AppendTo(Q("#product_list"), true).Bind(resultData).SetAttr("rec_id", rowId);
                    tr.Field("num").SetValue(0,true);
                    tr.Field("num").SetState(ElementState.STATE_DISABLED);
                }
            }
        }

        [LostFocus("#product_list>tr [field=bad_num]")]
        void OnProductNumChange(Element e)
        {
            var parent = e.SelectParent("tr");

            var badNum = e.DecimalValue;
            var tempNum = parent.Q("[field=temp_num]").DecimalValue;
            var realityCount = Q("#reality_count").DecimalValue;
            // Example: temp_num 2 with run count 3 gives 6. A bad_num of 1 leaves num 5. A bad_num
            // of 7 exceeds 6, so it is reset to 0 and num is left unchanged.
            var num = tempNum * realityCount;
            if (badNum > num)
            {
                Alert("成品损坏数量大于生产出的数量，请重新输入", title: "云仓WMS");
                parent.Q("[field='bad_num']").SetValue(0, true);
                return;
            }
            parent.Q("[field=num]").SetValue(num-badNum,true);
        }

        [Click("#btn_process_maximum")]
        void OnClickMaximun()
        {
            // Binding does not raise the value-changed handler here, so quantities are recomputed
            // explicitly.
            Q("#reality_count").Bind("goods_process_get_maximum", recId);
            CountChange();
        }

        [EditValueChanged("#reality_count")]
        void OnSelectCountChange(Element e)
        {
            CountChange();
        }

        void CountChange()
        {
            // An empty or zero count leaves every row as it was.
            if (!Q("#reality_count").BoolValue)
            {
                return;
            }
            var processCount = Q("#reality_count").DecimalValue;
            var materialList = Q("#material_list");
            materialList.ForEach(element =>
            {
                // Each row scales linearly and is shown to four decimals. Temp_num 1.5 with 3 runs
                // gives 4.5000. Product rows also subtract any damaged units already entered.
                var num = processCount * element.Q("[field='temp_num']").DecimalValue;
                element.Q("[field='num']").SetValue(num.ToString(4), true);
            }, "tr:not([deleted]):not(.header)");
            var productList = Q("#product_list");
            productList.ForEach(element =>
            {
                var num = processCount * element.Q("[field='temp_num']").DecimalValue;
                var badNum = element.Q("[field='bad_num']").DecimalValue;
                // Unlike the alert in OnProductNumChange, a damaged count above the new total is
                // silently reset to 0.
                if (badNum > num)
                {
                    element.Q("[field='bad_num']").SetValue(0, true);
                    badNum = 0;
                }
                element.Q("[field='num']").SetValue((num - badNum).ToString(4), true);
            }, "tr:not([deleted]):not(.header)");

        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
                return;

            var materialList = Q("#material_list");
            var materialFlag = false;
            materialList.ForEach(element =>
            {
                if (!element.Q("[field='num']").BoolValue)
                {
                    // Any material row whose num is zero or empty blocks the save.
                    materialFlag = true;       
                }
            }, "tr:not([deleted]):not(.header)");
            if (materialFlag)
            {
                Alert("原料生产消耗数量不能为0或为空", title: "云仓WMS");          
                return;
            }

            var processEl = Q("#process_info");
            var processId = processEl.RecId();
            var processParams = processEl.Inputs("[field]:not([not_update]):not([not_insert])");
            processParams["processID"] = processId;

            var productList = Q("#product_list");
            var DetailParams = new List<object>();

            var checkFlag = false;
            var realCount = Q("#reality_count").DecimalValue;
            // With no material rows, the loop above flags nothing, so this check is what stops a
            // zero count.
            if (realCount.Equals(new decimal(0)))
            {
                Alert("生产次数不能为0!", title: "云仓WMS");
                return;
            }
            productList.ForEach(element =>
            {
                var prordPar = element.Inputs("[field]:not([not_update]):not([not_insert])");
                Int64 recId = element.RecId();
                // Each entry pairs a record id with that row's query string. Product rows are
                // added first, then material rows, into one list.
                DetailParams.Add(new object[] { recId, Window.ToQueryParam(prordPar) });

            }, "tr:not([deleted]):not(.header)");

            materialList.ForEach(element =>
            {
                var prordPar = element.Inputs("[field]:not([not_update]):not([not_insert])");
                Int64 recId = element.RecId();
                DetailParams.Add(new object[] { recId, Window.ToQueryParam(prordPar) });

                // stockNum stays 0, so a row fails when its num exceeds its stock_num, e.g. 4.5
                // needed against 4 in stock.
                var stockNum = 0;
                var curStockNum = element.Q("[field=stock_num]").DecimalValue;
                var needStockNum = element.Q("[field=num]").DecimalValue;
                if (stockNum + needStockNum > curStockNum)
                {
                    // The loop still finishes. If the flag is set, the list is never written.
                    checkFlag = true;
                }
            }, "tr:not([deleted]):not(.header)");

            if (checkFlag)
            {
                Alert("生产所需原料大于可用原料",title:"云仓WMS");
                return;
            }


            try
            {
                // The details go to the temp table first, because goods_process_producing receives
                // only the header parameters.
                DB.Exec("sys_import_tmp", JSON.Stringify(DetailParams));
                // With processId 0, the details are written but nothing is produced and the dialog
                // stays open.
                if (processId != 0)
                {
                    var resultRow = DB.Row("goods_process_producing", Window.ToQueryParam(processParams));
                    // A null code counts as success. Any non-zero code shows the returned message
                    // and keeps the dialog open.
                    if (resultRow["code"] != null && resultRow["code"].ToInteger() != 0)
                    {
                        Alert("生产失败:" + resultRow["message"], title: "云仓WMS");
                        return;
                    }
                    Alert("生产成功", title: "云仓WMS");
                    EndDialog(IDOK);
                }
            }
            catch (DbException ex)
            {
                // A DbException from either call is shown and the dialog stays open.
                ShowException(ex);
            }
        }
    }
}
