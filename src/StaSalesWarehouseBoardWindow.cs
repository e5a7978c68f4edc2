/*
 * Builds a warehouse dashboard from count tiles filled from one database row, up to four charts in
 * separate embedded browser controls, and tiles that open the matching menu page. It uses the same
 * mask, warehouse and owner config keys as the order-progress window, so a filter saved in either
 * one is restored in the other. Search fills the tiles first and then reads each chart's inputs
 * back from those tiles, drawing a chart only when its counts are above zero. Every chart method
 * calls InitWeb with its own control id right before navigating, because they all share the one
 * web field and host.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// 仓库看板
    /// </summary>
    [Htmlayout.Window(
        Title = "仓库看板",
        View = "statistic/sta_schedules/sta_sales_warehouse_board.html",
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN,
        Width = 900, Height = 700)]
    class StaSalesWarehouseBoardWindow :BaseWindow<object>
    {
        dynamic web;
        string host = string.Empty;
        public StaSalesWarehouseBoardWindow() { }
        protected override void OnLoad()
        {
            // This is the same decoding as in the order-progress window: bit n of the stored mask,
            // counting from 1, becomes step n, so 5 becomes "1,3".
            int mask = LDB.Cfg.Get("sta_sales_trade_process_mask").ToInteger();
            string warehouse = LDB.Cfg.Get("sta_sales_trade_process_warehouse");
            string owner = LDB.Cfg.Get("sta_sales_trade_process_owner");
            int bit = 1;
            string masks = string.Empty;//处理流程
            while (mask > 0)
            {
                if ((mask & 1) != 0)
                {
                    if (masks == string.Empty)
                    {
                        masks += bit;
                    }
                    else
                    {
                        masks = masks + ',' + bit;
                    }
                }
                bit++;
                mask >>= 1;
            }
            Q("#mask").SetValue(masks, true);
            Q("#sel_ware").SetValue(warehouse, true);
            Q("#sel_owner").SetValue(owner, true);
            Search();
            OrderProcessSearch();
        }

        [Htmlayout.Click(".div_data")]
        void OnClickDataDiv(Element e)
        {
            // Each tile names the menu page in its target attribute and the item to open in its
            // for attribute. If the matching menu item in the main window is hidden, that is
            // treated as lacking permission.
            string target = e.Attr("target");
            string name = e.Attr("for");
            string owner_id = Q("#sel_owner").StringValue;
            string warehouse_id = Q("#sel_ware").StringValue;
            //判断打开的菜单是否有权限
            if (Htmlayout.Window.FromName("MainWindow").Q($"li [target={target}]").StyleAttr("display") == "none")
            {
                Alert("权限不足", false, "仓储管理系统");
                return;
            }
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["name"] = name;//名字不固定按钮都有
            // An id of "0" leaves the key out, so the opened page is not filtered by that owner or
            // warehouse.
            if (owner_id != "0") 
            {
                args["owner_id"] = owner_id;
            }
            if (warehouse_id != "0") 
            {
                args["warehouse_id"] = warehouse_id;
            }
            Htmlayout.Window.FromName("MainWindow").Xcall("ReOpen", target, args);
            
        }

        //初始化各模块数量统计信息
        void Search()
        {
            string owner = Q("#sel_owner").StringValue;
            string ware = Q("#sel_ware").StringValue;
            // The returned row's column names match the for attribute of the count tiles. Each key
            // with a matching div has its value written there, and keys without one are skipped.
            Row count = DB.Row("sta_schedules_query", owner, ware, 2);
            foreach (string key in count.Keys)
            {
                Element num = null;
                num = Q("div [for=" + key + "]");
                //标记时有些页面id名称可能后台环境还没上线，这样会为空
                if (num != null)
                {
                    num.SetValue(count[key].ToString(), true);
                }
            }

            //饼图
            //虚拟仓数量
            decimal virtual_position_count = Q("div [for=virtual_position_count]").DecimalValue;
            // The chart inputs below are read back from the tiles just filled. The
            // virtual-position pie chart is drawn only when its tile is positive; at zero,
            // #web_ctr1 is left untouched.
            if (virtual_position_count > 0)
            {
                VirtualPositionSearch();
            }

            //计算异常数据
            //单据同步失败
            decimal sync_faile_count = Q("div [for=sales_sync_error]").DecimalValue +
                Q("div [for=stock_out_sync_error]").DecimalValue +
                Q("div [for=stock_in_sync_error]").DecimalValue +
                Q("div [for=pd_sync_error]").DecimalValue; 
            // The four sync-failure tiles are summed, for example 2 + 0 + 1 + 0 = 3, and that
            // chart is drawn only when the total is positive.
            if (sync_faile_count > 0) 
            {
                SyncFaileSearch();
            }
            //异常数据
            decimal exception_count = Q("div [for=sales_trade_late_delivery]").DecimalValue +
                Q("div [for=nearly_up_to_date_goods]").DecimalValue +
                Q("div [for=out_of_date_goods]").DecimalValue;
            // The exception total is shown in its own tile whether or not the chart is drawn.
            Q("#exception_data_count").SetValue(exception_count, true);
            
            if (exception_count > 0)
            {
                ExceptionDataSearch();
            }
            // The order-progress chart is navigated on every Search, so each refresh also saves
            // the filter to config again.
            OrderProcessSearch();
        }

        void VirtualPositionSearch()
        {
            // InitWeb points the shared web field at #web_ctr1, so Navigate must come after it.
            InitWeb("#web_ctr1");
            decimal unknow_position = Q("div [for=unknow_position_count]").DecimalValue;
            decimal adjust_position = Q("div [for=adjust_position_count]").DecimalValue;
            decimal pd_position = Q("div [for=pd_position_count]").DecimalValue;
            decimal consign_position = Q("div [for=consign_position_count]").DecimalValue;
            decimal replenishment_position = Q("div [for=replenishment_position_count]").DecimalValue;
            string url = "http://" + host + "/basic_service/statistics/php/echarts_virtual_position.php?" +
                "unknow_position_count=" + unknow_position + "&&" +
                "adjust_position_count=" + adjust_position + "&&" +
                "pd_position_count=" + pd_position + "&&" +
                "consign_position_count=" + consign_position + "&&" +
                "replenishment_position_count=" + replenishment_position;
            web.Navigate(url);
        }

        void ExceptionDataSearch()
        {
            InitWeb("#web_ctr3");
            decimal late = Q("div [for=sales_trade_late_delivery]").DecimalValue;
            decimal nearly = Q("div [for=nearly_up_to_date_goods]").DecimalValue;
            decimal outOfDate = Q("div [for=out_of_date_goods]").DecimalValue;
            string url = "http://" + host + "/basic_service/statistics/php/echarts_exception_data.php?" +
                "sales_trade_late_delivery=" + late + "&&" +
                "nearly_up_to_date=" + nearly + "&&" +
                "out_of_date_goods=" + outOfDate;
            web.Navigate(url);
        }

        void SyncFaileSearch()
        {
            // #thumbs_up is hidden only on this path, when sync failures exist, and nothing here
            // shows it again if the total later drops to zero.
            Q("#thumbs_up").SetStyleAttr("display", "none", true);
            InitWeb("#web_ctr2");
            decimal sales = Q("div [for=sales_sync_error]").DecimalValue;
            decimal unsales = Q("div [for=stock_out_sync_error]").DecimalValue;
            decimal stockin = Q("div [for=stock_in_sync_error]").DecimalValue;
            decimal pd = Q("div [for=pd_sync_error]").DecimalValue;

            string url = "http://" + host + "/basic_service/statistics/php/echarts_sync_failure.php?" +
                "sales_order_count=" + sales + "&&" +
                "unsales_order_count=" + unsales + "&&" +
                "stockin_order_count=" + stockin + "&&" +
                "pd_order_count=" + pd;
            web.Navigate(url);
        }

        void OrderProcessSearch()
        {
            InitWeb("#web_ctrl");
            // The checked steps become a bitmask again (steps 1 and 3 give 1 + 4 = 5) and are
            // saved with the warehouse and owner, so the next load of either window restores them.
            int maskCount = 0;
            if (Q("#mask").GetValue() != null)
            {
                Array masks = (int[])Q("#mask").GetValue();
                foreach (int mk in masks)
                {
                    maskCount += 1 << mk - 1;
                }
            }

            // #datatime shows when the dashboard was last refreshed, taken from the session clock.
            Q("#datatime").SetValue(Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), true);
            //保存查询条件
            string warehouse = Q("#sel_ware").StringValue;
            string owner = Q("#sel_owner").StringValue;
            LDB.Cfg["sta_sales_trade_process_mask"] = maskCount;
            LDB.Cfg["sta_sales_trade_process_warehouse"] = warehouse;
            LDB.Cfg["sta_sales_trade_process_owner"] = owner;
            //sid=会话ID,mask=状态值
            string url = "http://" + host + "/basic_service/statistics/php/echarts_order_process.php?" +
                "sid=" + Session.SID() + "&&" +
                "mask=" + maskCount + "&&" +
                "warehouse=" + warehouse + "&&" +
                "owner=" + owner;
            web.Navigate(url);  
        }

        /// <summary>
        /// Binds the web field to the browser control matching selector e, turns off dropping onto
        /// it, silences its error dialogs and loads the host used in chart URLs.
        /// </summary>
        void InitWeb(string e) 
        {
            web = AxCtrl(e);
            web.RegisterAsDropTarget = false;
            //屏蔽错误，区分登录界面
            web.Silent = true;
            host = Utils.GetAppPushHost();
        }

        [Htmlayout.Click("#btn_refresh")]
        void OnClickSearch() 
        {
            // The refresh button reruns the whole dashboard, including the order-progress chart.
            Search();
        }
    }
}
