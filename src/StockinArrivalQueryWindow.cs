/*
 * Arrival order management screen: a paged list of arrivals, with bottom tabs that show the detail
 * lines, stock in/out logs and pictures of the checked row. The batch actions (check, auto
 * stock-in, submit, return to edit and cancel) share one pattern. Each takes the selected ids and
 * asks for confirmation, then passes the ids to a database procedure as an imported array. Any
 * returned error rows are shown in a non-modal ErrorListWindow held in errorWin, and the list is
 * then refreshed. A double-click opens the arrival in StockInArrivalNewWindow and rebinds just
 * that row, and printing collects header rows plus goods lines grouped by arrival for preview or
 * direct output.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 到货单管理
    /// </summary>
    [Window(
        View = "stock_in/stockin_arrival_query.html",
        Title = "到货单管理",
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN,
        Width = 700, Height = 350)]
    class StockInArrivalQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Holds the last error list opened by a batch action; each new one replaces the reference,
        /// and OnUnload closes the one still held.
        /// </summary>
        private ErrorListWindow errorWin = null;
        public StockInArrivalQueryWindow()
        {

        }

        /// <summary>
        /// 加载完毕
        /// </summary>
        protected override void OnLoad()
        {
            // Both bottom lists are attached to their procedures once, before the first search.
            Q("#stockin_arrival_detail_list").Xcall("attach", "stockin_arrival_detail_get");
            Q("#stockin_arrival_log_list").Xcall("attach", "stock_inout_log_get_by_stock");
            //加载当天数据
            OnClickSearch();
        }

        /// <summary>
        /// On unload the error list window is closed; a DbException from closing it is swallowed so
        /// unloading goes on, and the field is cleared either way.
        /// </summary>
        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException) { }
            errorWin = null;
        }

        /// <summary>
        /// 查询事件
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#stockin_arrival_list").DbPageBind("stockin_arrival_query", qp);
        }
        /// <summary>
        /// 到货通知单审核
        /// </summary>
        [Click("#btn_check")]
        [Command("#mnu_arrival_check")]
        void OnClickCheck()
        {
            // An empty selection stops here, before the confirmation prompt.
            List<long> ids = Q("#stockin_arrival_list").SelectedRowsId(false);    //到货单id
            if (ids.Count == 0)
            {
                Alert("请选择需要审核的到货单", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定审核到货单吗?", "旺店通WMS"))
            {
                return;
            }

            // ImportArray turns the id list into one argument for the procedure; each row it
            // returns is an arrival that failed, keyed by rec_id and carrying arrival_no and
            // error.
            string array = DB.ImportArray(ids);
            RowSet errs = DB.Rows("stockin_arrival_check", array);
            if (errs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title   = "到货单审核错误列表",
                    Key     = "rec_id",
                    Head    = new TupleList { { "arrival_no", "到货单" }, { "error", "错误原因" } },
                    Rows    = errs
                });
            }
            // The refresh runs whether or not errors came back, so arrivals that did pass show
            // their new state.
            Q("#stockin_arrival_list").Xcall("refresh");
        }


        /// <summary>
        /// 到货入库
        /// </summary>

        [Click("#btn_arrival_stockin")]
        void OnClickStockin()
        {

            var ids = Q("#stockin_arrival_list").SelectedRowsId(false);    //到货单id
            if (ids.Count == 0)
            {
                Alert("请选择到货单", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定要将到货单全部入库吗?", "旺店通WMS"))
            {
                return;
            }

            string array = DB.ImportArray(ids);
            // Same pattern as the check action, but with stockin_arrival_auto_in, and the error
            // list is titled for one-click shelving.
            RowSet errs = DB.Rows("stockin_arrival_auto_in", array);
            if (errs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title   = "到货单一键上架错误列表",
                    Key     = "rec_id",
                    Head    = new TupleList { { "arrival_no", "到货单" }, { "error", "错误原因" } },
                    Rows    = errs,
                });
            }
            Q("#stockin_arrival_list").Xcall("refresh");
        }


        /// <summary>
        /// 刷新所有当前页选择的行
        /// </summary>
        private void RefreshSelectedStockinarrival()
        {
            // Rebinds only the selected rows of the current page through
            // stockin_arrival_cur_select, keyed by arrival_id and shaped like
            // stockin_arrival_query rows, instead of refreshing the whole list.
            RebindSelected("#stockin_arrival_list", "stockin_arrival_cur_select", "arrival_id", "stockin_arrival_query", true);
        }

        /// <summary>
        /// 到货单下tab页的切换
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Switching tabs reruns the row-click handler so the newly shown tab is bound for the
            // checked arrival.
            OnClickStockarrivalList();
        }

        /// <summary>
        /// 点击table，加载tab页
        /// </summary>
        [ClickTR("#stockin_arrival_list")]
        void OnClickStockarrivalList()
        {
            var tr = Q("#stockin_arrival_list>tr:checked");
            if (tr == null)
            {
                return;
            }
            var arrivalId = tr.RecId();

            // BindTab hands OnBindTab the tab name, the tab element and this arrival id.
            BindTab("#bottom_tabs", OnBindTab, arrivalId);
        }
        /// <summary>
        /// 加载tab
        /// </summary>
        /// <param name="name"></param>
        /// <param name="el"></param>
        /// <param name="arrivalId"></param>
        private void OnBindTab(string name, Element el, long arrivalId)
        {
            switch (name)
            {
                case "stockin_arrival_detail":
                    // Detail lines are paged and looked up inside the tab element, while the log
                    // list below is found through the window-level selector.
                    el.Q("#stockin_arrival_detail_list").DbPageBind("stockin_arrival_detail_get", arrivalId);
                    break;
                case "stockin_arrival_log":
                    // The same constant 14 is passed to the picture query in LoadPicture.
                    Q("#stockin_arrival_log_list").DbBind("stock_inout_log_get_by_order", 14, arrivalId);
                    break;
                case "picture_list":
                    LoadPicture(arrivalId);
                    break;
            }
        }
        /// <summary>
        /// 加载图片列表
        /// </summary>
        /// <param name="arrivalId">到货单ID</param>
        private void LoadPicture(long arrivalId)
        {
            Element eleP = Q("#picture_panel");
            // The panel is cleared first so pictures from a previously checked arrival do not
            // remain.
            eleP.Clear();
            RowSet rows = DB.Rows("stock_order_correlate_img_get", arrivalId, 14);
            Element eleUl = new Element("ul").SetAttr("class", "imglist");
            foreach (Row row in rows)
            {
                Element eleP1 = new Element("picture");
                Service.ImageService.SetElement(eleP1, row["img_url"].ToString());
                Element eleS = null;
                Element eleLi = new Element("li").Append(eleP1);
                // An empty remark becomes a single space so every picture still gets a caption
                // span; an arrival with no pictures still gets an empty ul.
                eleS = new Element("span", row["remark"].ToString() == string.Empty ? " " : row["remark"].ToString());
                eleLi = eleLi.Append(eleS);
                eleUl = eleUl.Append(eleLi);
            }
            eleP.Append(eleUl);
        }

        //双击调出新建窗口并返回ID
        [DblClickTR("#stockin_arrival_list")]
        private void OnDoubleClickList()
        {
            var tr = Q("#stockin_arrival_list>tr:checked");
            var stockId = tr.RecId();

            // The id goes to the new-arrival window under arrival_id; on result 1 only this row is
            // reloaded, not the whole page.
            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                { "arrival_id", stockId }
            };

            if (DoModal<StockInArrivalNewWindow, Dictionary<string, object>>(null, data) == 1)
            {
                RefreshStockinarrival(stockId);
            }
        }

        /// <summary>
        /// 刷新双击到货通知单零时表返回到列表的单条数据
        /// </summary>
        /// <param name="arrivalId"></param>
        private void RefreshStockinarrival(long arrivalId)
        {
            Row row = DB.Row("stockin_arrival_get", arrivalId);
            // The row is found by its rec_id attribute and rebound from stockin_arrival_get, keyed
            // by arrival_id and laid out like stockin_arrival_query rows.
            Element eleTr = Q(string.Format("#stockin_arrival_list > tr[rec_id={0}]", arrivalId));
            eleTr.Bind(row, "arrival_id", "stockin_arrival_query");
        }

        /// <summary>
        /// 提交到货单业务审核
        /// </summary>
        [Click("#btn_deliver")]
        [Command("#mnu_arrival_submit")]
        void OnStockinSubmit()
        {
             var ids = Q("#stockin_arrival_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要处理的到货单", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定要递交到货单吗?", "旺店通WMS"))
            {
                return;
            }

            string array = DB.ImportArray(ids);
            var rows = DB.Rows("stockin_arrival_submit", array);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title   = "递交错误列表",
                            Key     = "rec_id",
                            Head    = new TupleList { { "arrival_no", "到货单" }, { "error", "错误原因" } },
                            Rows    = rows,
                        });
            }
            // Submit refreshes only the selected rows of the current page, unlike the other batch
            // actions, which refresh the whole list.
            RefreshSelectedStockinarrival();
        }

        /// <summary>
        /// 返回编辑按钮
        /// </summary>
        [Click("#btn_edit")]
        [Command("#mnu_arrival_edit")]
        void OnClickStockinEdit()
        {
            var ids = Q("#stockin_arrival_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要处理的到货单", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定要返回编辑到货单吗?", "旺店通WMS"))
            {
                return;
            }

            string array = DB.ImportArray(ids);
            // Same selection, confirmation and error-list pattern, with stockin_arrival_edit
            // returning the failed arrivals.
            var rows = DB.Rows("stockin_arrival_edit", array);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title   = "到货单返回编辑错误列表",
                            Key     = "rec_id",
                            Head    = new TupleList { { "arrival_no", "到货单" }, { "error", "错误原因" } },
                            Rows    = rows,
                        });
            }
            Q("#stockin_arrival_list").Xcall("refresh");
        }

        /// <summary>
        /// 取消到货单
        /// </summary>
        [Click("#btn_arrival_cancel")]
        [Command("#mnu_arrival_cancel")]
        void OnClickStockinCancel()
        {

            var ids = Q("#stockin_arrival_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要处理的到货单", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定要取消到货单吗?", "旺店通WMS"))
            {
                return;
            }

            string array = DB.ImportArray(ids);
            // Same pattern again, with stockin_arrival_cancel; failed cancellations appear in the
            // error list.
            var rows = DB.Rows("stockin_arrival_cancel", array);

            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "到货单取消错误列表",
                            Key = "rec_id",
                            Head = new TupleList { { "arrival_no", "到货单" }, { "error", "错误原因" } },
                            Rows = rows,
                        });
            }
            Q("#stockin_arrival_list").Xcall("refresh");
        }

        /// <summary>
        /// 生成入库单
        /// </summary>
        [Command("#mnu_stockin_order")]
        void OnClickStockinOrder()
        {
            // Passes the chosen arrival to the new stock-in window, and refreshes the list when it
            // returns 1.
            var tr = Q("#stockin_arrival_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择要处理的到货单", false, "旺店通WMS");
                return;
            }
            var arrival = new Dictionary<string, object> { { "arrival_id", tr.RecId() } };
            if (DoModal<StockInNewWindow, Dictionary<string, object>>(null, arrival) == 1)
            {
                Q("#stockin_arrival_list").Xcall("refresh");
                return;
            }
        }

        /// <summary>
        /// 打印到货单
        /// </summary>
        [Click("#btn_print")]
        void OnClickPrint()
        {
            // 收集到货单ID
            var ids = Q("#stockin_arrival_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要打印的到货单", false, "旺店通WMS");
                return;
            }
            // 进行打印参数配置
            var para = CommonPrintSettingWindow.Get(this, 11, true);
            if (para == null)
                return;

            switch (para["action"].ToString())
            {
                case "preview":
                    // 打印预览
                    var win = this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null,
                        new PrintPreviewParams
                        {
                            Template = para["template"].ToInteger(),
                            Orders = ids,
                            More = true,
                            GetPrintData = (tpl, arrivals, sort) => GetArrivalData(arrivals, tpl)
                        });

                    // Only a preview result of 1 goes on to real printing; goto case "print" then
                    // loads the template with the chosen printer and prints every selected id.
                    if (win != 1)
                        break;
                    goto case "print";
                case "print":
                    var doc = Service.PrintTemplate.Load(para["template"].ToInteger(), para["printer"].ToString(), false);
                    var datas = GetArrivalData(ids, doc);
                    foreach (var data in datas)
                    {
                        // SimplePrint is called once per arrival, each with its own header and
                        // goods table.
                        Service.PrintTemplate.SimplePrint(doc, "到货单", data.Order, data.Tables, 1);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 获取到货单打印数据
        /// </summary>
        /// <param name="ids">到货单ID列表</param>
        /// <returns></returns>
        private List<Service.PrintData> GetArrivalData(List<long> ids, Service.PrintTemplate doc)
        {
            var array = DB.ImportArray(ids);
            var rows = DB.Rows("stockin_arrival_print_info", array);

            // Goods lines are fetched only when there is no template or the template contains a
            // goods_orders table.
            bool goods = doc == null || doc.ContainTable("goods_orders");

            Dictionary<int, IList<IDictionary<string, object>>> gmap = null;
            if (goods)
            {
                try
                {
                    // This query takes no arguments; its rows are grouped by arrival_id below, so
                    // any arrival it returns lines for gets an entry in gmap.
                    var rowsCmd = DB.Rows("stockin_arrival_detail_print_info");
                    gmap = RowsToGoodsMap(rowsCmd);
                }
                catch (Model.DbException e)
                {
                    // A DbException is shown to the user and the method returns null instead of
                    // partial data.
                    ShowException(e);
                    return null;
                }
            }

            var rv = new List<Service.PrintData>();
            foreach (var row in rows)
            {
                var order = row.ToDictionary();
                IList<IDictionary<string, object>> goodss;
                if (goods)
                {
                    // An arrival with goods gets its lines and a line_num equal to their count;
                    // any other arrival gets an empty goods_orders table and a line_num of 0, so
                    // every PrintData carries that table.
                    if (gmap.ContainsKey(order["arrival_id"].ToInteger()))
                    {
                        goodss = gmap[(int)(order["arrival_id"])];
                        order["line_num"] = goodss.Count;
                        rv.Add(new Service.PrintData
                        {
                            Order = order,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>>
                            {
                                { "goods_orders", goodss }
                            }
                        });
                    }
                    else
                    {
                        order["line_num"] = 0;
                        goodss = new List<IDictionary<string, object>>();
                        rv.Add(new Service.PrintData
                        {
                            Order = order,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>>
                            {
                                { "goods_orders", goodss }
                            }
                        });
                    }
                }
                else
                {
                    order["line_num"] = 0;
                    goodss = new List<IDictionary<string, object>>();
                    rv.Add(new Service.PrintData
                    {
                        Order = order,
                        Tables = new Dictionary<string, IList<IDictionary<string, object>>>
                        {
                            { "goods_orders", goodss }
                        }
                    });
                }

            }
            return rv;
        }

        /// <summary>
        /// 商品 RowSet 转为字典
        /// </summary>
        /// <param name="rows">打印商品数据</param>
        /// <returns></returns>
        private Dictionary<int, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
        {
            var rv = new Dictionary<int, IList<IDictionary<string, object>>>();
            foreach (var row in rows)
            {
                // Lines are grouped by arrival_id, and within each group they keep the query's row
                // order.
                var id = row["arrival_id"].ToInteger();
                IList<IDictionary<string, object>> goods;
                if (!rv.ContainsKey(id))
                {
                    goods = new List<IDictionary<string, object>>();
                    rv.Add(id, goods);
                }
                else
                {
                    goods = rv[id];
                }
                // brand_name is looked up in the goods_brand_list2 cache by brand_id, falling back
                // to an empty string, and written back to the row before it is copied.
                row["brand_name"] = Model.Cache.GetItem("goods_brand_list2.brand_name", row["brand_id"].ToInteger(), string.Empty).ToString();

                var dict = new Dictionary<string, object> {
                    { "spec_no",        row["spec_no"] },
                    { "goods_no",       row["goods_no"] },
                    { "goods_name",     row["goods_name"] },
                    { "spec_code",      row["spec_code"] },
                    { "spec_name",      row["spec_name"] },
                    { "brand_id",       row["brand_id"] },
                    { "brand_name",     row["brand_name"] },
                    { "barcode",        row["barcode"] },
                    { "num",            row["num"] },
                    { "base_unit",      row["base_unit"] },
                    { "box_num",        row["box_num"] },
                    { "unit_ratio",     row["unit_ratio"] },
                    { "remark",         row["remark"] },
                    { "prop1",          row["prop1"] },
                    { "prop2",          row["prop2"] },
                    { "prop3",          row["prop3"] }
                };

                // seq numbers lines from 1 within each arrival; for example, the third line of an
                // arrival gets seq 3.
                dict["seq"] = goods.Count + 1;
                goods.Add(dict);
            }
            return rv;
        }
    }
}
