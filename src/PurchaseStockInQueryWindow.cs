/*
 * Runs the purchase stock-in order query window. OnLoad shows the virtual-owner section when that
 * setting is 1, builds the custom column captions, attaches the detail, log and note lists, and
 * runs the first search. Clicking a row loads its flag and note count and fills the open bottom
 * tab through OnBindTab. Batch actions (check, submit, return to edit, cancel, sync state) send
 * the selected ids, show any returned rows in an ErrorListWindow held in errorWin, and then
 * refresh either the whole list or only the selected rows. Flag change, sync change and print mark
 * first pass the ids to "sys_import_tmp" and then make a second call without ids, so the two calls
 * must stay in that order.
 */
using RaldeRix.Model;
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using RaldeRix.Service;
using ZedGraph;

namespace RaldeRix.Control
{
	/// <summary>
	/// 采购入库单查询界面
	/// </summary>
    [Window(View = "stock_in/purchase_stockin_query.html", Title = "采购入库单管理",
        Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 700, Height = 350)]
	class PurchaseStockInQueryWindow : BaseWindow<Dictionary<string, object>>
	{
        /// <summary>
        /// Holds the most recent error list opened by a batch action. Each new list replaces the
        /// reference, and OnUnload ends the last one.
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// Maps column keys to configured captions. It is filled once in OnLoad and used again by
        /// OnBindTab for the detail tab, so tab binding depends on OnLoad having run first.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;
        protected override void OnLoad()
        {
            var virtualOwner = DB.Row("sys_setting_get", "virtual_owner_manage");
            // The section is shown only when the setting row exists and its value parses to
            // exactly 1. A value that is not numeric makes long.Parse throw here.
            if (virtualOwner!=null&&long.Parse(virtualOwner["value"].ToString())==1)
            {
                this.Q("#virtual_owner").SetStyleAttr("display", "block");
            }

            specCustHeaders = new Dictionary<string, string>();
            // Adds nine entries in total. For example, i=2 adds prop2 and stockin_detail_prop2,
            // while i=5 adds only prop5, because stockin_detail_prop stops at 3.
            for (int i = 1; i <= 6; i++)
            {
                specCustHeaders.Add("prop" + i, Cache.GetCfg("goods_spec_prop" + i));
                if (i <= 3)
                {
                    specCustHeaders.Add("stockin_detail_prop" + i, Cache.GetCfg("stockin_detail_prop" + i));
                }
            }
            this.Q("#purchasein_order_detail_list").Xcall("attach2", 
                "stockin_order_detail_get_by_stockinid", specCustHeaders);

            this.Q("#purchasein_order_log_list").Xcall("attach", "stock_inout_log_get_by_stock");
            this.Q("#note_list").Xcall("attach", "common_order_note_get");
            // Fills the order list as soon as the window opens, using the default filter values.
            this.OnClickSearch();
        }

        protected override void OnUnload()
        {
            try
            {
                // Ends any error list still open. A DbException here is swallowed, so unload goes
                // on and the reference is still cleared below.
                if (this.errorWin != null)
                {
                    this.errorWin.EndDialog(1);
                }
            }
            catch (DbException)
            {
            }
            this.errorWin = null;
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects the filter values from the elements marked [qp] inside .flat_bar.
            var cqp = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#purchasein_order_list").DbPageBind("purchasein_order_query", cqp);
            // After a new search no row is checked yet, so the note count from the previous
            // selection is cleared.
            this.Q("#note_count").SetValue(string.Empty);
            this.Q("#note_list").Xcall("attach", "common_order_note_get");
        }

