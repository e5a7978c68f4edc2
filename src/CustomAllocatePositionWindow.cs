/*
 * Lets the user pick warehouse positions by hand for the lines of one stockout order, then submit
 * them. OnLoad binds the order header, its detail lines and the existing position rows by
 * stockout_id. appointPosition opens AppointPositionAllocateWindow for the checked detail line,
 * passing in any position rows that line already owns. On OK it replaces those rows with the
 * returned list and marks the line allocated. EnsureAllocate refuses while any line is still
 * unallocated; otherwise it stages every position row through sys_import_tmp and runs the
 * allocation procedure for the order.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "common/custom_allocate_position.html", Title = "自定义货位分配", Style = Style.WS_THICKFRAME | Style.WS_CAPTION, Width = 1200, Height = 800)]
    class CustomAllocatePositionWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // Without stockout_id nothing is bound, and all three lists stay empty.
            if (!args.ContainsKey("stockout_id"))
            {
                Alert("未选中出库单，不能使用此功能！");
                return;
            }

            var stockoutId = args["stockout_id"].ToLong();

            Q("#basic_info").Bind("stockout_order_get_by_stockoutid", stockoutId);
            Q("#stockout_order_detail_list").DbBind("stockout_order_detail_sales_get_by_stockoutid2", stockoutId);
            Q("#stockout_order_detail_position_list").DbBind("stockout_order_detail_position_get3", stockoutId);
        }

        [Click("#appoint_position")]
        [Command("#mnu_custom_allocate")]
        void appointPosition(Element e)
        {
            var row = Q("#stockout_order_detail_list > tr:checked");
            if (row == null)
            {
                Alert("请选择需要指定货位的货品");
                return;
            }

            var data = new Dictionary<string, object>();
            var specId = row.GetData("spec_id", 0);
            var detailId = row.RecId();
            var status = row.Field("status").StringValue;

            data["stockout_order_detail_id"] = detailId;
            data["warehouse_id"] = Q("[qp='warehouse_id']").IntegerValue;
            data["spec_id"] = specId;
            data["allocate_status"] = status;
            // Only a line already marked 是 owns position rows, so only then are they collected and
            // passed in.
            if (status == "是")
            {
                data["stockout_order_detail_position_list"] = getStockoutOrderDetailPositionList(specId, detailId);
            }

            // The data dictionary is shared with the modal. Any result other than 1 leaves both
            // grids untouched.
            if (DoModal<AppointPositionAllocateWindow, Dictionary<string, object>>(null, data) != 1)
                return;
            if (status == "是")
            {
                // Old rows are matched on both spec and detail id, so the same spec on another
                // detail line keeps its rows.
                Destroy(S(string.Format(@"#stockout_order_detail_position_list > tr[data-spec_id={0}][data-stockout_order_detail_id={1}]", specId, detailId)));
            }
            if (data.ContainsKey("stockout_order_detail_position_list"))
            {
                // The modal's list is read back as objects. Each one is a dictionary that gets the
                // goods columns copied from the detail row before it is bound to a fresh clone of
                // the template row.
                var rows = (List<object>)data["stockout_order_detail_position_list"];
                var template = Q("#stockout_order_detail_position_list_temp > tr");

                foreach (Dictionary<string, object> item in rows)
                {
                    var rowTmp = template.Clone();
                    item["spec_no"] = row.Field("spec_no").StringValue;
                    item["goods_no"] = row.Field("goods_no").StringValue;
                    item["goods_name"] = row.Field("goods_name").StringValue;
                    item["spec_code"] = row.Field("spec_code").StringValue;
                    item["spec_name"] = row.Field("spec_name").StringValue;

                    // The data attributes set here are what getStockoutOrderDetailPositionList and
                    // EnsureAllocate read back later. A row without them would be missed by the
                    // spec/detail match or sent with zero ids.
                    rowTmp.AppendTo(Q("#stockout_order_detail_position_list"), true).Bind(item).SetData("spec_id", specId).SetData("position_id", item["position_id"]).SetData("batch_id", item["batch_id"]).SetData("stockout_order_detail_id", data["stockout_order_detail_id"]);
                }
            }
            // The line is marked 是 even when the modal returned no list, which lets EnsureAllocate
            // pass it.
            row.Field("status").SetValue("是", true);
        }

        /// <summary>
        /// Rebuilds the position rows of one spec and detail line as dictionaries, skipping header
        /// and deleted rows. Dates and quantities are taken as displayed strings; ids come from
        /// data attributes, defaulting to 0.
        /// </summary>
        private List<Dictionary<string, object>> getStockoutOrderDetailPositionList(int specId, long stockOrderDetailId)
        {
            var StockoutOrderDetailPositionList = new List<Dictionary<string, object>>();
            Q("#stockout_order_detail_position_list").ForEach(element =>
            {
                if (element.GetData("spec_id", 0) == specId && element.GetData("stockout_order_detail_id", 0L) == stockOrderDetailId)
                {
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    data["position_no"] = element.Field("position_no").StringValue;
                    data["expire_date"] = element.Field("expire_date").StringValue;
                    data["batch_no"] = element.Field("batch_no").StringValue;
                    data["position_id"] = element.GetData("position_id", 0);
                    data["batch_id"] = element.GetData("batch_id", 0);
                    data["num"] = element.Field("num").StringValue;
                    StockoutOrderDetailPositionList.Add(data);
                }
            }, "tr:not([deleted]):not(.header)");

            return StockoutOrderDetailPositionList;
        }

        [Click("#btn_ensure_allocate")]
        void EnsureAllocate()
        {
            try
            {
                // Throwing inside the ForEach callback is what stops the scan at the first line
                // whose status is 否. The catch shows that message and returns before anything is
                // staged.
                Q("#stockout_order_detail_list").ForEach(element =>
                {
                    if (element.Q("td[field='status']").StringValue == "否")
                    {
                        throw new Exception("存在分配状态为否的货品，请指定货位后重试。");
                    }
                }, "tr:not([deleted]):not(.header)");
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                return;
            }
            var detailParams = new List<object>();
            Q("#stockout_order_detail_position_list").ForEach(element =>
            {
                Dictionary<string, object> detailParam = new Dictionary<string, object>();
                var positionId = element.GetData("position_id", 0);
                var specId = element.GetData("spec_id", 0);
                var batchId = element.GetData("batch_id", 0);
                var expireDate = element.Field("expire_date").StringValue;
                var allocateNum = element.Field("num").IntegerValue;
                var detailId = element.GetData("stockout_order_detail_id", 0);

                detailParam["position_id"] = positionId;
                detailParam["spec_id"] = specId;
                detailParam["batch_id"] = batchId;
                detailParam["expire_date"] = expireDate;
                detailParam["allocate_num"] = allocateNum;
                detailParam["stockout_order_detail_id"] = detailId;
                // Each position row becomes the triple [0, encoded params, 0]. All triples are
                // staged in one sys_import_tmp call before the allocation procedure runs.
                detailParams.Add(new object[] { 0, Window.ToQueryParam(detailParam), 0 });
            }, "tr:not([deleted]):not(.header)");
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            var result = DB.Row("stockout_order_custom_allocate_position", args["stockout_id"].ToLong());
            // A non-zero code means failure. Its message is shown and the dialog stays open.
            if (result["code"].ToInteger() != 0)
            {
                Alert("货位分配失败:" + result["message"].ToString());
                return;
            }
            Alert("自定义货位分配成功");

            EndDialog(1);
        }
    }
}
