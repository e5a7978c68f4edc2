/*
 * Shows an order-progress chart in an embedded browser control, filtered by a set of process
 * steps, a warehouse and an owner. OnLoad restores the last filter from local config and decodes
 * the stored bitmask into a comma list for #mask, then prepares the browser and runs Search.
 * Search turns the selection back into a bitmask, saves all three values and navigates the browser
 * to the chart page on the push host. InitWeb must run before Search, because Search calls
 * Navigate on the web field that InitWeb sets.
 */
using System;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// 订单进度统计
    /// </summary>
    [Window(
        Title = "订单进度统计",
        View = "statistic/sta_schedules/sta_sales_trade_process.html",
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN,
        Width = 900, Height = 700)]
    class StaSalesTradeProcessWindow : BaseWindow<object>
    {
        dynamic web;
        string host = string.Empty;
        public StaSalesTradeProcessWindow() { }
        protected override void OnLoad()
        {
            int mask = LDB.Cfg.Get("sta_sales_trade_process_mask").ToInteger();
            string warehouse = LDB.Cfg.Get("sta_sales_trade_process_warehouse");
            string owner = LDB.Cfg.Get("sta_sales_trade_process_owner");
            int bit = 1;
            string masks = string.Empty;//处理流程
            // Bit n counts from 1, so a stored mask of 13 (binary 1101) yields "1,3,4"; a zero or
            // negative mask leaves the list empty.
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
            InitWeb();
            Search();
        }

        //初始化各模块数量统计信息
        void Search()
        {
            int maskCount = 0;
            if (Q("#mask").GetValue() != null)
            {
                Array masks = (int[])Q("#mask").GetValue();
                foreach (int mk in masks)
                {
                    // Subtraction binds tighter than shift, so each step k adds 1 << (k - 1);
                    // steps 1, 3 and 4 give 1 + 4 + 8 = 13, which reverses the decoding in OnLoad.
                    maskCount += 1 << mk - 1;
                }
            }
            string warehouse = Q("#sel_ware").StringValue;
            string owner = Q("#sel_owner").StringValue;
            LDB.Cfg["sta_sales_trade_process_mask"] = maskCount;
            LDB.Cfg["sta_sales_trade_process_warehouse"] = warehouse;
            LDB.Cfg["sta_sales_trade_process_owner"] = owner;
            //sid=会话ID,mask=状态值
            string url = "http://" + host + "/basic_service/statistics/php/echarts.php?" +
                "sid=" + Session.SID() + "&&" +
                "mask=" + maskCount + "&&" +
                "warehouse=" + warehouse + "&&" +
                "owner=" + owner;
            web.Navigate (url);          
        }

        void InitWeb() 
        {
            web = AxCtrl("#web_ctrl");
            web.RegisterAsDropTarget = false;
            //屏蔽错误，区分登录界面
            web.Silent = true;
            host = Utils.GetAppPushHost();
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch() 
        {
            Search();
        }
    }
}