        [Click("#btn_check"), Command("#mnu_purchasein_check")]
        private void OnClickCheck()
        {
            var purchaseins = this.Q("#purchasein_order_list").SelectedRowsId();
            if (purchaseins.Count == 0)
            {
                this.Alert("请选择需要审核的采购入库单");
                return;
            }

            if (!this.Confirm("确定审核采购入库单吗?"))
            {
                return;
            }

            string importedCol = DB.ImportArray(purchaseins);
            // Every row returned here is treated as a failed order and shown with its stockin_no
            // and error, keyed by rec_id. An empty result means all selected orders passed.
            var result = DB.Rows("stockin_order_check", importedCol, 0);
            if (result.Count > 0)
            {
                var errorParams = new ErrorListParams
                {
                    Title = "采购入库单审核错误列表",
                    Key = "rec_id",
                    Head = new TupleList 
                    {     
                        {"stockin_no", "采购入库单"},
                        {"error", "错误原因"}
                    },
                    Rows = result
                };

                this.errorWin = ErrorListWindow.Show(this, errorParams);
            }

            // The whole list is refreshed whether or not errors were returned, so orders that
            // passed show their new state.
            this.Q("#purchasein_order_list").Xcall("refresh");
        }

        //刷新当前选中的采购入库单
        private void RefreshSelectedpurchaseinOrder()
        {
            // Rebinds only the checked rows, matched by stockin_id, instead of reloading the page.
            // Submit, flag and sync use this; check, edit and cancel refresh the whole list.
            this.RebindSelected("#purchasein_order_list", "purchasein_order_cur_select",
                            "stockin_id", "purchasein_order_query", true);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Switching tabs refills the newly opened tab for the row that is currently checked.
            this.OnClickStockOrderList();
        }

        [ClickTR("#purchasein_order_list")]
        private void OnClickStockOrderList()
        {
            var select = this.Q("#purchasein_order_list>tr:checked");
            // With no checked row, only the note count is cleared; the flag value and the tab
            // contents are left as they were.
            if (select == null)
            {
                this.Q("#note_count").SetValue(string.Empty);
                return;
            }

            long purchaseinId = select.RecId();
            // Fields missing from the row's data default to 0.
            int flag = select.GetData("flag_id", 0);
            int noteCount = select.GetData("note_count", 0);
            int srcOrderId = select.GetData("src_order_id", 0);

            this.Q("#purchasein_flag").SetValue(flag);
            this.Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
            // The row id and source order id are passed on to OnBindTab for whichever tab is
            // active. srcOrderId widens from int to long on the way.
            this.BindTab("#bottom_tabs", OnBindTab, purchaseinId, srcOrderId);
        }

        private void OnBindTab(string name, Element el, long purchaseinId, long SrcOrderId)
        {
            // The tab name chooses what is loaded. A name that matches no case loads nothing.
            switch (name)
            {
                case "purchasein_order_detail":
                    el.Q("#purchasein_order_detail_list").DbPageBind2("stockin_order_detail_get_by_stockinid", 
                        specCustHeaders, purchaseinId);
                    break;
                case "purchasein_order_log":
                    // The log is looked up by both the source order id and the stock-in id.
                    this.Q("#purchasein_order_log_list").DbBind(
                        "stock_inout_log_get_by_stock",
                         SrcOrderId, 2, purchaseinId, 1);
                    break;
                case "note_list":
                    this.Q("#note_list").DbBind("common_order_note_get", (int)ENoteOrderType.采购入库, 0, purchaseinId);
                    break;
                case "picture_list":
                    this.LoadPicture(purchaseinId);
                    break;
                  case "purchasein_detail_sn":
                    this.Q("#purchasein_detail_sn_list").DbPageBind("stockin_detail_sn_get_by_stockinid", purchaseinId);
                    break;
            }
        }



        private void LoadPicture(long purchaseinId)
        {
            var parent = this.Q("#picture_panel");
            // Cleared first so the pictures of the previously selected order do not stay alongside
            // the new ones.
            parent.Clear();

            var rs = DB.Rows("stock_order_correlate_img_get", purchaseinId, (int)EImgType.采购入库单);

            Element ul = new Element("ul").SetAttr("class", "imglist");
            foreach (var r in rs)
            {
                Element img = new Element("picture");
                ImageService.SetElement(img, r["img_url"].ToString());

                Element remark = null;
                Element li = new Element("li").Append(img);
                // An empty remark becomes a single space, so every picture still gets a span with
                // some text under it.
                remark = new Element("span", r["remark"].ToString() == string.Empty ? " " : r["remark"].ToString());
                li = li.Append(remark);
                ul = ul.Append(li);
            }

            parent.Append(ul);
        }

