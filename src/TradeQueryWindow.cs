/*
 * Lists sales trades from a paged query and shows the chosen trade in a middle bar and a set of
 * bottom tabs. It also runs single-trade and batch commands from buttons and a popup menu. OnLoad
 * attaches query names to the tab grids and runs the first search. A row click or a tab switch
 * goes through OnClickTradeList, which binds the middle bar and hands the trade id to OnBindTab
 * through BindTab. Batch commands pass the selected ids to the database through PrepareTrades or
 * BatchProcess, then rebind the changed rows with RefreshSelectedTrades. Any failure rows they
 * return are shown in the window held in errorWin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    /// <summary>
    /// The window loads its layout from the named HTML view and is created as a visible child that
    /// clips its children.
    /// </summary>
    [WindowAttribute(View = "sales/trade_query.html", Title = "订单管理",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class TradeQueryWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Holds the error list window opened by the most recent failed batch or freeze. Each new
        /// failure replaces the reference, and OnUnload closes whichever window is held when this
        /// one unloads.
        /// </summary>
        private ErrorListWindow errorWin;
        private static Dictionary<String, int> qh;
       
        protected override void OnLoad()
        {
            // These query names match the ones OnBindTab passes to DbBind for the same grids. Keep
            // the two lists in step when adding or renaming a tab.
            Q("#goods_list").Xcall("attach", "sales_trade_order_query");
            Q("#note_list").Xcall("attach", "common_order_note_get");
            Q("#log_list").Xcall("attach", "sales_trade_log_get");
            Q("#stock_list").Xcall("attach", "stock_spec_by_trade");
            Q("#apitrade_list").Xcall("attach", "api_trades_by_sales_trade");
            Q("#discount_list").Xcall("attach", "api_trade_discount_by_sales_trade");
            Q("#refund_list").Xcall("attach", "sales_refund_by_trade");
            Q("#remark_history").Xcall("attach", "api_trade_remark_history_query");

            Q("#logistics_list").Xcall("attach", "sales_record_multi_logistics_query");
            Q("#task_list").Xcall("attach", "sales_trade_task_get");
            // The logistics selector starts at 0 before any trade is chosen. OnClickTradeList
            // later sets it from the row's logistics_id data.
            Q("#trade_logistics").SetValue(0, true);

            // Runs the initial search with whatever defaults the filter bar holds, so the list is
            // filled as soon as the window opens.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // errorWin is still null when no batch or freeze has reported failures, so there is
            // nothing to close.
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        /// <summary>
        /// Also called with a null row by OnSwitchBottomTabs. In that case the checked row of the
        /// list is used instead, and nothing happens when no row is checked.
        /// </summary>
        [ClickTR("#trade_list>tr:not(.header)")]
        void OnClickTradeList(Element tr)
        {
            if (tr == null)
            {
                tr = Q("#trade_list > tr:checked");
            }
            if (tr == null)
            {
                return;
            }

            long recId = tr.RecId();

            // Collects the row's field values, skipping fields marked not_update or not_insert.
            var map = tr.Inputs("[field]:not([not_update]):not([not_insert])");
            // Only the local map is changed. The middle bar shows area and address together, for
            // example area "X Y" plus address "Z 1" shows "X Y Z 1". The trade_detail tab builds
            // its own map from the row, so it still shows the plain address.
            map["receiver_address"] = map["receiver_area"] + " " + map["receiver_address"];
            Q("#mid_bar").Bind(map);
            Q("#buyer_message").SetValue(map["buyer_message"], true);
            Q("#cs_remark").SetValue(map["cs_remark"], true);
            Q("#print_remark").SetValue(map["print_remark"], true);
            // The trade id is stored on #remark because OnModifyPrintRemark reads it back from
            // there rather than from the checked row.
            Q("#remark").SetData("trade_id", recId);
            Q("#trade_logistics").SetValue(tr.GetData("logistics_id", 0), true);
            Q("#trade_salesman").SetValue(tr.GetData("salesman_id", 0), true);


            int noteCount = tr.GetData("note_count", 0);
            // A count of 0 shows an empty label instead of "0". OnAddNote keeps the row's
            // note_count data current, so clicking the row again shows the new count.
            Q("#note_count").SetValue((noteCount > 0) ? noteCount.ToString() : String.Empty, true);

            int flagId = tr.GetData("flag_id", 0);
            Q("#trade_flag").SetValue(flagId, true);



            // BindTab calls OnBindTab with a tab's name, its element and recId, so each tab loads
            // data only for this trade.
            BindTab("#bottom_tabs", OnBindTab, recId);
        }


        /// <summary>
        /// Runs the row logic again with null, so the checked row's id is bound into the tab that
        /// has just been expanded.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            OnClickTradeList(null);
        }

        /// <summary>
        /// Dispatches on the tab name, and names not listed do nothing. Most tabs bind their grid
        /// with a query name followed by 0 and the trade id. The exceptions are noted at their
        /// cases.
        /// </summary>
        private void OnBindTab(String name, Element el, long tradeId)
        {
            switch (name)
            {
                case "goods_list":
                    el.Q("#goods_list").DbBind("sales_trade_order_query", 0, tradeId);
                    break;

                case "trade_detail":
                    // The row is looked up again by rec_id because only the id is passed in. If
                    // the list has been rebound and the row is gone, the tab is left as it was.
                    Element tr = Q("#trade_list > tr[rec_id={0}]".Fmt(tradeId));
                    if (tr == null) return;
                    var map = tr.Inputs("[field]:not([not_update]):not([not_insert])");
                    el.Bind(map);
                    break;

                case "apitrade_list":
                    el.Q("#apitrade_list").DbBind("api_trades_by_sales_trade", 0, tradeId);
                    break;

                case "discount_list":
                    el.Q("#discount_list").DbBind("api_trade_discount_by_sales_trade", 0, tradeId);
                    break;

                case "stock_list":
                    Element tr2 = Q("#trade_list > tr[rec_id={0}]".Fmt(tradeId));
                    if (tr2 == null) return;
                    // The stock query needs the trade's warehouse before the trade id, so it is
                    // read from the list row's data. It defaults to 0 when the row has no
                    // warehouse_id data.
                    int warehouseId = tr2.GetData("warehouse_id", 0);
                    el.Q("#stock_list").DbBind("stock_spec_by_trade", 0, warehouseId, tradeId);
                    break;

                case "refund_list":
                    el.Q("#refund_list").DbBind("sales_refund_by_trade", 0, tradeId);
                    break;

                case "remark_history":
                    el.Q("#remark_history").DbBind("api_trade_remark_history_query", 0, tradeId);
                    break;


                case "note_list":
                    // Unlike the other tabs, this query takes 1 and 0 before the trade id.
                    el.Q("#note_list").DbBind("common_order_note_get", 1, 0, tradeId);
                    break;

                case "task_list":
                    el.Q("#task_list").DbBind("sales_trade_task_get", 0, tradeId);
                    break;

                case "logistics_list":
                    // This query takes the trade id as its only argument, with no leading 0.
                    el.Q("#logistics_list").DbBind("sales_record_multi_logistics_query", tradeId);
                    break;

                case "trade_log":
                    el.Q("#log_list").DbBind("sales_trade_log_get", 0, tradeId);
                    break;
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Builds the filter string from every [qp] input inside .flat_bar.
            String kvs = this.ToQueryParam(".flat_bar", "[qp]");
            // The status filter is a multi-select. Selected statuses {5, 10} become "5,10", and no
            // selection (null) sends "0".
            int[] tradeStatus = (int[])Q("[qp=trade_status]").GetValue();
            String tradeIds = tradeStatus == null ? "0" : String.Join(",", tradeStatus);
            
            // Paged bind: the status list and the filter string are passed as separate arguments
            // to the list query.
            Q("#trade_list").DbPageBind("sales_trade_query", tradeIds, kvs);
        }


        [MouseClick("#btn_cancel_all_delay")]
        private void OnCancelAllDelayCheck()
        {
            if (!Confirm("确定将所有延时审核订单转审核?", "旺店通WMS"))
            {
                return;
            }

            // No ids are passed, so this acts on every delayed trade rather than on the selection.
            // The list is refreshed afterwards to show the changed statuses.
            DB.Exec("sales_trade_cancel_all_delay_check");
            Q("#trade_list").Xcall("refresh");
        }


        [Click("#btn_cancel_wait_unpay")]
        private void OnCancelUnpay()
        {
            // Uses the ids of all selected rows. An empty selection alerts and stops before any
            // confirmation.
            List<Int64> list = Q("#trade_list").SelectedRowsId();
            if (list.Count == 0)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定将所选等未付订单转审核?", "旺店通WMS"))
            {
                return;
            }
            // Packs the id list into the single content argument the statement receives.
            String content = DB.ImportArray(list);

            DB.Exec("sales_trade_cancel_wait_unpay", content);
            Q("#trade_list").Xcall("refresh");
        }


        [Click("#btn_goods_sum")]
        private void OnTradeGoodsSum()
        {
            // The list is refreshed only when the dialog ends with IDOK.
            if (DoModal("GoodsGatherWindow") == IDOK)
            {
                Q("#trade_list").Xcall("refresh");
            }
        }


        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // The dialog's result is not checked, so the flag selector and the flag submenu are
            // reloaded however the dialog was closed.
            DoModal<FlagWindow, int>(null, IDOK);

            Q("#trade_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }


        /// <summary>
        /// Runs each time the popup opens. It first disables every status-sensitive item (sixteen
        /// of them) and then re-enables the set that fits the checked visible row. With no such row
        /// they all stay disabled. Items not named here, such as copy, tracking and printing, are
        /// never touched.
        /// </summary>
        [UpdatePopupUI("#trade_menu")]
        private void OnInitPopupMenu(Element e)
        {
            S("#mnu_freeze,#mnu_unfreeze,#mnu_chg_flag,#mnu_intercept_stockout,#mnu_sales_revert,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel,#mnu_sales_refund,#mnu_sales_clear_refund,#mnu_restore,#mnu_sales_clear_bad")
                .SetState(ElementState.STATE_DISABLED);
            
            Element r = Q("#trade_list > tr:checked:not([hidden])");
            if (r == null)
            {
                return;
            }
            int tradeStatus = r.GetData("trade_status", 0);
            int freezeReason = r.GetData("freeze_reason", 0);
            switch (tradeStatus)
            {
                // Restore is enabled only for finished trades.
                case (int)TradeStatusEnum.FINISHED:
                    S("#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_restore")
                        .SetState(0, ElementState.STATE_DISABLED);
                    break;
                case (int)TradeStatusEnum.FROZEN:
                    // A nonzero freeze_reason means the trade is already frozen, so unfreeze is
                    // enabled. A reason of 0 enables freeze instead. The same split is used for
                    // the next two statuses.
                    if (freezeReason != 0)
                    {
                        S("#mnu_unfreeze,#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel,#mnu_sales_refund,#mnu_sales_clear_bad")
                            .SetState(0, ElementState.STATE_DISABLED);
                    }
                    else
                    {
                        S("#mnu_freeze,#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel,#mnu_sales_refund,#mnu_sales_clear_bad")
                            .SetState(0, ElementState.STATE_DISABLED);
                    }
                    break;
                case (int)TradeStatusEnum.WAIT_CHECK_ON_DISTRIBUTION:
                    if (freezeReason != 0)
                    {
                        S("#mnu_unfreeze,#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel,#mnu_sales_refund,#mnu_sales_clear_bad")
                            .SetState(0, ElementState.STATE_DISABLED);
                    }
                    else
                    {
                        S("#mnu_freeze,#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel,#mnu_sales_refund,#mnu_sales_clear_bad")
                             .SetState(0, ElementState.STATE_DISABLED);
                    }
                    break;

                // Same as above, plus clearing the refund mark.
                case (int)TradeStatusEnum.PARTIAL_DISTRIBUTED:
                    if (freezeReason != 0)
                    {
                        S("#mnu_unfreeze,#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel,#mnu_sales_refund,#mnu_sales_clear_refund,#mnu_sales_clear_bad")
                            .SetState(0, ElementState.STATE_DISABLED);
                    }
                    else
                    {
                        S("#mnu_freeze,#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel,#mnu_sales_refund,#mnu_sales_clear_refund,#mnu_sales_clear_bad")
                            .SetState(0, ElementState.STATE_DISABLED);
                    }
                    break;

                // The revert item is offered here, while cancel and refund stay disabled.
                case (int)TradeStatusEnum.PARTIAL_RESERVED:
                    if (freezeReason != 0)
                    {
                        S("#mnu_unfreeze,#mnu_chg_flag,#mnu_sales_revert,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_clear_bad")
                            .SetState(0, ElementState.STATE_DISABLED);
                    }
                    else
                    {
                        S("#mnu_freeze,#mnu_chg_flag,#mnu_sales_revert,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_clear_bad")
                            .SetState(0, ElementState.STATE_DISABLED);
                    }
                    break;
                // Both statuses share one set. Stock-out interception and revert are offered, and
                // freeze and unfreeze both stay disabled.
                case (int)TradeStatusEnum.GOODS_ALLOCATED:
                case (int)TradeStatusEnum.FULL_RESERVED:
                    S("#mnu_chg_flag,#mnu_intercept_stockout,#mnu_sales_revert,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_clear_bad")
                        .SetState(0, ElementState.STATE_DISABLED);
                    break;
                // Every other status gets only flag changes, service cases, sell-back and the
                // customer contact items.
                default:
                    S("#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms")
                        .SetState(0, ElementState.STATE_DISABLED);
                    break;
            }
        }

        /// <summary>
        /// Two triggers share this handler: a change of the #trade_flag select, and a click on an
        /// item of the flag submenu. The TagName check tells them apart.
        /// </summary>
        [SelectChanged("#trade_flag")]
        [Command("#mnu_chg_flag > li")]
        private void OnChgTradeFlag(Element e)
        {
            // This check applies only to the select, since a clicked li never enters the branch.
            // The select is reset to 0 without touching any trade.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))//选中禁用选项时还原为原来的值
            {
                e.SetValue(0, true);
                return;
            }

            // The flag statement below is passed only the flag value. The selected ids reach the
            // database through the import call in PrepareTrades, so that call must come first.
            if (!PrepareTrades("确定修改订单标记吗？"))
            {
                return;
            }

            // A menu item carries its flag in its value attribute, read as an int that defaults to
            // 0. The select supplies its own current value.
            Object value = (e.TagName == "li") ? e.AttrInt("value", 0) : e.GetValue();

            DB.Exec("sales_trade_chg_flag", value);

            RefreshSelectedTrades();
        }

        [Command("#mnu_freeze,#mnu_unfreeze")]
        private void OnCommandChgTradeFreeze(Element e)
        {
            // One handler serves both items, and the clicked item's id decides whether to freeze
            // or unfreeze.
            bool freeze = (e.Attr("id") == "mnu_freeze");
            if (!PrepareTrades(freeze ? "确定冻结订单吗？" : "确定解冻订单吗？"))
            {
                return;
            }

            int reasonId = 0;
            if (freeze)
            {
                Dictionary<String, Object> dd = new Dictionary<String, Object> { { "title", "冻结原因" }, { "type", 2 } };//2:订单
                // The reason dialog reports its choice back through the same dictionary under
                // "id". Cancelling the dialog stops the command, although PrepareTrades has
                // already stored the selected ids.
                if (DoModal<ReasonSelectWindow,Dictionary<String, Object>>(null, dd) != IDOK)
                {
                    return;
                }

                reasonId = (int)dd["id"];
                // An id of 0 means the dialog closed with OK but no reason was chosen.
                if (reasonId == 0)
                {
                    Alert("请选择或者添加冻结原因", false, "旺店通WMS");
                    return;
                }
            }
            // Unfreezing always sends reason 0. Each returned row is a trade that failed, shown by
            // trade_no with its error.
            RowSet rs = DB.Rows("sales_trade_freeze", new Object[] { freeze ? reasonId : 0 });

            // The list is rebound before the error window opens, so successful trades already show
            // their new state.
            RefreshSelectedTrades();

            if (rs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "冻结/解冻失败原因",
                    Key = "rec_id",
                    Head = new TupleList { { "trade_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = rs
                });
            }
        }

        /// <summary>
        /// 订单物流查询链接
        /// </summary>
        [Command("#mnu_logistics_track")]
        private void OnCommandLogisticsTrack()
        {
            // Unlike most handlers here, this selector does not exclude hidden rows.
            Element r = Q("#trade_list >tr:checked");

            String url = String.Empty;
            if (r == null)
            {
                Alert("请选择要追踪的订单", false, "旺店通WMS");
                return;
            }
            int tradeStatus = r.GetData("trade_status", 0);
            // Trades with a status below WAIT_SCAN count as not shipped and cannot be tracked.
            if (tradeStatus < (int)TradeStatusEnum.WAIT_SCAN)
            {
                Alert("订单未发货，不允许查看物流", false, "旺店通WMS");
                return;
            }
            int logisticsId = r.GetData("logistics_id", 0);
            if (logisticsId == 0)
            {
                Alert("订单无物流公司", false, "旺店通WMS");
                return;
            }
            Object logisticsNo = r.Field("logistics_no").GetValue();
            if (logisticsNo == null)
            {
                Alert("订单无物流单号", false, "旺店通WMS");
                return;
            }

            // The carrier type is read from the cached logistics settings by logistics id, with
            // null as the default before conversion.
            int logisticType = Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId,null).ToInteger();
            // Each supported carrier type maps to a lookup page with the tracking number appended.
            // Any other type alerts and opens nothing.
            switch (logisticType)
            {
                case (int)LogisticsTypeEnum.POST_YUNDA:
                    url = @"http://www.kiees.cn/ht.php?wen=" + logisticsNo;
                    break;

                case (int)LogisticsTypeEnum.POST_HUITONG:
                    url = @"http://www.kiees.cn/yd.php?wen=" + logisticsNo;
                    break;
                case (int)LogisticsTypeEnum.POST_YUANTONG:
                    url = @"http://www.kiees.cn/ems.php?wen=" + logisticsNo;
                    break;
                case (int)LogisticsTypeEnum.POST_SF:
                    url = @"http://www.kiees.cn/sf.php?wen=" + logisticsNo;
                    break;
                case (int)LogisticsTypeEnum.POST_ZHONGTONG:
                    url = @"http://www.kiees.cn/zto.php?wen=" + logisticsNo;
                    break;
                case (int)LogisticsTypeEnum.POST_SHENTONG:
                    url = @"http://www.kiees.cn/yto.php?wen=" + logisticsNo;
                    break;
                case (int)LogisticsTypeEnum.POST_SHUNTONG:
                    url = @"http://www.kiees.cn/sto.php?wen=" + logisticsNo;
                    break;
                default:
                    Alert("抱歉，暂不支持此种物流方式的跟踪，请手动查询！", false, "旺店通WMS");
                    return;
            }

            // Hands the built address to the system shell to open.
            Utils.ShellExec(url);
        }



        /// <summary>
        /// Shows only the trade whose number is in the double-clicked error row. A null number
        /// leaves the list as it was. The status argument here is the integer 0 rather than the
        /// string "0" used by OnClickSearch.
        /// </summary>
        private void OnDblClickErrorList(Element self,Element tr)
        {
            String tradeNo = tr.Field("trade_no").GetText();
            if (tradeNo == null)
            {
                return;
            }
            
            String kvs = ToQueryParam(new Dictionary<String, Object> { { "trade_no", tradeNo } });

            Q("#trade_list").DbPageBind("sales_trade_query", 0, kvs);
        }

        [Command("#mnu_sales_refund")]
        private void OnCommandSalesRefund()
        {
            Element r = Q("#trade_list > tr:checked:not([hidden])");
            if (r == null)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }

            long tradeId = r.RecId();

            // Reads the trade's order line ids. A trade with no lines alerts that it has no goods.
            RowSet rs = DB.Rows("sales_trade_order_ids_bytrade", tradeId);
            List<Object> rec_ids = new List<Object>();
            foreach (Row row in rs)
            {
                rec_ids.Add(row["rec_id"]);
            }

            if (rec_ids.Count == 0)
            {
                Alert("订单无货品", false, "旺店通WMS");
                return;
            }
        }
       

        [Command("#mnu_sales_clear_bad")]//清除异常
        private void OnCommandClearRefund()
        {
            // Passing -1 makes BatchProcess send only the packed id list, with no leading
            // argument.
            BatchProcess("sales_trade_clear_bad", "确定选中订单清除异常标记吗？", "订单清除异常失败原因", -1);
        }
        
        [Command("#mnu_copy_sales")]//复制订单
        private void OnCommandCopySales()
        {
            // Works on the checked visible row only. With none, it alerts and stops.
            Element r = Q("#trade_list > tr:checked:not([hidden])");
            if (r == null)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }

            long tradeId = r.RecId();
            Dictionary<String, Object> map = new Dictionary<string, object>();
            map["trade_id"] = tradeId;
        }

        [Command("#mnu_restore")]//恢复订单
        private void OnRestoreTrade()
        {
            Element r = Q("#trade_list > tr:checked:not([hidden])");
            if (r == null)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }

            // Only this one trade is restored, so RefreshTrade rebinds just its row instead of the
            // whole selection.
            long tradeId = r.RecId();
            if (!Confirm("确定恢复此订单吗?", "旺店通WMS"))
            {
                return;
            }

            DB.Exec("sales_restore_trade", tradeId);
            RefreshTrade(tradeId);
        }

        [Command("#mnu_relate_wangwang")]
        private void OnCommandWangWang()
        {
            Element r = Q("#trade_list > tr:checked:not([hidden])");
            if (r == null)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }

            // A customer_id of 0 and a customer missing from the database give the same alert.
            int customerId = r.GetData("customer_id", 0);
            if (customerId == 0)
            {
                Alert("系统中不存在该用户", false, "旺店通WMS");
                return;
            }

            RowSet rs = DB.Rows("crm_customer_get", customerId);
            if (rs.Count == 0)
            {
                Alert("系统中不存在该用户", false, "旺店通WMS");
                return;
            }

            Row row = rs[0];
            // Only the first customer row is used. A null or empty "wangwang" value alerts instead
            // of launching.
            if (String.IsNullOrEmpty((String)row["wangwang"]))
            {
                Alert("此用户\"旺旺\"号码不存在！", false, "旺店通WMS");
                return;
            }

            Utils.LaunchWangWang((String)row["wangwang"]);
        }

        [Command("#mnu_relate_qq")]
        private void OnCommandQQ()
        {
            Element r = Q("#trade_list > tr:checked:not([hidden])");
            if (r == null)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }

            // Same checks as the handler above, reading the "qq" field instead.
            int customerId = r.GetData("customer_id", 0);
            if (customerId == 0)
            {
                Alert("系统中不存在该用户", false, "旺店通WMS");
                return;
            }

            RowSet rs = DB.Rows("crm_customer_get", customerId);
            if (rs.Count == 0)
            {
                Alert("系统中不存在该用户", false, "旺店通WMS");
                return;
            }

            Row row = rs[0];
            if (String.IsNullOrEmpty((String)row["qq"]))
            {
                Alert("此用户\"QQ\"号码不存在！", false, "旺店通WMS");
                return;
            }

            Utils.LaunchQQ((String)row["qq"]);
        }


        [Command("#mnu_relate_sms")]
        private void OnCommandSms()
        {
            Dictionary<String, Object> dd = new Dictionary<String, Object>();

            int smsNum = 0;
            dd["type"] = 2;//type:1 客户列表，2:订单

            Dictionary<Int64, int> tradeInfo = new Dictionary<Int64, int>();
            Dictionary<int, String> customerInfo = new Dictionary<int, String>();

            // Visits each checked visible row and keeps only those with both a customer id and a
            // non-empty receiver mobile. customerInfo is keyed by customer, so two trades of one
            // customer give smsNum 2 but a single mobile entry, and the last row visited wins.
            ForEach(element =>
            {
                int customerId = element.GetData("customer_id", 0);
                String mobile = (String)element.Field("receiver_mobile").GetValue();
                if (customerId != 0 && !String.IsNullOrEmpty(mobile))
                {
                    tradeInfo[element.RecId()] = customerId;
                    customerInfo[customerId] = mobile;
                    ++smsNum;
                }
            }, "#trade_list >tr:checked:not([hidden])");

            // smsNum counts qualifying trades, so 0 means no checked row had both a customer and a
            // mobile.
            if (smsNum == 0)
            {
                Alert("此订单无用户,无法发送短信", false, "旺店通WMS");
                return;
            }
            dd["tradeInfo"] = tradeInfo;
            dd["customerInfo"] = customerInfo;
        }

        [Command("#mnu_new_servicecase")]//新建客服
        private void OnCommandNewServiceCase()
        {
            Element r = Q("#trade_list > tr:checked:not([hidden])");
            if (r == null)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }

            // shopId comes from the row's data, while shopName is the text shown in the shop_id
            // field.
            Dictionary<String, Object> dd = new Dictionary<String, Object>();
            dd["orderType"] = (int)OrderTypeEnum.TRADE;
            dd["orderId"] = r.RecId();
            dd["orderNo"] = r.Field("trade_no").GetValue();
            dd["shopId"] = r.GetData("shop_id", 0);
            dd["shopName"] = r.Field("shop_id").GetValue();
            dd["objectId"] = r.GetData("customer_id", 0);
            dd["objectName"] = r.Field("buyer_nick").GetValue();
            dd["objectType"] = (int)CsObjectTypeEnum.CUSTOMER;
            dd["warehouseId"] = r.GetData("warehouse_id", 0);
        }


        [Command("#mnu_new_goods_servicecase")]
        private void OnCommandNewGoodsServiceCase()
        {
            // Both the checked goods line and the checked trade row are read. Only the goods line
            // is checked for null.
            Element r = Q("#goods_list > tr:checked:not([hidden])");
            Element r1 = Q("#trade_list > tr:checked:not([hidden])");
            if (r == null)
            {
                Alert("请选择订单货品", false, "旺店通WMS");
                return;
            }

            Dictionary<String, Object> dd = new Dictionary<String, Object>();
            dd["orderType"] = (int)OrderTypeEnum.TRADE;
            dd["orderId"] = r1.RecId();
            dd["orderNo"] = r1.Field("trade_no").GetValue();
            dd["shopId"] = r1.GetData("shop_id", 0);
            dd["shopName"] = r1.Field("shop_id").GetValue();
            dd["objectId"] = r1.GetData("customer_id", 0);
            dd["objectName"] = r1.Field("buyer_nick").GetValue();
            dd["objectType"] = (int)CsObjectTypeEnum.CUSTOMER;
            dd["warehouseId"] = r1.GetData("warehouse_id", 0);
            // Builds one text line from the goods line's fields, each value following its own
            // label.
            dd["textarea"] = "商家编码:" + r.Field("spec_no").GetValue() + "   货品编码:"+r.Field("goods_no").GetValue() + "    货品名称:" + r.Field("goods_name").GetValue() + "    规格码:" + r.Field("spec_code").GetValue() + "    规格名:" + r.Field("spec_name").GetValue() + "    数量:" + r.Field("num").GetValue();
        }

        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            // The trade id is read from the note tab's tab_key attribute rather than from the
            // checked row. A value of 0 means no trade is bound to the tab.
            int tradeId = Q("[name=note_list]").AttrInt("tab_key", 0);
            if (tradeId == 0)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }


            Dictionary<String, Object> dd = new Dictionary<String, Object> { { "type", 1 }, { "orderId", tradeId } };
            if (DoModal<NoteEditWindow, Dictionary<String, Object>>(null, dd) == IDOK)
            {
                // The new count returned by the dialog goes into the row's data as well as the
                // label. OnClickTradeList rebuilds the label from that data.
                Q("#trade_list > tr[rec_id={0}]".Fmt(tradeId)).SetData("note_count", dd["noteCount"]);
                Q("#note_count").SetValue(dd["noteCount"], true);
                Q("#note_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Runs for both the edit button and a double-click on a note row, and uses the checked
        /// note row in both cases.
        /// </summary>
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        private void OnModifyNote()
        {
            Element r = Q("#note_list > tr:checked:not([hidden])");
            if (r == null)
            {
                return;
            }

            Dictionary<String, Object> dd = new Dictionary<String, Object> { { "recId", r.RecId() }, { "message", r.Field("message").GetText() } };

            if (DoModal<NoteEditWindow, Dictionary<String, Object>>(null, dd) == IDOK)
            {
                Q("#note_list").Xcall("refresh");
            }
        }

        [MouseDown("#print_title")]
        private void OnModifyPrintRemark(Element e, MouseArguments evt)
        {
            // Only presses on the title's icon open the editor. Other presses on the title are
            // ignored.
            if (!evt.IsOnIcon)
            {
                return;
            }
            // Reads the id that OnClickTradeList stored on #remark. It is 0 until a trade has been
            // clicked.
            int tradeId = Q("#remark").GetData("trade_id", 0);
            if (tradeId == 0)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }

            Dictionary<String, Object> dd = new Dictionary<String, Object> { { "trade_id", tradeId }, { "message", Q("#print_remark").GetValue() } };
            if (DoModal<PrintRemarkWindow, Dictionary<String, Object>>(null, dd) == IDOK)
            {
                // On OK the edited text is written both to the side panel and to the print_remark
                // cell of the matching list row.
                Q("#print_remark").SetValue(dd["message"], true);
                Q("#trade_list > tr[rec_id={0}] > td[field=print_remark]".Fmt(tradeId)).SetValue(dd["message"], true);
            }
        }

        [Command("#mnu_print_receipts")]//打印小票
        [Click("#btn_print")]//单据打印
        private void Print()
        {
            // Handles both the menu item and the print button, and needs at least one selected
            // row.
            List<Int64> list = Q("#trade_list").SelectedRowsId();
            if (list.Count == 0)
            {
                Alert("请选择要打印小票的订单", false, "旺店通WMS");
                return;
            }
        }

        /// <summary>
        /// 将订单设置到导入表、准备处理
        /// </summary>
        private bool PrepareTrades(String msg)
        {
            // Returns false with nothing sent when no row is selected or the user declines the
            // confirmation. Otherwise the selected ids go to the import table and it returns true.
            List<Int64> list = Q("#trade_list").SelectedRowsId();
            int num = list.Count;
            if (num == 0)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return false;
            }

            if (!Confirm(msg, "旺店通WMS"))
            {
                return false;
            }

            // The ids are sent as a JSON array, for example rows 12 and 15 become [12,15].
            DB.Exec("sys_import_tmp", JSON.Stringify(list));

            return true;
        }



        /// <summary>
        /// 批量处理
        /// </summary>
        private void BatchProcess(String sql, String tip, String error, int chgid)
        {
            // Same selection and confirmation rules as PrepareTrades, but the ids are packed and
            // passed directly to the statement.
            List<Int64> list = Q("#trade_list").SelectedRowsId();
            if (list.Count == 0)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }

            if (!Confirm(tip, "旺店通WMS"))
            {
                return;
            }

            String content = DB.ImportArray(list);
            
            RowSet rs = null;
            
            // chgid -1 means the statement takes only the packed ids. Any other value is passed
            // first, as in (chgid, content).
            if (chgid == -1)
                rs = DB.Rows(sql, content);
            else
                rs = DB.Rows(sql, chgid, content);

            // The list is rebound before any error window opens. Every row the statement returns
            // is treated as one failed trade.
            RefreshSelectedTrades();

            if (rs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = error,
                    Key = "rec_id",
                    Head = new TupleList { { "trade_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = rs
                });
            }
        }

        private void RefreshSelectedTrades()
        {
            // Rebinds the selected list rows from a query keyed by trade_id, using the list's own
            // query name for the bind.
            RebindSelected("#trade_list", "sales_trade_cur_select", "trade_id", "sales_trade_query");
        }

        private void RefreshTrade(long tradeId)
        {
            // Fetches the single trade and binds it onto its list row, leaving the other rows
            // untouched.
            Row row = DB.Row("sales_trade_get", tradeId);
            Element r = Q("#trade_list > tr[rec_id={0}]".Fmt(tradeId));
            r.Bind(row, "trade_id", "sales_trade_query");
        }

        [Command("#mnu_sales_refund_new")]
        private void OnQuickSalesRefund()
        {
            Element r = Q("#trade_list > tr:checked:not([hidden])");
            if (r == null)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }
            long tradeId = r.RecId();
            Row row = DB.Row("sales_trade_get", tradeId);
            if (row == null)
            {
                Alert("订单不存在", false, "旺店通WMS");
                return;
            }
            int tradeStatus = row["trade_status"].ToInteger();
            // Trades with a status below SELLER_SEND_GOODS are treated as not shipped.
            if (tradeStatus < (int)TradeStatusEnum.SELLER_SEND_GOODS)
            {
                Alert("订单未发货", false, "旺店通WMS");
                return;
            }
            Object tradeNo = row["trade_no"];//订单编号
            // Existing refunds are looked up by trade number. If any exist, the user must confirm
            // before continuing.
            row = DB.Row("sales_refund_is_repeat", tradeNo);
            if ((int)row["num"] > 0)
            {
                if (!Confirm("该订单下已存在退换单，是否继续？", "旺店通WMS"))
                {
                    return;
                }
            }
            
        }
        [Command("#mnu_sales_extra_refund")]
        private void OnCommandExtraRefund()
        {
            Element r = Q("#trade_list > tr:checked:not([hidden])");
            if (r == null)
            {
                Alert("请选择订单", false, "旺店通WMS");
                return;
            }
            long tradeId = r.RecId();
            // Same lookup and duplicate-refund confirmation as the quick refund above, but with no
            // shipped-status check.
            Row row = DB.Row("sales_trade_get", tradeId);
            if (row == null)
            {
                Alert("订单不存在", false, "旺店通WMS");
                return;
            }
            Object tradeNo = row["trade_no"];//订单编号
            row = DB.Row("sales_refund_is_repeat", tradeNo);
            if ((int)row["num"] > 0)
            {
                if (!Confirm("该订单下已存在退换单，是否继续？", "旺店通WMS"))
                {
                    return;
                }
            }
            
        }



    }
}
