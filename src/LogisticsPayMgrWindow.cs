/*
 * Lists logistics fee statements that match the toolbar filters and offers actions on them
 * according to their status. Clicking a row or expanding the bottom tabs loads the statement's
 * detail rows into a tab. The popup menu enables submit, delete or write-off from the row's
 * status, and double-click opens LogisticsPayAccountWindow to edit a statement awaiting
 * settlement. Delete and write-off both stage the selected ids through sys_import_tmp before their
 * database call.
 */
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "statistic/accounting/logistics_pay_mgr.html",
        Title = "物流资费对账单管理",
        Style = Style.WS_OVERLAPPED,
        Width = 1024, Height = 768)]
    public class LogisticsPayMgrWindow : BaseWindow<object>
    {
        // 加载
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        /************************************  头部区  ************************************/
        // 搜索
        [Click("#btn_search")]
        void OnClickSearch()
        {        
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#order_list").DbPageBind("logistics_fee_order_mgr", qp);
        }
        
        [ClickTR("#order_list")]
        void OnClickOrderList()
        {
            // With no checked row, nothing is bound.
            var tr = Q("#order_list > tr:checked");
            if (tr == null)
                return;
            long orderId = tr.RecId();
            // BindTab hands the checked row's record id to OnBindTab for the bottom tabs.
            BindTab("#bottom_tabs", OnBindTab, orderId);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabSwitch()
        {
            OnClickOrderList();
        }

        /************************************  中间表格区  ************************************/        
        void OnBindTab(string name, Element el, long orderId)
        {
            Element tr = Q("#order_list > tr:checked");
            // The checked row is read again here, so the id used is the one checked at call time.
            orderId = tr.RecId();                  
            switch (name)
            {     
                // 绑定物流资费对账单详情
                case "order_detail":
                    // Zero is passed for all four weight and postage bounds, in the positions
                    // where the settlement window passes its thresholds.
                    Q("#order_detail_list").DbPageBind("logistics_fee_order_detail_show", 0, 0, 0, 0, orderId);
                    break;
                    
            }
        }

        // 双击修改页面
        [DblClickTR("#order_list"), Command("#mnu_submit")]
        void OnDoubleClickOrderList()
        {
            var tr = Q("#order_list > tr:checked");
            int status = tr.GetData("status", 0);
            long orderId = tr.RecId();
            var dic = new Dictionary<string, object>();
            // A record id of 0 is treated as no selection.
            if (orderId == 0)
            {
                Alert("请选择要编辑的结算单！", false, "仓储管理系统");
                return;
            }
            else if (status != 1)
            {
                Alert("选择的结算单状态不是待结算！", false, "仓储管理系统");
                return;
            }
            dic["orderId"] = orderId;
            // The keys orderId and logisticsType match what LogisticsPayAccountWindow reads in
            // OnLoad. The list is refreshed afterwards whatever the dialog returns.
            dic["logisticsType"] = tr.GetData("logistics_type", 0);
            var r = DoModal<LogisticsPayAccountWindow, Dictionary<string, object>>(null, dic);
            Q("#order_list").Xcall("refresh");
        }

        // 初始化菜单
        [UpdatePopupUI("#order_list_menu")]
        void OnInitPopupMenu(Element e)
        {
            // All three items are disabled first and re-enabled by status. Status 0 allows delete,
            // 1 allows submit and delete, and 2 allows write-off, while -1, any other value or no
            // checked row leaves all three disabled.
            S("#mnu_submit,#mnu_charge_off,#mnu_delete").SetState(ElementState.STATE_DISABLED);
            var tr = Q("#order_list > tr:checked");
            if (tr == null)
                return;
            int status = tr.GetData("status", 0);
            switch (status.ToInteger())
            {
                case -1:                   
                    break;

                case 0:                  
                    S("#mnu_delete").SetState(0, ElementState.STATE_DISABLED);
                    break;

                // 待结算
                case 1:
                    S("#mnu_submit,#mnu_delete").SetState(0, ElementState.STATE_DISABLED);
                    break;

                case 2:
                    S("#mnu_charge_off").SetState(0, ElementState.STATE_DISABLED);
                    break;                   
            }
        }

        // 删除/冲销
        [Command("#mnu_delete,#mnu_charge_off")]
        void OnDealPayOrder(Element e)
        {
            var tr = Q("#order_list > tr:checked");
            if (tr == null)
                return;
            long orderId = tr.RecId();
            // The id of the clicked item picks the action: mnu_delete deletes, and the other item
            // writes off.
            bool flag = e.Attr("id").ToString() == "mnu_delete";
            try
            {
                if (flag)
                {
                    if(!prepareForOrders("确定删除所选的结算单？"))
						return;
                    // The delete call takes no arguments and works from the ids staged by
                    // prepareForOrders. Returned rows are listed as failures by rec_id, and the
                    // list is refreshed and the success alert shown afterwards.
                    RowSet rows = DB.Rows("logistics_fee_order_delete");
                    if (rows.Count > 0)
                    {
                        ErrorListWindow.Show(this, new ErrorListParams() {
                            Title = "取消物流单失败列表", Key = "rec_id",
                            Head = new TupleList() { { "order_no", "结算单号" }, { "title", "摘要" }, { "error", "错误原因" } },
                            Rows = rows
                        });
                    }
                    Q("#order_list").Xcall("refresh");
                    Alert("删除成功", false, "仓储管理系统");	
                }
                else
                {
					if(!prepareForOrders("确定冲销所选的结算单？"))
						return;
                    // Write-off is called with the checked row's id, and afterwards only the
                    // selected rows are rebound through logistics_fee_order_cur_select instead of
                    // refreshing the whole list.
                    DB.Exec("logistics_fee_order_writeoff", orderId);
                    RefreshSelectedLogisticsOrder();
                    Alert("冲销成功！", false, "仓储管理系统");
                }                 
            }
            catch (DbException ex)
            {              
                Alert(ex.Message, false, "仓储管理系统");
            }      
        }

        bool prepareForOrders(string msg)
        {
            // An empty selection stops before the confirm prompt; a false result tells the caller
            // to abort.
            var ids = Q("#order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择物流单", false, "仓储管理系统");
                return false;
            }
            if(!Confirm(msg, "仓储管理系统"))
				return false;
			DB.Exec("sys_import_tmp", JSON.Stringify(ids));
			return true;
        }
        


        void RefreshSelectedLogisticsOrder()
        {
            RebindSelected("#order_list", "logistics_fee_order_cur_select",
                           "rec_id", "logistics_fee_order_mgr", true);     
        }
    }
}