        [DblClickTR("#purchasein_order_list")]
        private void OnDoubleClickList()
        {
            var select = this.Q("#purchasein_order_list>tr:checked");
            // Opens the editor for the checked row by passing its id as "stockinId".
            long purchaseinId = select.RecId();
            var param = new Dictionary<string, object>() { { "stockinId", purchaseinId } };
            if (this.DoModal<StockInNewWindow, Dictionary<string, object>>(null, param) == Window.IDOK)
            {
                // Only an IDOK result re-reads the order, and only that one row is rebound.
                this.RefreshpurchaseinOrder(purchaseinId);
            }
        }
    
        //刷新采购入库单信息
        private void RefreshpurchaseinOrder(long purchaseinId)
        {
            var row = DB.Row("stockin_order_get_by_stockin_id", purchaseinId);
            // Finds the list row whose rec_id attribute equals the order id.
            Htmlayout.Element tr = this.Q(string.Format("#purchasein_order_list > tr[rec_id={0}]", purchaseinId));
            tr.Bind(row, "stockin_id", "purchasein_order_query");
        }

        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // The flag selector and the flag menu are both refreshed after FlagWindow closes,
            // whatever result it returns.
            this.DoModal<FlagWindow, int>(null, 11);
            this.Q("#purchasein_flag").Xcall("refresh");
            this.Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        //添加便签
        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            var select = this.Q("#purchasein_order_list > tr:checked");
            if (select == null)
            {
                this.Alert("请选择采购入库单");
                return;
            }

            long purchaseinId = select.RecId();
            var param = new Dictionary<string, object>() {
                {"type", (int)ENoteOrderType.采购入库},
                {"orderId", purchaseinId}
            };

