/*
 * Manages delivery car batches in a popup window. Opening runs the search, which binds the paged
 * car list, and checking a row binds the bottom tabs for that car. Menu and button actions read
 * the checked rows, and several of them first send the ids to sys_import_tmp and then run a second
 * statement that receives no ids, so that order must be kept. Printing runs GetSelectedOrders and
 * IsEmptyConsignCarLogisticsNo, then picks cloud or template printing by logistics company. The
 * error list from a logistics change is kept in a field so unload can close it.
 */
using System;
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Control;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    // 保存请求的车和请求的物流公司
    class SelectCars
    {
        /// <summary>
        /// Record ids of the checked, visible car rows, in list order.
        /// </summary>
        public List<long> cars;
        /// <summary>
        /// Logistics company id taken from the first selected car, 0 when that car has none.
        /// </summary>
        public int logistics;
    }

    [Window(View = "stock_out/stockout_sales/stock_consign_car_manage.html", Title = "发货车次管理", Style = Style.WS_POPUP, Width = 1024, Height = 768)]
    public class ConsignCarManageWindow : BaseWindow<object>
    {
        /// <summary>
        /// Error list window from the last logistics change that had failures; closed and cleared
        /// on unload.
        /// </summary>
        ErrorListWindow errorWin;
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }

        [Click("#btn_add_car")]
        void OnClickAddCar()
        {
            if (DoModal("ConsignCarManageEditWindow", null) == 1)
            {
                Q("#consign_car_manage_list").Xcall("refresh");
            }
        }

        [Command("#mnu_car_finish")]
        void OnMnuCarFinish()
        {
            OnMnuSetStatus("装车");
        }

        [Command("#mnu_revert_finish")]
        void OnMnuRevertFinish()
        {
            OnMnuSetStatus("驳回装车");
        }

        /// <summary>
        /// The text 装车 sends status 1 and any other text sends 2; the update receives only that
        /// code, so the selected ids are staged through sys_import_tmp just before it.
        /// </summary>
        void OnMnuSetStatus(string msg)
        {
            List<long> carsId = Q("#consign_car_manage_list").SelectedRowsId(false);
            if (carsId == null || carsId.Count <= 0)
            {
                Alert("请选择发货车次");
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(carsId));
            DB.Row("consign_car_manage_update_status", (msg == "装车") ? 1 : 2);
            Q("#consign_car_manage_list").Xcall("refresh");
            Alert(msg + "完成");
        }

        /// <summary>
        /// Passes the checked row's id and fields to the editor and refreshes the list only when
        /// the editor ends with 1.
        /// </summary>
        [DblClickTR("#consign_car_manage_list > tr"), Click("#btn_edit_car")]
        void OnClickEditCar()
        {
            var carRow = Q("#consign_car_manage_list > tr:checked");
            if (carRow == null)
            {
                Alert("请选择要修改的发货车次");
                return;
            }
            Dictionary<string, object> parmas = new Dictionary<string, object>();
            parmas["car_id"] = carRow.RecId();
            parmas["car_no"] = carRow.GetData("car_no", "");
            parmas["status"] = carRow.GetData("status", 0);
            parmas["logistics_no"] = carRow.GetData("logistics_no", "");
            parmas["warehouse_id"] = carRow.GetData("warehouse_id", "");
            if (this.DoModal<ConsignCarManageEditWindow, Dictionary<string, object>>(null, parmas) == 1)
            {
                Q("#consign_car_manage_list").Xcall("refresh");
            }
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            List<long> carsId = Q("#consign_car_manage_list").SelectedRowsId(false);
            if (carsId == null || carsId.Count <= 0)
            {
                Alert("请选择要导出的发货车次");
                return;
            }
            this.DoModal<ConsignCarManageExportWindow, List<long>>(null, carsId);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var filter = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#consign_car_manage_list").DbPageBind("consign_car_manage_query", filter);
        }

        /// <summary>
        /// Binds the bottom tabs to the checked car's id; does nothing when no row is checked.
        /// </summary>
        [ClickTR("#consign_car_manage_list")]
        void OnClickTrConsignCarManageList()
        {
            var row = Q("#consign_car_manage_list > tr:checked");
            if (row == null)
            {
                return;
            }
            long carId = row.RecId();
            BindTab("#bottom_tabs", OnBindTab, carId);
        }

        /// <summary>
        /// Rebinding on expand makes a newly opened tab load data for the current car.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            OnClickTrConsignCarManageList();
        }

        /// <summary>
        /// Called by BindTab with the tab name; names other than the two listed bind nothing.
        /// </summary>
        void OnBindTab(string name, Element el, long carId)
        {
            switch (name)
            {
                // 明细
                case "consign_car_manage_detail_list":
                    el.Q("#consign_car_manage_detail_list").DbPageBind("consign_car_manage_detail_get", carId);
                    break;
                case "consign_car_manage_log":
                    el.Q("#consign_car_manage_log").DbBind("consign_car_manage_log_get", carId);
                    break;
            }
        }

        /// <summary>
        /// Changes the logistics company of all selected cars in one statement and lists any cars
        /// that failed.
        /// </summary>
        [Command("#mnu_chg_logistics li")]
        void OnChgCartLogistics(Element e)
        {
            List<long> ids = Q("#consign_car_manage_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择发货车次");
                return;
            }
            if (!Confirm("确定修改发货车次物流吗？"))
            {
                return;
            }
            // A menu li supplies the company id in its value attribute, defaulting to 0; any other
            // element supplies its own value. A result of 0 is rejected below.
            int logisticId = (e.TagName == "li") ? e.AttrInt("value",0) : (int)e.GetValue();

            if (logisticId == 0)
            {
                Alert("请选择正确的物流公司");
                return;
            }
            string id_list = DB.ImportArray(ids);

            // Each returned row is a car that failed, with car_no and error; an empty result means
            // no failures, and the list is refreshed either way.
            RowSet dt = DB.Rows("consign_cart_chg_logistics", logisticId, id_list, 0);
            if (dt.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "修改物流失败列表",
                    Key = "rec_id",
                    Head = new CommonUtil.TupleList
                    {
                        {"car_no", "发货车次"},
                        { "error", "错误原因" },
                    },
                    Rows = dt
                });
            }

            Q("#consign_car_manage_list").Xcall("refresh");
        }

        /// <summary>
        /// Opens the fill-logistics dialog only when all selected cars share one company, and
        /// refreshes afterwards whatever the dialog returns.
        /// </summary>
        [Command("#mnu_fill_logistics")]
        void OnFillLogistics()
        {
            SelectCars result = GetSelectedOrders("物流公司不一致，请重新选择！", true, 2);
            if (result == null)
            {
                return;
            }

            this.DoModal<StockConsignCarFillLogisticsWindow, SelectCars>(null, result);
            Q("#consign_car_manage_list").Xcall("refresh");
        }

        /// <summary>
        /// Walks the checked, visible rows; returning true from the callback ends the walk. A row
        /// with warehouse 0 stops it with an error, and with forceLogisticsSame every row after the
        /// first must carry the first row's logistics id. Example: ids 7 and 7 give two cars and
        /// logistics 7; ids 0 then 7 stop on the second row, because the first left logisticsId at
        /// 0 while cars already held one entry.
        /// </summary>
        SelectCars GetSelectedOrders(string tip, bool forceLogisticsSame = false, int operateType = 1)
        {
            List<long> cars = new List<long>();
            int logisticsId = 0;
            bool quit = false;
            bool warehouseIsAll = false;
            Q("#consign_car_manage_list").ForEach((Element element) =>
            {
                int warehouseId = element.GetData("warehouse_id", 0);
                if (warehouseId == 0)
                {
                    warehouseIsAll = true;
                    return true;
                }
                int id = element.GetData("logistics_id", 0);
                if (logisticsId > 0 || cars.Count > 0)
                {
                    if (logisticsId != id && forceLogisticsSame)
                    {
                        quit = true;
                        Alert(tip);
                        return true;
                    }
                }
                else if (id > 0 && logisticsId != -1)
                {
                    logisticsId = id;
                }

                cars.Add(element.RecId());
                return false;
            }, ":root > tr:checked:not([hidden])");
            // Each failure below alerts (the mismatch case already did so inside the walk) and
            // returns null, so callers only test for null.
            if (warehouseIsAll)
            {
                Alert("包含仓库为无的发货车，不允许获取物流单号和打印物流单");
                return null;
            }
            if (quit)
            {
                return null;
            }
            if (cars.Count == 0)
            {
                Alert("请选择发货车");
                return null;
            }
            // With the check forced, cars that all lack a company end here, since no mismatch was
            // found.
            if (forceLogisticsSame && logisticsId == 0)
            {
                Alert("发货车未设置物流公司");
                return null;
            }
            return new SelectCars
            {
                cars = cars,
                logistics = logisticsId
            };
        }
        /// <summary>
        /// Returns true after alerting the car number of the first checked, visible row whose
        /// logistics number is empty; false when every such row has one.
        /// </summary>
        bool IsEmptyConsignCarLogisticsNo(int KyType = 0)
        {
            bool quit = false;
            Q("#consign_car_manage_list").ForEach((Element element) =>
            {
                string no = element.Field("logistics_no").StringValue;
                if (string.IsNullOrEmpty(no))
                {
                    var car_no = element.Field("car_no").GetValue();
                    Alert("发货车次：" + car_no + "物流单号为空");
                    quit = true;
                    return true;
                }
                return false;
            }, ":root > tr:checked:not([hidden])");
            if (quit)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Requires one shared company and filled logistics numbers, then prints by cloud or by
        /// local template depending on that company.
        /// </summary>
        [Click("#btn_print_logistics"), Command("#mnu_print_logistics")]
        void OnPrintLogistics(Element btn)
        {
            SelectCars result = GetSelectedOrders("物流公司不一致，请重新选择！", true);
            if (result == null)
            {
                return;
            }

            if (IsEmptyConsignCarLogisticsNo())
            {
                return;
            }

            if (CloudPrint.IsCloudPrint(result.logistics))
            {
                cloudPrintLogistics(result, btn, this);
            }
            else
            {
                PrintLogistics(result, btn, this);
            }
        }

        private void cloudPrintLogistics(SelectCars result, Element btn, Window owner)
        {
            int printTemplateType = CloudPrint.GetPrintTemplateType(result.logistics);
            // The last argument is false only when the clicked element matches
            // #btn_print_logistics_more; a null result stops printing.
            var printOrderCfg = StockSalesPrintSettingWindow.Get(owner, printTemplateType, result.logistics, btn.Test("#btn_print_logistics_more") ? false : true);
            if (printOrderCfg == null)
            {
                return;
            }

            switch (printOrderCfg.action)
            {
                case "preview":
                    // Preview is limited to five cars; a preview closed with 1 falls through to
                    // printing, otherwise nothing is printed.
                    if (result.cars.Count > 5)
                    {
                        Alert("菜鸟打印预览暂不能超过5个单据！");
                        return;
                    }
                    CloudPrintTemplate doc = CloudPrint.GetCloudPrintTemplate(printOrderCfg.template, printOrderCfg.printer);
                    List<PrintData> data = PrintDataUtils.GetConsignCarLogisticsInfo(result.cars, doc);
                    Dictionary<string, object> parms = new Dictionary<string, object>
                    {
                        {"template", printOrderCfg.template },
                        { "printer", printOrderCfg.printer},
                        { "order", data},
                        {"type",1  },
                        {"doc" ,doc}
                    };

                    if (this.DoModal<CloudPrintPreviewWindow, Dictionary<string, object>>(null, parms) != 1)
                    {
                        break;
                    }
                    goto case "print";

                case "print":
                    // The actual print, after preview or directly, is handed to ExternalPrintUtils
                    // with the car ids and company.
                    ExternalPrintUtils.ModulePrintConsignCar<object>(this, result.cars, result.logistics);
                    break;
            }
        }

        private void PrintLogistics(SelectCars result, Element btn, Window owner)
        {
            // Local printing always asks for template type 2, while the cloud path derives the
            // type from the company.
            PrintOrderCfg PrintOrderCfg = StockSalesPrintSettingWindow.Get(owner, 2, result.logistics, btn.Test("#btn_print_logistics_more") ? false : true);
            if (PrintOrderCfg == null)
            {
                return;
            }
            switch (PrintOrderCfg.action)
            {
                // fill_logistics takes the same preview route as preview; an action not listed
                // does nothing.
                case "fill_logistics":
                case "preview":
                    // The delegate ignores its order and extra arguments and always builds data
                    // for the selected cars with the template it is given.
                    Func<PrintTemplate, List<long>, object, List<PrintData>> getData = delegate (PrintTemplate template, List<Int64> orders, object ext)
                    {
                        return PrintDataUtils.GetConsignCarLogisticsInfo(result.cars, template);
                    };
                    PrintPreviewParams paramsPreview = new PrintPreviewParams
                    {
                        Template = PrintOrderCfg.template,
                        Orders = result.cars,
                        More = true,
                        Other = null,
                        GetPrintData = getData
                    };
                    if (this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, paramsPreview) != 1)
                    {
                        break;
                    }
                    goto case "print";
                case "print":
                    PrintTemplate template1 = PrintTemplate.Load(PrintOrderCfg.template, PrintOrderCfg.printer);
                    List<PrintData> infos = PrintDataUtils.GetConsignCarLogisticsInfo(result.cars, template1);
                    // Each PrintData is printed as its own job with the configured copies.
                    foreach (PrintData order in infos)
                    {
                        PrintTemplate.SimplePrint(template1, "发货车物流单", order.Order, order.Tables, PrintOrderCfg.copies);
                    }
                    // The print log runs only after all jobs are sent and takes no ids, so they
                    // are staged right before it.
                    DB.Exec("sys_import_tmp", JSON.Stringify(result.cars));
                    DB.Exec("consign_car_logistics_print_log");
                    break;
            }
        }

        /// <summary>
        /// Disables menu items by the checked row's status: 1 leaves only revert enabled, 0 only
        /// finish, any other value disables both; with no checked row the states stay as they were.
        /// </summary>
        [UpdatePopupUI("#consign_car_manage_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element row = Q("#consign_car_manage_list>tr:checked");
            if (row != null)
            {
                int status = CommonUtil.ExtensionMethods.ToInteger(row.GetData("status", 0));
                e.Q("#mnu_revert_finish").ChangeState(status != 1, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_car_finish").ChangeState(status != 0, ElementState.STATE_DISABLED, true);
            }
        }
    }

}
