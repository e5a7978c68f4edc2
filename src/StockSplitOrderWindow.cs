/*
 * Lists split pack orders (boxes), and lets the user confirm shipment of their stockout orders,
 * change the carrier, request waybill numbers, mark boxes shipped, and print pack slips or waybill
 * labels. Most actions read the checked rows of #stockout_pack_list and pass their ids to a
 * database call. The ids go either as an imported array argument or through a preceding
 * "sys_import_tmp" call, with the follow-up call then getting no ids of its own. Failure rows
 * returned by these calls are shown in an ErrorListWindow held in errorWin, and
 * RefreshSelectedPackOrder rebinds the list after each change. Printing builds PrintData through
 * GetPackData or GetLogisticsInfoForPack, both grouping goods lines with RowsToGoodsMap; waybill
 * data also merges owner and warehouse details from two static caches that are filled on first use
 * and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using RaldeRix.Service;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stockout_split_order.html",
        Title = "装箱单管理", Width = 1024, Height = 768,
        Style = Style.WS_MAXIMIZE)]
    public class StockSplitOrderWindow : BaseWindow<object>
    {
        /// <summary>
        /// Read once in OnLoad. When true, GetSelectedOrders treats two carriers as matching if
        /// their logistics type and bill type agree, instead of requiring the same carrier id.
        /// </summary>
        private bool allowSameLogisticsType;
        /// <summary>
        /// Last error list window opened by a consign, carrier, waybill or ship action. It is
        /// closed by HideErrorList and OnUnload, and each new error list replaces the reference.
        /// </summary>
        private Window errorWin;
        /// <summary>
        /// Filled on the first GetWarehouseDetail call and keyed by warehouse_id. Being static, it
        /// is shared by all windows, and nothing in this class clears it once loaded.
        /// </summary>
        private static Dictionary<int, System.Collections.Generic.IDictionary<string, object>> warehouseCache = null;
        /// <summary>
        /// Filled on the first GetOwnerDetail call and keyed by owner_id. Like the warehouse cache
        /// it is static and is not cleared here.
        /// </summary>
        private static Dictionary<int, System.Collections.Generic.IDictionary<string, object>> ownerCache = null;
        private Dictionary<string, PrintTemplate> templates;
        /// <summary>
        /// Reads the config flag first, attaches the detail list to its query, then calls OnSearch
        /// so the pack list is already filled when the window opens.
        /// </summary>
        protected override void OnLoad()
        {
            // false is the fallback passed to the config lookup, so carriers must match by id
            // unless the setting is present and enabled.
            allowSameLogisticsType = DB.Cfg.Get("stock_print_allow_same_logistics_type", false);
            Q("#stockout_pack_detail_list").Xcall("attach", "stockout_split_pack_order_detail_get");
            templates = new Dictionary<string, PrintTemplate>();
            OnSearch();
        }
        [Htmlayout.Click("#btn_search")]
        private void OnSearch()
        {
            // Collects the [qp]-marked inputs under the .flat_bar toolbar into one query string,
            // which DbPageBind runs as a paged query against the pack list.
            string queryParam = ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_pack_list").DbPageBind("stockout_split_pack_order_query", queryParam);
        }
        protected override void OnUnload()
        {
            // A DbException while closing the error window is swallowed, so unload still reaches
            // the lines that null both fields.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException)
            {
            }
            errorWin = null;
            templates = null;
        }

        [ClickTR("#stockout_pack_list")]
        private void OnClickTrStockoutPackList()
        {
            // Q returns a single checked row. When nothing is checked it is null and the bottom
            // tabs keep their previous content.
            var checkedTr = Q("#stockout_pack_list > tr:checked");
            if (checkedTr == null)
                return;
            long packId = checkedTr.RecId();
            // BindTab hands the tab name, its element and this pack id to OnBindTab, which decides
            // what to load.
            BindTab("#bottom_tabs", OnBindTab, packId);
        }
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Switching tabs reruns the row handler so the newly opened tab loads data for the row
            // that is currently checked.
            OnClickTrStockoutPackList();
        }
        [Htmlayout.Command("#mnu_stockout_consign")]
        private void OnClickStockoutOrderConsign()
        {
            // These ids only gate on an empty selection. The stockout ids actually sent are read
            // from each checked row's data below.
            var ids = Q("#stockout_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要确认发货订单");
                return;
            }
            List<long> stockoutIdList = new List<long>();
            bool orderTypeError = false;
            // Collects distinct stockout ids from the checked non-header rows, because several
            // boxes can belong to one stockout. For example, boxes with stockout ids 7, 7 and 9
            // yield [7, 9].
            Q("#stockout_pack_list").ForEach(element =>
            {
                if (element.GetData("src_order_type", 0) != 1)
                {
                    orderTypeError = true;
                    // This return only skips the current row. Later rows are still visited, but
                    // the flag alone decides that nothing is shipped.
                    return;
                }
                if (!stockoutIdList.Contains((long)element.GetData("stockout_id", 0)))
                {
                    stockoutIdList.Add((long)element.GetData("stockout_id", 0));
                }
            }, "tr:not(.header):checked");
            if (orderTypeError)
            {
                Alert("发货只能用于销售出库单！");
                return;
            }
            if (Confirm("确定完成箱子对应出库单的发货吗？") == false)
            {
                return;
            }
            // The third argument is 0 for a normal consign. ErrorListConfirmHandle repeats the
            // same call with 1 after the force password is checked. The returned rows are the
            // stockouts that failed.
            var arrIds = DB.ImportArray(stockoutIdList);
            RowSet rows = DB.Rows("stockout_sales_consign", arrIds, 0, 1);
            // ShowConfirmErrorList reports success or shows the failures and refreshes the
            // selected rows. OnSearch then requeries the whole list.
            ShowConfirmErrorList(rows, stockoutIdList);
            OnSearch();
        }
        /**
       * 隐藏错误列表.
       */
        private void HideErrorList()
        {
            // Closes the error window if one is open and reports a close failure as an alert.
            // errorWin keeps its reference afterwards.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException ex)
            {
                Alert(ex.Message);
            }
        }
        /// <summary>
        /// 自动确认、强制确认后显示错误列表.
        /// </summary>
        private bool ShowConfirmErrorList(RowSet rows, List<long> ids)
        {
            // No failure rows means the consign went through, so any open error list is closed.
            // The method returns false to mean that no error list is shown.
            if (rows.Count == 0)
            {
                HideErrorList();
                Alert("发货完成");
                RefreshSelectedPackOrder();
                return false;
            }
            // The list is keyed by rec_id, so the rows the user checks there give back the ids
            // used for a forced consign. The force button is routed to ErrorListConfirmHandle.
            TupleList buttons = new TupleList() { { "btn_force_confirm", "强制发货" } };
            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = "确认发货失败列表",
                Key = "rec_id",
                Head = new TupleList() { { "stockout_no", "出库单" }, { "error", "错误原因" } },
                Rows = rows,
                Buttons = buttons,
                Click = ErrorListConfirmHandle
            });
            RefreshSelectedPackOrder();
            return true;
        }

        /// <summary>
        /// self is the error list window. Only the force button is handled, and other button ids
        /// fall through doing nothing.
        /// </summary>
        private void ErrorListConfirmHandle(Window self, string btn_id)
        {
            switch (btn_id)
            {
                case "btn_force_confirm":
                    // The ids come from the rows checked inside the error list, not from the main
                    // pack list.
                    List<long> errIds = self.Q("#error_list").SelectedRowsId(true);
                    if (errIds.Count == 0)
                    {
                        self.Alert("选择订单");
                        return;
                    }
                    var param = new Dictionary<string, object>() { { "title", "请输入强制发货的密码：" }, { "password1", true } };//第一次输入加*
                    // The dialog result 1 means confirmed. The entered text is read back from the
                    // same dictionary's "body" entry after the dialog closes.
                    if (self.DoModal("TextInputWindow", param) == 1)
                    {//confirm
                        var pwd = param["body"].ToString();
                        var dbPwd = DB.Cfg.Get("stockout_force_consign_pwd", string.Empty);
                        // A plain string comparison with the configured value. On a mismatch
                        // nothing is sent.
                        if (pwd != dbPwd)
                        {
                            self.Alert("强制发货密码错误");
                            return;
                        }
                        var arrIds = DB.ImportArray(errIds);
                        // Passing 1 as the third argument requests a forced consign. Stockouts
                        // that still fail come back as rows.
                        RowSet rows = DB.Rows("stockout_sales_consign", arrIds, 1, 1);
                        RefreshSelectedPackOrder();
                        // Remaining failures open a new error list with the force button again, so
                        // the user can retry. When none fail, the list is closed and success is
                        // reported.
                        ShowConfirmErrorList(rows, errIds); ;
                    }
                    break;
            }
        }
        [Htmlayout.Command("#mnu_set_logistics_id > li")]
        private void OnClickSetLogisticsId(Htmlayout.Element e)
        {
            var ids = Q("#stockout_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择装箱单");
                return;
            }
            // Menu items carry the carrier id in their value attribute, while any other element
            // supplies it as its value. For example, <li value="5"> gives 5, and an item without
            // the attribute gives 0, which is rejected below.
            int logisticsId = e.TagName == "li" ? e.AttrInt("value", 0) : (int)e.GetValue();
            if (logisticsId == 0)
            {
                Alert("请选择正确的物流公司");
                return;
            }
            if (!Confirm("选择物流公司会将当前物流单号置空,是否继续?"))
            {
                return;
            }
            var arrIds = DB.ImportArray(ids);
            // Returns one row per box that could not change carrier, keyed by pack_id. The list is
            // refreshed before those failures are shown.
            var rows = DB.Rows("stockout_split_pack_order_chg_logistics", logisticsId, arrIds);
            RefreshSelectedPackOrder();
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "失败原因",
                    Key = "pack_id",
                    Head = new TupleList() { { "pack_no", "箱号" }, { "error", "错误原因" } },
                    Rows = rows
                });
            }
        }
        [Htmlayout.Command("#mnu_create_logistics_no")]
        private void OnClickCreateLogisticsNo()
        {
            var ids = Q("#stockout_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择装箱单");
                return;
            }
            // GetSelectedOrders with forced equality ensures every checked box uses the same
            // carrier, or the same carrier type when the setting allows it. Each box's waybill is
            // requested from its own carrier below.
            SelectOrders selectOrder = GetSelectedOrders("物流公司不一致，请重新选择", true);
            if (selectOrder == null)
            {
                return;
            }
            // The carrier is taken from the first checked row. When same-type matching is enabled,
            // other rows may have a different carrier id of the same type, but the bill type check
            // uses only this row's carrier.
            var checkedElement = Q("#stockout_pack_list > tr:checked");
            int logisticsId = checkedElement.GetData("logistics_id", 0);
            var logisticsRow = DB.Row("cfg_logistics_get", logisticsId);

            int billType = 0;
            if (logisticsRow != null)
            {
                billType = logisticsRow["bill_type"].ToInteger();
            }
            // Covers both a carrier with bill_type 0 and a carrier row that was not found. Either
            // case stops before any waybill is requested.
            if (billType == 0)
            {
                Alert("该物流公司不支持热敏");
                return;
            }
            List<object> detailParams = new List<object>();
            // Visits each visible checked row and records one triple for it: pack id, message, and
            // a flag of 1 for success or 0 for failure. Boxes that already have a waybill number
            // are not requested again and are recorded as failures.
            Q("#stockout_pack_list").ForEach(element => {
                bool exec = true;
                int packId = element.GetData("pack_id", 0);
                if (!string.IsNullOrEmpty(element.Field("logistics_no").StringValue))
                {
                    exec = false;
                }
                else
                {
                    int stockoutId = element.GetData("stockout_id", 0);
                    // The external command gets the row's own carrier, its stockout id and its
                    // pack number. On success, "msg" holds the new waybill number; otherwise it
                    // holds the error text.
                    var res = DB.Row("sys_ext_cmd", "logistics", "multi_get_waybill", element.GetData("logistics_id", 0), stockoutId, element.Field("pack_no").GetValue());
                    if (res["success"].ToBool())
                    {
                        // Writes the new number into the visible row at once, before the list is
                        // refreshed.
                        element.Field("logistics_no").SetValue(res["msg"], true);
                        detailParams.Add(new object[] { packId, res["msg"], 1 });
                    }
                    else
                    {
                        detailParams.Add(new object[] { packId, res["msg"], 0 });
                    }
                }
                if (!exec)
                {
                    detailParams.Add(new object[] { packId, "该箱物流单号不为空", 0 });
                }
            }, ":root > tr:checked:not([hidden])");
            // All triples are sent as one JSON array, for example
            // [[11,"W001",1],[12,"timeout",0]]. The next call then returns the failed boxes to
            // display.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
            var rows = DB.Rows("stockout_split_pack_order_for_logistics");
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "生成物流单号失败原因",
                    Key = "pack_id",
                    Head = new TupleList() { { "pack_no", "箱号" }, { "error", "错误原因" } },
                    Rows = rows
                });
            }
            RefreshSelectedPackOrder();
        }

        /// <summary>
        /// Only the detail tab is handled. Any other tab name leaves its content unbound.
        /// </summary>
        private void OnBindTab(string name, Element el, long packId)
        {
            switch (name)
            {
                case "stockout_pack_order_detail":
                    el.Q("#stockout_pack_detail_list").DbBind("stockout_split_pack_order_detail_get", packId);
                    break;
            }
        }

        [Htmlayout.Command("#mnu_ensure_consign")]
        private void OnClickEnsureConsign()
        {
            var ids = Q("#stockout_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要发货的装箱单");
                return;
            }
            // The selected pack ids go through the import call as JSON. The status call then
            // returns a row for each box that could not be marked shipped.
            string arr = CommonUtil.JSON.Stringify(ids);
            DB.Exec("sys_import_tmp", arr);
            RowSet rows = DB.Rows("stockout_split_pack_order_chg_consign_status");
            RefreshSelectedPackOrder();
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "发货失败原因",
                    Key = "pack_id",
                    Head = new TupleList() { { "pack_no", "箱号" }, { "error", "错误原因" } },
                    Rows = rows
                });
            }
        }

        private void RefreshSelectedPackOrder()
        {
            // Called after every change so the affected rows show their new status, carrier and
            // waybill values. It receives the list selector, the single-row select call, the
            // pack_id key and the list query call.
            RebindCurrent("#stockout_pack_list", "stockout_split_pack_order_select", "pack_id", "stockout_split_pack_order_query");
        }

        [Htmlayout.Command("#mnu_pack_print")]
        [Htmlayout.Click("#btn_pack_print")]
        private void OnClickPackPrint()
        {
            List<long> ids = Q("#stockout_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的装箱单");
                return;
            }
            // Returns null when the user cancels. Otherwise "action" chooses between preview and
            // print, and "template" and "printer" configure the job.
            var settings = CommonPrintSettingWindow.Get(this, (int)Module.PrintSubType.PACK_ORDER);
            if (settings == null)
            {
                return;
            }
            switch (settings["action"].ToString())
            {
                case "preview":
                    var param = new PrintPreviewParams();
                    param.Template = settings["template"].ToInteger();
                    param.Orders = ids;
                    param.More = true;
                    param.Other = null;
                    // The preview window calls back with its own template and order list, and the
                    // sort argument is ignored.
                    param.GetPrintData = (doc, orders, sort) => GetPackData(orders, doc);
                    if (DoModal<PrintPreviewWindow, PrintPreviewParams>(null, param) != 1)
                    {
                        break;
                    }
                    // Only a preview closed with result 1 continues to printing, using the same
                    // ids. Any other result ends the command.
                    goto case "print";
                case "print":
                    PrintTemplate template = PrintTemplate.Load(settings["template"].ToInteger(), settings["printer"].ToString());
                    var list = GetPackData(ids, template);
                    // A null list means the goods detail query failed and the error has already
                    // been shown.
                    if (list == null) break;
                    foreach (PrintData order in list)
                    {
                        // One print call per pack, so each box prints as a separate slip.
                        PrintTemplate.SimplePrint(template, "装箱单", order.Order, order.Tables);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds one PrintData per pack row from the print-info query, each with a "goods_orders"
        /// table and a line_num value. Goods lines are loaded only when the template uses that
        /// table; otherwise the table is empty.
        /// </summary>
        private List<PrintData> GetPackData(List<long> ids, PrintTemplate doc)
        {
            string ids_arr = DB.ImportArray(ids);
            RowSet rows = DB.Rows("stockout_split_pack_order_print_info", ids_arr);
            // A null template, as the preview callback may pass, is treated as needing goods
            // lines.
            bool packDetail = doc == null || doc.ContainTable("goods_orders");
            Dictionary<int, System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>>> goodsMap = null;
            if (packDetail)
            {
                try
                {
                    // Called without ids. A failure here aborts the whole build, so nothing is
                    // printed.
                    RowSet itemRows = DB.Rows("stockout_split_pack_order_detail_print_get");
                    goodsMap = RowsToGoodsMap(itemRows);
                }
                catch (DbException ex)
                {
                    ShowException(ex);
                    return null;
                }
            }
            List<PrintData> orders = new List<PrintData>();
            foreach (Row row in rows)
            {
                Dictionary<string, object> order = row.ToDictionary();
                if (packDetail)
                {
                    // A pack with goods lines gets them and their count as line_num, for example 3
                    // lines give line_num 3. Packs without lines get an empty table and 0, so the
                    // template always finds "goods_orders".
                    if (goodsMap.ContainsKey(order["pack_id"].ToInteger()))
                    {
                        var goodsList = goodsMap[order["pack_id"].ToInteger()];
                        order["line_num"] = goodsList.Count;
                        orders.Add(new PrintData() { Order = order, Tables = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>>>() { { "goods_orders", goodsList } } });
                    }
                    else
                    {
                        order["line_num"] = 0;
                        var goodsList = new List<System.Collections.Generic.IDictionary<string, object>>();
                        orders.Add(new PrintData() { Order = order, Tables = new Dictionary<string, System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>>>() { { "goods_orders", goodsList } } });
                    }
                }
                else
                {
                    order["line_num"] = 0;
                    var goodsList = new List<System.Collections.Generic.IDictionary<string, object>>();
                    orders.Add(new PrintData() { Order = order, Tables = new Dictionary<string, System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>>>() { { "goods_orders", goodsList } } });
                }
            }
            return orders;
        }

        /// <summary>
        /// Groups goods rows by pack_id, keeping their order, and copies only the ten listed
        /// columns plus a per-pack seq starting at 1. For example, rows for packs 5, 5 and 8 get
        /// seq 1 and 2 under pack 5 and seq 1 under pack 8.
        /// </summary>
        private Dictionary<int, System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
        {
            Dictionary<int, System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>>> goodsMap = new Dictionary<int, System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>>>();
            System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>> goods;
            foreach (Row row in rows)
            {
                int packId = row["pack_id"].ToInteger();
                if (!goodsMap.ContainsKey(packId))
                {
                    goods = new List<System.Collections.Generic.IDictionary<string, object>>();
                    goodsMap[packId] = goods;
                }
                else
                {
                    goods = goodsMap[packId];
                }
                Dictionary<string, object> item = new Dictionary<string, object> {
                        {"img_url",             row["img_url"]},
                        {"spec_no",             row["spec_no"]},
                        {"goods_no",             row["goods_no"]},
                        {"barcode",             row["barcode"]},
                        {"goods_name",             row["goods_name"]},
                        {"spec_name",       row["spec_name"]},
                        {"spec_code",       row["spec_code"]},
                        {"num",             row["num"]},
                        {"price",   row["price"]},
                        {"remark",  row["remark"]}
                    };
                item["seq"] = goods.Count + 1;
                goods.Add(item);
            }
            return goodsMap;
        }


        /// <summary>
        /// Validates the visible checked rows and returns their ids together with the first
        /// non-zero carrier id, or null when the user stops or the rules fail. When
        /// forceLogisticsSame is true, differing carriers abort with tip; otherwise the user is
        /// asked once whether to continue.
        /// </summary>
        private SelectOrders GetSelectedOrders(string tip, bool forceLogisticsSame = false)
        {
            List<long> orders = new List<long>();
            int logisticsId = 0;
            string logisticsType = string.Empty;
            int ownerId = 0;
            bool quit = false;
            bool check = true;
            bool allow = allowSameLogisticsType;
            Q("#stockout_pack_list").ForEach(element =>
                {
                    // ownerId is 0 before the first row, then that row's owner, and -1 once the
                    // user accepts mixed owners. At -1 neither branch runs, so later rows are not
                    // asked about again.
                    int curOwnerId = element.GetData("owner_id", 0);
                    if (ownerId > 0)
                    {
                        if (ownerId != curOwnerId)
                        {
                            if (!Confirm("所选出库单属于不同货主,是否打印?"))
                            {
                                quit = true;
                                // Every path that sets quit also returns true from the callback.
                                // The caller then checks quit after the loop.
                                return true;
                            }
                            else
                            {
                                ownerId = -1;
                            }
                        }
                    }
                    else if (ownerId == 0)
                    {
                        ownerId = curOwnerId;
                    }
                    // logisticsId is set by the first row with a non-zero carrier. Rows before
                    // that one are accepted without comparison, but a later row with carrier 0
                    // counts as different in id mode.
                    int curLogisticsId = element.GetData("logistics_id", 0);
                    if (logisticsId > 0)
                    {
                        bool differnt;
                        if (allow)
                        {
                            // The type key joins the cached logistics type and bill type with a
                            // hyphen, so carriers sharing both values compare as equal.
                            var curType = Cache.GetItem("cfg_logistics_setting.logistics_type", curLogisticsId) + "-" + Cache.GetItem("cfg_logistics_setting.bill_type", curLogisticsId);
                            differnt = logisticsType != curType;
                        }
                        else
                        {
                            differnt = logisticsId != curLogisticsId;
                        }
                        if (differnt)
                        {
                            if (forceLogisticsSame)
                            {
                                quit = true;
                                Alert(tip);
                                return true;
                            }
                            else
                            {
                                // check turns false after the first accepted mismatch, so the user
                                // is asked only once per selection.
                                if (check && !Confirm(tip))
                                {
                                    quit = true;
                                    return true;
                                }
                                else
                                {
                                    check = false;
                                }
                            }
                        }
                    }
                    else if (curLogisticsId > 0)
                    {
                        logisticsId = curLogisticsId;
                        logisticsType = Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId) + "-" + Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId);
                    }
                    // A row is added only after it passes both checks. Its RecId is what gets
                    // printed or processed.
                    orders.Add(element.RecId());
                    return false;
                }, ":root > tr:checked:not([hidden])");
            if (quit)
            {
                return null;
            }
            if (orders.Count == 0)
            {
                Alert("请选择要打印的装箱单");
                return null;
            }
            // A forced check also needs at least one checked row that has a carrier.
            if (forceLogisticsSame && logisticsId == 0)
            {
                Alert("装箱单未设置物流公司");
                return null;
            }
            return new SelectOrders() { orders = orders, logistics = logisticsId };
        }

        /// <summary>
        /// Returns false, after an alert, when the visible checked rows have different
        /// src_order_type values. The first non-zero type becomes the reference, so a row of type 0
        /// is accepted only while no reference has been set.
        /// </summary>
        private bool JudgeStockOutType()
        {
            bool quit = false;
            int logisticsTypeId = 0;
            Q("#stockout_pack_list").ForEach(element =>
            {
                int curOrderType = element.GetData("src_order_type", 0);
                if (logisticsTypeId > 0)
                {
                    if (logisticsTypeId != curOrderType)
                    {
                        Alert("所选单据出库类型不一致");
                        quit = true;
                        return true;
                    }
                }
                else if (logisticsTypeId == 0)
                {
                    logisticsTypeId = curOrderType;
                }
                return false;
            }, ":root > tr:checked:not([hidden])");
            if (quit)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The checks run in order: waybill numbers, order types, then carrier match. The command
        /// stops at the first one that fails.
        /// </summary>
        [Htmlayout.Command("#mnu_logistics_print")]
        [Htmlayout.Click("#btn_logistics_print, #btn_print_logistics_more")]
        private void OnClickLogisticsPrint(Element btn)
        {
            if (!JudgeLogisticsNo())
            {
                return;
            }
            if (!JudgeStockOutType())
            {
                return;
            }

            SelectOrders selectOrder = GetSelectedOrders("物流公司不一致，请重新选择", true);
            if (selectOrder == null)
            {
                return;
            }
            var ids = Q("#stockout_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的装箱单");
                return;
            }
            var element = Q("#stockout_pack_list > tr:checked");
            // Read from the checked row that Q returns. JudgeStockOutType has already ensured that
            // every selected row shares this type.
            int OrderType = element.GetData("src_order_type", 0);

            // Silent printing is used unless the click came from #btn_print_logistics_more; a null
            // btn also counts as silent. Preview uses the ids from selectOrder, while direct
            // printing uses ids.
            PrintLogistics(selectOrder, btn == null || !btn.Test("#btn_print_logistics_more"), this, ids, OrderType);
        }
        private void PrintLogistics(SelectOrders result, bool slient, Window owner, List<long> ids, int stockOutType)
        {
            // The settings window receives the carrier id and the silent flag, and returns null
            // when cancelled.
            var printOrder = StockSalesPrintSettingWindow.Get(owner, (int)Module.PrintSubType.LOGISTICS, result.logistics, slient);
            if (printOrder == null)
            {
                return;
            }
            switch (printOrder.action)
            {
                // Filling logistics follows the same path as preview.
                case "fill_logistics":
                    goto case "preview";
                case "preview":
                    {
                        Func<PrintTemplate, List<long>, object, List<PrintData>> callBack = (template, orders, ext) => { return GetLogisticsInfoForPack(template, orders, stockOutType); };
                        var param = new PrintPreviewParams();
                        param.Template = printOrder.template;
                        param.Orders = result.orders;
                        param.More = true;
                        param.Other = null;
                        param.GetPrintData = callBack;
                        if (DoModal<PrintPreviewWindow, PrintPreviewParams>(null, param) != 1)
                        {
                            break;
                        }

                        goto case "print";
                    }
                case "print":
                    {
                        PrintTemplate template = PrintTemplate.Load(printOrder.template, printOrder.printer);
                        var list = GetLogisticsInfoForPack(template, ids, stockOutType);
                        if (list == null) break;
                        foreach (PrintData order in list)
                        {
                            PrintTemplate.SimplePrint(template, "物流单", order.Order, order.Tables);
                        }
                        // After printing, the printed ids are imported and their status is
                        // changed, then the list is refreshed. A preview closed without printing
                        // skips this step.
                        DB.Exec("sys_import_tmp", JSON.Stringify(ids));
                        DB.Exec("stockout_split_pack_order_chg_status");
                        RefreshSelectedPackOrder();
                        break;
                    }
            }
        }

        /// <summary>
        /// On the first call, loads every goods owner into the static cache keyed by owner_id.
        /// Later calls read only the cache and return null for an unknown id.
        /// </summary>
        public static IDictionary<string, object> GetOwnerDetail(int id)
        {
            if (ownerCache == null)
            {
                RowSet rows = DB.Rows("sys_goods_owner_all");
                ownerCache = new Dictionary<int, IDictionary<string, object>>();
                foreach (Row row in rows)
                {
                    var dict = row.ToDictionary();
                    ownerCache[(int)row["owner_id"]] = dict;
                }
            }
            IDictionary<string, object> owner;
            return ownerCache.TryGetValue(id, out owner) ? owner : null;
        }

        public static IDictionary<string, object> GetWarehouseDetail(int id)
        {
            if (warehouseCache == null)
            {
                RowSet rows = DB.Rows("sys_warehouse_all");
                warehouseCache = new Dictionary<int, IDictionary<string, object>>();
                foreach (Row row in rows)
                {
                    // Each warehouse row is cast directly to a dictionary, whereas owner rows are
                    // copied with ToDictionary.
                    warehouseCache[(int)row["warehouse_id"]] = (IDictionary<string, object>)row;
                }
            }
            IDictionary<string, object> warehouse;
            return warehouseCache.TryGetValue(id, out warehouse) ? warehouse : null;
        }
        /// <summary>
        /// 获取物流运单模板数据。
        /// </summary>
        private List<PrintData> GetLogisticsInfoForPack(PrintTemplate template, List<long> ids, int stockOutType)
        {
            // The ids go through the import call, and stockOutType is passed to the print-info
            // query.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            RowSet rows = DB.Rows("stockout_split_pack_order_logistics_print_info", stockOutType);
            bool packDetail = template == null || template.ContainTable("goods_orders");
            Dictionary<int, System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>>> goodsMap = null;
            if (packDetail)
            {
                try
                {
                    RowSet itemRows = DB.Rows("stockout_split_pack_order_detail_print_get");
                    goodsMap =  RowsToGoodsMap(itemRows);
                }
                catch (DbException ex)
                {
                    ShowException(ex);
                    return null;
                }
            }
            List<PrintData> orders = new List<PrintData>();
            foreach (Row row in rows)
            {
                Dictionary<string, object> order = row.ToDictionary();
                var owner = GetOwnerDetail((int)row["owner_id"]);
                if (owner != null)
                {
                    // Owner columns are added with an "owner_" prefix and warehouse columns with a
                    // "warehouse_" prefix. For example, an owner "name" becomes "owner_name",
                    // overwriting any same-named key already on the row.
                    foreach (var kv in owner)
                    {
                        order["owner_" + kv.Key] = kv.Value;
                    }
                }
                var warehouse = GetWarehouseDetail((int)row["warehouse_id"]);
                if (warehouse != null)
                {
                    foreach (var kv in warehouse)
                    {
                        order["warehouse_" + kv.Key] = kv.Value;
                    }
                }
                var receiver_mobile = (string)row["receiver_mobile"];
                var receiver_telno = (string)row["receiver_telno"];
                // When both numbers exist they are joined as "A,B". Otherwise concatenation leaves
                // whichever one is non-empty.
                if (!string.IsNullOrEmpty(receiver_mobile) && !string.IsNullOrEmpty(receiver_telno))
                {
                    order["warehouse_all_telno"] = receiver_mobile + "," + receiver_telno;
                }
                else
                {
                    order["warehouse_all_telno"] = receiver_mobile + receiver_telno;
                }
                // print_info is parsed as a JSON object and merged last, so its keys override
                // base, owner, warehouse and phone values with the same name.
                if (row.ContainsKey("print_info") && !string.IsNullOrEmpty((string)row["print_info"]))
                {
                    foreach (var kv in (Dictionary<string, object>)CommonUtil.JSON.Parse((string)row["print_info"]))
                    {
                        order[kv.Key] = kv.Value;
                    }
                }
                if (packDetail)
                {
                    if (goodsMap.ContainsKey(order["pack_id"].ToInteger()))
                    {
                        var goodsList = goodsMap[order["pack_id"].ToInteger()];
                        order["line_num"] = goodsList.Count;
                        orders.Add(new PrintData() { Order = order, Tables = new Dictionary<string, System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>>>() { { "goods_orders", goodsList } } });
                    }
                    else
                    {
                        order["line_num"] = 0;
                        var goodsList = new List<System.Collections.Generic.IDictionary<string, object>>();
                        orders.Add(new PrintData() { Order = order, Tables = new Dictionary<string, System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>>>() { { "goods_orders", goodsList } } });
                    }
                }
                else
                {
                    order["line_num"] = 0;
                    var goodsList = new List<System.Collections.Generic.IDictionary<string, object>>();
                    orders.Add(new PrintData() { Order = order, Tables = new Dictionary<string, System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>>>() { { "goods_orders", goodsList } } });
                }
            }
            return orders;
        }


        /// <summary>
        /// Checks each visible checked row. A row whose carrier type is not 1 must have a waybill
        /// number, and the first row without one is alerted by its stockout number and stops the
        /// check. A carrier row that is not found defaults to type 1, which is exempt from this
        /// check.
        /// </summary>
        private bool JudgeLogisticsNo()
        {
            bool quit = false;
            Q("#stockout_pack_list").ForEach(element =>
            {
                var curInfo = element.Field("logistics_no").GetValue().ToString();
                int logisticsId = element.GetData("logistics_id", 0);
                // The carrier is looked up with one database call per row.
                Row logisticsRow = DB.Row("cfg_logistics_get", logisticsId);
                int logisticsType = 1;
                if (logisticsRow != null)
                {
                    logisticsType = logisticsRow["logistics_type"].ToInteger();
                }
                if (string.IsNullOrEmpty(curInfo) && logisticsType != 1)
                {
                    object stockout_no = element.Field("stockout_no").GetValue();
                    Alert("出库单号" + stockout_no + "物流单号为空");
                    quit = true;
                    return true;
                }
                return false;
            }, ":root > tr:checked:not([hidden])");
            if (quit)
            {
                return false;
            }
            return true;
        }
        [Htmlayout.Click("#btn_clear_template")]
        private void OnClickClearTemplate()
        {
            this.templates = null;
        }
        [Htmlayout.Click("#btn_export")]
        private void OnClickBtnExport()
        {
            // Opens the export dialog. Its result has no further effect here.
            if (DoModal("ExportStockPackWindow") != 1)
            {
                return;
            }
        }
    }
}