            if (this.DoModal<NoteEditWindow, Dictionary<string, object>>(null, param) == Window.IDOK)
            {
                // On IDOK the code reads param["noteCount"], so NoteEditWindow must have added
                // that key. The row data and the label are then updated without querying the list
                // again.
                this.Q(string.Format("#purchasein_order_list > tr[rec_id={0}]", purchaseinId)).SetData("note_count", param["noteCount"]);
                this.Q("#note_count").SetValue(param["noteCount"]);
                this.Q("#note_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        private void OnModifyNote()
        {
            var select = this.Q("#note_list > tr:checked");
            if (select == null)
            {
                this.Alert("请选择便签");
                return;
            }

            // Passing recId and message, instead of the type and orderId used when adding, opens
            // the editor on the existing note.
            var param = new Dictionary<string, object>() {
                {"recId",  select.RecId()},
                {"message", select.Field("message").GetText() }
            };

            if (this.DoModal<NoteEditWindow, Dictionary<string, object>>(null, param) == Window.IDOK)
            {
                this.Q("#note_list").Xcall("refresh");
            }
        }


        [Click("#btn_deliver"), Command("#mnu_purchasein_submit")]
        private void OnpurchaseinSubmit()
        {
            var purchaseins = this.Q("#purchasein_order_list").SelectedRowsId();
            if (purchaseins.Count == 0)
            {
                this.Alert("请选择要处理的采购入库单");
                return;
            }

            string importedCol = DB.ImportArray(purchaseins);
            // Returned rows are shown as submit errors, and the selected rows are rebound below
            // either way.
            var result = DB.Rows("stockin_order_submit", importedCol);
            if (result.Count > 0)
            {
                var param = new ErrorListParams()
                {
                    Title = "递交错误列表",
                    Key = "rec_id",
                    Head = new TupleList
                    {
                        {"stockin_no", "采购入库单"},
                        {"error", "错误原因"}
                    },
                    Rows = result
                };

                this.errorWin = ErrorListWindow.Show(this, param);
            }

            this.RefreshSelectedpurchaseinOrder();
        }

        [Click("#btn_edit"), Command("#mnu_purchasein_edit")]
        private void OnClickpurchaseinEdit()
        {
            var purchaseins = this.Q("#purchasein_order_list").SelectedRowsId();
            if (purchaseins.Count == 0)
            {
                this.Alert("请选择要处理的采购入库单");
                return;
            }

            if (!this.Confirm("确定要返回编辑采购入库单吗?"))
            {
                return;
            }

            string importedCol = DB.ImportArray(purchaseins);
            var result = DB.Rows("stockin_order_edit", importedCol);
            if (result.Count > 0)
            {
                var errorParams = new ErrorListParams
                {
                    Title = "采购入库单返回编辑错误列表",
                    Key = "rec_id",
                    Head = new TupleList
                    {
                        {"stockin_no", "采购入库单"},
                        {"error", "错误原因"}
                    },

                    Rows = result
                };

                this.errorWin = ErrorListWindow.Show(this, errorParams);
            }

            this.Q("#purchasein_order_list").Xcall("refresh");
        }

        [SelectChanged("#purchasein_flag"), Command("#mnu_chg_flag li")]
        private void OnChgFlag(Element e)
        {
            // For the drop-down only, an option marked "unuse" resets the selection to 0 and
            // changes nothing. Menu items skip this check.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            var purchaseins = this.Q("#purchasein_order_list").SelectedRowsId();
            var ct = purchaseins.Count;
            if (ct == 0)
            {
                this.Alert("请选择要修改的采购入库单");
                return;
            }

            if (!this.Confirm("确定要修改标记吗?"))
            {
                return;
            }

            // A menu item supplies its integer "value" attribute; the drop-down supplies its
            // current value.
            object val = e.TagName == "li" ? e.AttrInt("value") : e.GetValue();
            // The ids are passed to "sys_import_tmp" first, because the flag call that follows
            // takes only the new value.
            DB.Exec("sys_import_tmp", JSON.Stringify(purchaseins));
            DB.Exec("stockin_order_chg_flag", val);
            this.RefreshSelectedpurchaseinOrder();
        }

        [Command("#mnu_chg_sync > li")]
        private void OnChgSync(Element e)
        {
            var purchaseins = this.Q("#purchasein_order_list").SelectedRowsId();
            var ct = purchaseins.Count;
            if (ct == 0)
            {
                this.Alert("请选择要修改的采购入库单");
                return;
            }

            if (!this.Confirm("确定要修改回传状态吗？"))
            {
                return;
            }

            object val = e.TagName == "li" ? e.AttrInt("value") : e.GetValue();
            DB.Exec("sys_import_tmp", JSON.Stringify(purchaseins));
            // This uses the same two steps as the flag change: the ids go to "sys_import_tmp"
            // first, and the rows returned by the sync call are listed as errors.
            var resultRows = DB.Rows("stockin_order_chg_sync", val);
            if (resultRows.Count > 0)
            {
                var errorParams = new ErrorListParams
                {
                    Title = "采购入库单修改回传状态错误列表",
                    Key = "rec_id",
                    Head = new TupleList
                    {   
                        {"stockin_no", "采购入库单"},
                        {"error", "错误原因"}
                    },

                    Rows = resultRows
                };

                this.errorWin = ErrorListWindow.Show(this, errorParams);
            }
            this.RefreshSelectedpurchaseinOrder();
        }

        //指定采购入库源单
        [Command("#mnu_purchasein_collect")]
        private void OnClickpurchaseinSrcCollect()
        {
            var purchase = this.Q("#purchasein_order_list > tr:checked");
            if (purchase == null)
            {
                this.Alert("请选择采购入库单");
                return;
            }

            // Each checked row, excluding the header, becomes an [id, 0, 0] entry. The whole list
            // is sent as one JSON array of arrays to StockinOrderCollectWindow.
            var detailParams = new List<object>();
            this.ForEach(element =>
            {
                detailParams.Add(new object[] { element.RecId(), 0, 0 });
            }, "#purchasein_order_list>tr:checked:not(.header)");

            if (this.DoModal<StockinOrderCollectWindow, string>(null, JSON.Stringify(detailParams)) == 1)
            {
                return;
            }
        }

        [Command("#mnu_purchasein_cancel")]
        private void OnClickpurchaseinCancel()
        {
            var purchaseins = this.Q("#purchasein_order_list").SelectedRowsId();
            if (purchaseins.Count == 0)
            {
                this.Alert("请选择要处理的采购入库单");
                return;
            }

            if (!this.Confirm("确定要取消采购入库单吗?"))
            {
                return;
            }

            string importedCol = DB.ImportArray(purchaseins);
            var result = DB.Rows("stockin_order_cancel", importedCol);
            if (result.Count > 0)
            {
                var errorParams = new ErrorListParams
                {
                    Title = "采购入库单取消错误列表",
                    Key = "rec_id",
                    Head = new TupleList 
                    {    
                        {"stockin_no", "采购入库单"},
                        {"error", "错误原因"}
                    },
                    Rows = result

                };

                this.errorWin = ErrorListWindow.Show(this, errorParams);
            }

            this.Q("#purchasein_order_list").Xcall("refresh");
        }

        //打印
        [Click("#btn_print")]
        private void OnClickPrintPurchase()
        {
            var purchaseins = this.Q("#purchasein_order_list").SelectedRowsId();
            if (purchaseins.Count == 0)
            {
                this.Alert("请选择要打印的采购入库单");
                return;
            }

            // The chosen sort order is passed as "Other" for preview and as the sort argument for
            // printing.
            object other = this.Q("#print_purchasein_sort_type").GetValue();
            var param = CommonPrintSettingWindow.Get(this, (int)EPrintTemplate.采购订单);
            // A null result means the print settings dialog was closed without a choice, so
            // nothing is printed.
            if (param == null)
            {
                return;
            }

            switch (param["action"].ToString())
            {
                case "preview":

                    // The preview gets its data through this delegate, which calls the same
                    // StockInQueryWindow.GetStockinData that direct printing uses.
                    Func<PrintTemplate, List<long>, object, List<PrintData>> getData = (doc, orders, sort)
                        => StockInQueryWindow.GetStockinData(orders, doc, sort, this);
                    var p = new PrintPreviewParams
                    {
                        Template = param["template"].ToInteger(),
                        Orders = purchaseins,
                        More = true,
                        Other = other,
                        GetPrintData = getData
                    };

                    if (this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, p) != Window.IDOK)
                        break;
                    // Confirming the preview with IDOK falls through to the print case, so preview
                    // followed by confirm prints exactly like a direct print.
                    goto case "print";
                case "print":
                    var doc = PrintTemplate.Load(param["template"].ToInteger(), param["printer"].ToString());
                    var docs = StockInQueryWindow.GetStockinData(purchaseins, doc, other, this);
                    // A null result stops here, so the print mark below is not recorded either.
                    if (docs == null)
                    {
                        break;
                    }
                    foreach (var datas in docs)
                    {
                        // Each PrintData item is printed as its own document, using its order
                        // fields and tables.
                        PrintTemplate.SimplePrint(doc, "采购入库单", datas.Order, datas.Tables);
                    }

                    // Marks the orders as printed only after every document was sent: the ids go
                    // to "sys_import_tmp" first, then "stockin_order_print" runs with no
                    // arguments.
                    DB.Exec("sys_import_tmp", JSON.Stringify(purchaseins));
                    DB.Exec("stockin_order_print");
                    break;
            }
        }
	}
}
