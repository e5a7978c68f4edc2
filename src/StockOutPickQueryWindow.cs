/*
 * Manages pick lists through several windows. The main window lists picks, binds detail and log
 * tabs for the checked row, and runs finish, revoke, cancel, print-status, first-consign and print
 * actions on the selected rows; a second window exports pick details. Every action packs the
 * selected row ids with DB.ImportArray and passes that string to a named database call, then
 * refreshes or rebinds the list. The collect-area window lists areas and opens a modal edit
 * dialog, and refreshes only when that dialog ends with 1.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using System.Linq;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_unsales/stockout_pick_query.html", Title = "拣货单管理", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class StockOutPickQueryWindow : BaseWindow<Dictionary<string, long>>
    {
        public StockOutPickQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            // Both tab lists receive their query names here before the first search; OnBindTab
            // later binds the same query names by pick id.
            Q("#stockout_pick_detail_list").Xcall("attach", "stockout_pick_detail_by_pick_id");
            Q("#stockout_pick_log_list").Xcall("attach", "stockout_pick_log");
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            string q = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_pick_list").DbPageBind("stockout_pick_query", q);
        }

        protected override void OnUnload()
        {
        }

        [ClickTR("#stockout_pick_list")]
        void OnClickStockoutPickList()
        {
            // This runs on a row click and again when the tab strip expands. With no checked row
            // it returns and the tabs keep their contents; otherwise the row's pick_id (0 if
            // absent) goes through BindTab to OnBindTab.
            Element e = Q("#stockout_pick_list>tr:checked");
            if (e == null) {
                return;
            }
            int pick_id = e.GetData("pick_id",0);
            BindTab("#bottom_tabs", OnBindTab, pick_id);
        }

        [Command("#mnu_stockout_pick_finish")]
        [Htmlayout.Click("#btn_pick_finish")]
        void OnClickPickFinish()
        {
            List<long> ids = Q("#stockout_pick_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择拣货单");
                return;
            }

            if (!this.Confirm("确定拣货完成吗?"))
            {
                return;
            }

            // All selected ids travel to the database as one packed string, so a single call
            // covers the whole selection.
            string collect_codes = DB.ImportArray(ids);
            RowSet errors = DB.Rows("stockout_pick_finish", collect_codes);
            // Any rows the finish call returns are shown as an error list keyed by pick_id, with
            // pick_no and the reason. The list is rebound whether or not errors came back.
            if (errors.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "拣货单拣货完成错误列表",
                    Key = "pick_id",
                    Head = new TupleList { { "pick_no", "拣货单号" }, { "error", "错误原因" } },
                    Rows = errors
                });
            }
            RebindSelected("#stockout_pick_list", "stockout_pick_cur_select", "pick_id", "stockout_pick_query", true);
        }

        [Click("#btn_revoke_pick")]
        void OnClickRevokePick()
        {
            List<long> pick_ids = Q("#stockout_pick_list").SelectedRowsId(false);
            if (pick_ids.Count == 0) {
                Alert("请选择拣货单！");
                return;
            }
            // The check visits every checked data row and skips the header. A single row whose
            // status is not 30 sets the flag and blocks the whole revoke, so a mixed selection
            // must be narrowed first.
            bool flag = false;
            Q("#stockout_pick_list").ForEach(delegate(Element e){
                if (e.GetData("status", 0) != 30) {
                    flag = true;
                    return;
                }
            },":root > tr:not(.header):checked");
            if (flag) {
                Alert("只有拣货中的拣货单才可以撤销，请重新选择！");
                return;
            }
            string json_pick_ids = DB.ImportArray(pick_ids);
            // On an exception only its message is shown and the list is not refreshed; the success
            // message and refresh follow only a call that returns normally.
            try {
                DB.Exec("stockout_pick_revoke", json_pick_ids);
            } catch (Exception ex) {
                Alert(ex.Message);
                return;
            }
            Alert("撤销成功！");
            Q("#stockout_pick_list").Xcall("refresh");
        }

        /// <summary>
        /// 取消拣货单
        /// </summary>
        [Command("#mnu_stockout_pick_cancel")]
        void OnCancelPick()
        {
            List<long> pick_ids = Q("#stockout_pick_list").SelectedRowsId(false);
            if (pick_ids.Count == 0)
            {
                Alert("请选择拣货单");
                return;
            }

            // Two separate flags let one pass record both problems. When a row fails the order
            // type check, its status is not examined, but later rows still are. If both flags end
            // up set, the order type message is shown.
            bool orderTypeFlag = false;
            bool statusFlag = false;
            Q("#stockout_pick_list").ForEach(delegate(Element el)
            {
                if (!orderTypeFlag && el.GetData("order_type", 0) != 2)
                {
                    orderTypeFlag = true;
                    return;
                }

                if (!statusFlag && el.GetData("status", 0) != 20)
                {
                    statusFlag = true;
                    return;
                }
            }, ":root > tr:not(.header):checked");

            if (orderTypeFlag)
            {
                Alert("取消拣货单只支持单据类型为分拣单的拣货单，请重新选择！");
                return;
            }

            if (statusFlag)
            {
                Alert("只有待拣货的拣货单才能取消，请重新选择！");
                return;
            }

            string json_pick_ids = DB.ImportArray(pick_ids);
            try {
                DB.Exec("stockout_pick_cancel", json_pick_ids);
            } catch (Exception ex) {
                Alert(ex.Message);
                return;
            }
            Alert("取消成功！");
            Q("#stockout_pick_list").Xcall("refresh");
        }

        [Command("#mnu_chg_print > li")]
        void OnChgSync(Element e)
        {
            List<long> ids = Q("#stockout_pick_list").SelectedRowsId(false);

            int print_num = ids.Count;
            if (print_num == 0)
            {
                Alert("请选择要修改的拣货单");
                return;
            }

            if (!this.Confirm("确定要修改打印状态吗？"))
            {
                return;
            }

            // A menu item supplies its integer value attribute, or 0 if it has none; any other
            // element supplies its own value. For example, an li with value 1 passes 1 to
            // stockout_pick_chg_print along with the packed ids.
            object val = (e.TagName == "li")
                        ? (object)e.AttrInt("value", 0)
                        : e.GetValue();
            string collect_codes = DB.ImportArray(ids);
            RowSet errors = DB.Rows("stockout_pick_chg_print", collect_codes, val);

            // Errors here are keyed by rec_id, not pick_id as in the finish list. Success is
            // reported only when no error rows come back, and the selection is rebound in both
            // cases.
            if (errors.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "拣货单修改打印状态错误列表",
                    Key = "rec_id",
                    Head = new TupleList { { "pick_no", "拣货单" }, { "error", "错误原因" } },
                    Rows = errors
                });
            }
            else
            {
                Alert("设置成功");
            }

            RebindSelected("#stockout_pick_list", "stockout_pick_cur_select", "pick_id", "stockout_pick_query", true); ;
        }

        [Htmlayout.Command("#menu_first_consign li")]
        void firstConsign(Htmlayout.Element e)
        {
            // With nothing selected this returns without any message. Only DbException is caught
            // here.
            List<long> ids = Q("#stockout_pick_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                return;
            }
            object val = e.TagName == "li"
            ? (object)e.AttrInt("value", 0)
            : e.GetValue();
            try
            {
                string json_order_ids = DB.ImportArray(ids);
                DB.Exec("stockout_pick_order_first_consign", json_order_ids, val);
                this.Alert("修改成功");
                Q("#stockout_pick_list").Xcall("refresh");
            }
            catch (DbException ex)
            {
                this.Alert(ex.Message);
            }
        }

        [Htmlayout.Click("#btn_print")]
        void OnClickPrint()
        {
            List<long> ids = Q("#stockout_pick_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要打印的拣货单");
                return;
            }
            // Printing is refused if any checked row carries data-print_status=2, which the alert
            // calls already printed.
            if (Q("#stockout_pick_list > tr[data-print_status=2]:checked") != null)
            {
                Alert("选中的拣货单中有已打印的拣货单");
                return;
            }
            // The sort choice is read once and passed to both preview and direct print, so both
            // fetch detail rows with the same sort value.
            object sort_type = Q("#print_stockout_pick_sort_type").GetValue();

            // A null setting ends the handler before any data is fetched.
            var setting = CommonPrintSettingWindow.Get(this, 10, true);
            if (setting == null) {
                return;
            }

            // The preview window gets this delegate so it can build its own print data from a
            // template, the ids and the sort value, using GetStockoutPickData.
            Func<PrintTemplate, List<long>, object, List<PrintData>> source = delegate(PrintTemplate doc, List<long> orders, object sort) {
                return GetStockoutPickData(orders, doc, sort);
            };

            switch (setting["action"].ToString())
            {
                // Preview goes on to real printing only when the preview dialog returns 1. The
                // goto reuses the print branch, which loads the template with the chosen printer
                // and fetches the data again.
                case "preview": {
                    if (DoModal<PrintPreviewWindow, PrintPreviewParams>(
                        null, 
                        new PrintPreviewParams {
                            Template = setting["template"].ToInteger(),
                            Orders = ids,
                            More = true,
                            Other = sort_type,
                            GetPrintData = source,
                        }
                    ) != 1)
                    {
                        break;
                    }
                    goto case "print";
                }
                case "print": {
                    PrintTemplate template = PrintTemplate.Load(setting["template"].ToInteger(), setting["printer"].ToString());
                    List<PrintData> list2 = GetStockoutPickData(ids, template, sort_type);
                    // A null list means the detail query failed and its error was already shown,
                    // so nothing prints and stockout_pick_order_print is not called.
                    if (list2 == null)
                    {
                        break;
                    }
                    // Each pick prints as its own document. Only after all are sent is
                    // stockout_pick_order_print called for the ids and the selection rebound.
                    foreach (PrintData data2 in list2)
                    {
                        PrintTemplate.SimplePrint(template, "拣货单", data2.Order, data2.Tables);
                    }
                    string json_ids = DB.ImportArray(ids);
                    DB.Exec("stockout_pick_order_print", json_ids);
                    RebindSelected("#stockout_pick_list", "stockout_pick_cur_select", "pick_id", "stockout_pick_query", true);
                    break;
                }
            }
        }

        /// <summary>
        /// Builds one PrintData per pick row from stockout_pick_print_info, each with a
        /// goods_orders table. Details are fetched only when there is no template or the template
        /// contains goods_orders; otherwise each pick gets an empty table and line_num 0. Picks
        /// without detail rows also get an empty table and line_num 0. Example: picks 5 and 8, with
        /// three detail rows only for 5, give two entries with line_num 3 and 0.
        /// </summary>
        List<PrintData> GetStockoutPickData(List<long> ids, PrintTemplate doc, object sortType)
        {
            string jsonPick = DB.ImportArray(ids);
            RowSet resultSet = DB.Rows("stockout_pick_print_info", jsonPick);

            bool need_detail = doc != null ? doc.ContainTable("goods_orders") : true;
            Dictionary<int, IList<IDictionary<string, object>>> detailMap = null;
            if (need_detail)
            {
                try
                {
                    // Only the sort value goes to the detail query; rows are matched to picks
                    // afterwards by pick_id. An exception is shown and the method returns null,
                    // which the print branch treats as nothing to print.
                    RowSet detailResult = DB.Rows("stockout_pick_detail_print_get",sortType);
                    detailMap = RowsToGoodsMap(detailResult);
                }
                catch (Exception ex)
                {
                    ShowException(ex);
                    return null;
                }
            }
            List<PrintData> list = new List<PrintData>();
            foreach (Row r in resultSet)
            {
                Dictionary<string, object> dict = r.ToDictionary();
                if (need_detail)
                {
                    // The lookup uses the integer form of pick_id, the same form RowsToGoodsMap
                    // uses for its keys.
                    if (detailMap.ContainsKey(r["pick_id"].ToInteger()))
                    {
                        IList<IDictionary<string, object>> details = detailMap[r["pick_id"].ToInteger()];
                        dict["line_num"] = details.Count;
                        list.Add(new PrintData
                        {
                            Order = dict,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>> 
                            {
                                {"goods_orders", details}
                            }
                        });
                    }
                    else
                    {
                        dict["line_num"] = 0;
                        IList<IDictionary<string, object>> details = new List<IDictionary<string, object>>();
                        list.Add(new PrintData
                        {
                            Order = dict,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>> 
                            {
                                {"goods_orders", details}
                            }
                        });
                    }
                }
                else
                {
                    dict["line_num"] = 0;
                    IList<IDictionary<string, object>> details = new List<IDictionary<string, object>>();
                    list.Add(new PrintData
                        {
                            Order = dict,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>> 
                            {
                                {"goods_orders", details}
                            }
                        });
                }
            }
            return list;
        }

        /// <summary>
        /// Groups detail rows by pick_id in query order, copying a fixed set of columns into new
        /// dictionaries. Rows are numbered from 1 within each pick in seq, because seq is taken
        /// before the add. Example: rows for picks 7, 7 and 9 give pick 7 seq 1 and 2 and pick 9
        /// seq 1. The all-zero date string in production or expiry date becomes an empty string
        /// before the copy.
        /// </summary>
        private static Dictionary<int, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
        {
            Dictionary<int, IList<IDictionary<string, object>>> goodsDic = new Dictionary<int,IList<IDictionary<string,object>>>();
            IList<IDictionary<string, object>> goods;
            foreach (Row re in rows)
            {
                int pickId = re["pick_id"].ToInteger();
                if (re["expire_date"].ToString() == "0000-00-00 00:00:00")
                {
                    re["expire_date"] = string.Empty;
                }
                if (re["production_date"].ToString() == "0000-00-00 00:00:00")
                {
                    re["production_date"] = string.Empty;
                }
                if (!goodsDic.ContainsKey(pickId))
                {
                    goods = new List<IDictionary<string, object>>();
                    goodsDic[pickId] = goods;
                }
                else
                {
                    goods = goodsDic[pickId];
                }
                var temp = new Dictionary<string, object>{
                        {"img_url", re["img_url"]},
                        {"spec_no", re["spec_no"]},
                        {"goods_no", re["goods_no"]},
                        {"barcode", re["barcode"]},
                        {"goods_name", re["goods_name"]},
                        {"spec_name", re["spec_name"]},
                        {"spec_code", re["spec_code"]},
                        {"num", re["num"]},
                        {"short_name", re["short_name"]},
                        {"position_no", re["position_no"]},
                        {"batch_id", re["batch_id"]},
                        {"production_date", re["production_date"]},
                        {"expire_date", re["expire_date"]},
                        {"defect", re["defect"]},
                        {"distribution", re["distribution"]},
                        {"prop1", re["prop1"]},
                        {"prop2", re["prop2"]},
                        {"prop3", re["prop3"]},
                        {"prop4", re["prop4"]},
                        {"prop5", re["prop5"]},
                        {"prop6", re["prop6"]},
                        {"stock_num", re["stock_num"]}
                };
                
                temp["seq"] = goods.Count + 1;
                goods.Add(temp);
            }
            return goodsDic;
        }

        [Htmlayout.Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Running the row handler again on expand binds the newly opened tab for the row that
            // is still checked.
            OnClickStockoutPickList();
        }

        /// <summary>
        /// BindTab calls this with the tab name. The log tab passes pickId with 1, while the
        /// collect-area window passes an area id with 2 to the same stockout_pick_log query.
        /// </summary>
        void OnBindTab(string name, Element el, int pickId)
        {
            switch (name)
            {
                case "stockout_pick_detail":

                    el.Q("#stockout_pick_detail_list").DbBind("stockout_pick_detail_by_pick_id",pickId);
                    break;
                case "stockout_pick_order_log":
                    el.Q("#stockout_pick_log_list").DbBind("stockout_pick_log", pickId, 1);
                    break;
            }
        }


        [Click("#btn_pick_export")]
        void OnClickExportDetail()
        {
            // The export window opens modally with 0 as its argument. Its result is ignored and
            // the pick list is not refreshed.
            this.DoModal<StockOutPickDetailExportWindow, int>(null, 0);
        }
    }

    [Window(View = "stock_out/stockout_unsales/stockout_pick_detail_export.html", Title = "拣货单明细导出", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 600)]
    class StockOutPickDetailExportWindow : BaseWindow<int>
    {
        public StockOutPickDetailExportWindow()
        {
        }

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string q = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_pick_export_list").DbPageBind("stockout_pick_detail_export", q);
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            ExportListView("#stockout_pick_export_list");
        }
    }

    [Window(View = "stock_out/stockout_unsales/stockout_collect_area_query.html", Title = "集货区管理", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class StockOutCollectAreaQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        public StockOutCollectAreaQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            // Only the log list is attached, because the log tab is the only tab OnBindTab handles
            // here.
            Q("#stockout_pick_log_list").Xcall("attach", "stockout_pick_log");
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string q = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#collect_area_list").DbPageBind("stockout_collect_area_query", q);
        }

        [Htmlayout.Click("#btn_new")]
        void OnClickNew()
        {
            if (DoModal<StockOutCollectAreaEditWindow, int>(null, 0) == 1)
            {
                Q("#collect_area_list").Xcall("refresh");
            }
        }

        [Htmlayout.Click("#btn_cancel_relate")]
        void OnClickCancelRelate()
        {
            // Only the first checked row is used, and its record id is read before the
            // confirmation.
            Element el = Q("#collect_area_list >tr:checked");
            if (el == null)
            {
                Alert("请选择要取消关联的集活区");
                return;
            }
            int collect_area_id = el.RecId().ToInteger();
            if (!Confirm("确定要取消关联吗?"))
            {
                return;
            }
            DB.Exec("stockout_collect_area_cancel_relate", collect_area_id);
            Alert("取消关联成功");
            Q("#collect_area_list").Xcall("refresh");
        }

        [Htmlayout.Click("#btn_modify")]
        [DblClickTR("#collect_area_list")]
        void OnClickModify()
        {
            Element el = Q("#collect_area_list >tr:checked");
            if (el == null)
            {
                Alert("请选择要修改的集活区");
                return;
            }
            int collect_area_id = el.RecId().ToInteger();
            // After a successful edit only the edited row is bound again through
            // stockout_collect_area_get. Adding a new area refreshes the whole list instead.
            if (DoModal<StockOutCollectAreaEditWindow, int>(null, collect_area_id) == 1)
            {
                el.Bind("stockout_collect_area_get", collect_area_id);
            }
        }

        [Htmlayout.ClickTR("#collect_area_list")]
        void OnClickCollectAreaList()
        {
            Element e = Q("#collect_area_list>tr:checked");
            if (e == null)
            {
                return;
            }
            long rec_id = e.RecId();
            BindTab("#bottom_tabs", OnBindTab, rec_id);
        }

        [Htmlayout.Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickCollectAreaList();
        }
        /// <summary>
        /// The area id goes to the same log query as in the pick window, with 2 and a paged bind.
        /// </summary>
        void OnBindTab(string name, Element el, long areaId)
        {
            switch (name)
            {
                case "collect_area_log":
                    el.Q("#stockout_pick_log_list").DbPageBind("stockout_pick_log", areaId, 2);
                    break;
            }
        }

    }

    [Htmlayout.Window(View = "stock_out/stockout_unsales/stockout_collect_area_edit.html", Title = "编辑集货区", Style = Style.WS_OVERLAPPED, Width = 400, Height = 300)]
    class StockOutCollectAreaEditWindow : BaseWindow<int>
    {
         public StockOutCollectAreaEditWindow()
        {
        }

        protected override void OnLoad()
        {
            // An existing area fills the form from stockout_collect_area_get. A new area hides
            // #disabled and changes the title instead.
            if (args > 0)
            {
                Q("#collect_area_info").DbBind("stockout_collect_area_get", args);
            }
            else
            {
                Q("#disabled").SetStyleAttr("display", "none");
                this.SetTitle("新建集货区");
            }
        }

        protected override void OnUnload()
        {
        }

        [Htmlayout.Click("#btn_save")]
        void OnClickSave()
        {
            string collect_area_no = Q("#collect_area").GetValue().ToString();
            // Only the area number is checked before saving; the other fields are sent as entered.
            if (string.IsNullOrEmpty(collect_area_no))
            {
                Alert("集货区编号不能为空");
                return;
            }
            // Inputs come from every [field] element not marked not_update or not_insert, with the
            // same filter for insert and update. For an update, rec_id is added as well.
            Dictionary<string, object> inputs = Q("#collect_area_info").Inputs("[field]:not([not_update]):not([not_insert])");
            try
            {
                if (args > 0)
                {
                    inputs.Add("rec_id", args);
                    Q("#collect_area_info").DbUpdate("stockout_collect_area_update", inputs);
                }
                else
                {
                    Q("#collect_area_info").DbInsert("stockout_collect_area_insert", inputs);
                }
                
                Alert("保存成功");
                // The list window checks for the result 1 before refreshing or binding the row
                // again.
                this.EndDialog(1);
            }
            catch (Exception ex)
            {
                // ShowException receives a map that pairs IX_collect_area_no with a message saying
                // the area number must not be repeated.
                this.ShowException(ex, new Dictionary<string, string> { { "IX_collect_area_no", "集货区编号不能重复！" } });
            }
        }

    }
}
