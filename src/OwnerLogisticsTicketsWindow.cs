/*
 * Main screen for owner logistics tickets. It shows a paged list searched from the .flat_bar [qp]
 * fields, and bottom tabs that show the checked ticket's logistics companies and its log. The
 * buttons pass the checked or selected rows to dialogs for creating, editing, recharging or
 * deducting tickets, adding logistics companies and viewing logistics numbers. Most of these
 * refresh the affected list when the dialog ends with 1. Deleting companies and importing run
 * directly against the database or the import control.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/owner_logistics/owner_logistics_ticket.html", Title = "货主物流单量", Width = 800, Height = 450)]
    class OwnerLogisticsTicketsWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        //物流单量信息
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Switching tabs binds the newly shown tab for the checked row.
            OnClickTicketList();
        }

        [ClickTR("#owner_logistics_list")]
        void OnClickTicketList()
        {
            Element e = Q("#owner_logistics_list>tr:checked");
            // With no checked row the tabs keep their current content.
            if (e == null)
            {
                return;
            }

            // BindTab calls OnBindTab with the tab name, its element and the row's ticket_id. The
            // ticket_id falls back to 0 when the row has none.
            BindTab("#bottom_tabs", OnBindTab, e.GetData("ticket_id", 0));
        }

        //绑定下方的TAB页面数据。
        void OnBindTab(string name, Element el, int ticketId)
        {
            // Tab names other than the two below bind nothing.
            switch (name)
            {
                case "logistics_detail":
                    el.Q("#logistics_detail_list").DbBind("owner_logistics_tickets_detail_get", ticketId);
                    break;
                case "ticket_log":
                    el.Q("#log_list").DbBind("owner_logistics_tickets_log", ticketId);
                    break;
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#owner_logistics_list").DbPageBind("owner_logistics_tickets_query", qp);
        }

        [Click("#btn_new")]
        void OnCliclkNew()
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            // The empty dictionary makes the dialog insert rather than update.
            if (this.DoModal<OwnerLogisticsTicketsNewWindow, Dictionary<string, object>>(null, p) == 1)
            {
                Q("#owner_logistics_list").Xcall("refresh");
            }
        }

        //修改货主物流单
        [Click("#btn_modify"), DblClickTR("#owner_logistics_list > tr")]
        void OnModify()
        {
            Element se = Q("#owner_logistics_list > tr:checked");
            if (se == null)
            {
                Alert("请选择要修改的数据！");
                return;
            }
            Dictionary<string, object> p = new Dictionary<string, object>();
            // These keys are the ones OwnerLogisticsTicketsNewWindow reads in OnLoad. The presence
            // of ownerId is what puts that dialog in edit mode.
            p["ticketId"] = se.GetData("ticket_id", 0);
            p["ownerId"] = se.GetData("owner_id", 0);
            p["ticketName"] = se.Field("ticket_name").StringValue;
            p["availableNum"] = se.Field("available_num").IntegerValue;
            p["isDisabled"] = se.GetData("is_disabled", 0);
            p["isUnLimited"] = se.GetData("is_unlimited", 0);
            p["isRecycle"] = se.GetData("is_recycle", 0);
            if (this.DoModal<OwnerLogisticsTicketsNewWindow, Dictionary<string, object>>(null,p) == 1)
            {
                Q("#owner_logistics_list").Xcall("refresh");
            }
        }
        //查看物流单累计的物流单号。
        [Command("#mnu_select")]
        void OnCommandSelect()
        {
            // The user is warned when no row is checked.
            Element se = Q("#owner_logistics_list > tr:checked");
            if (se == null)
            {
                Alert("请选择要查看的数据！");
                return;
            }
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("ticket_id", se.GetData("ticket_id", 0));
            // The dialog's result changes nothing here; the method ends the same way either way.
            if (this.DoModal<TicketLogisticsNoWindow, Dictionary<string, object>>(null, p) == 1)
            {
                return;
            }
        }

        //添加货主物流单(充值)
        [Click("#btn_add_ticket")]
        void OnClickAddTicket()
        {
            // Selected rows rather than the single checked row are used, so several tickets can be
            // recharged at once.
            List<long> ticketIds = Q("#owner_logistics_list").SelectedRowsId(false);
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["ids"] = ticketIds;
            // Type 1 makes the change dialog recharge; OnClickMinusTicket passes 2 to deduct.
            p["type"] = 1;
            if (ticketIds.Count == 0)
            {
                Alert("请选择要充值的数据！");
                return;
            }
            if (this.DoModal<LogisticsTicketsChangeWindow, Dictionary<string, object>>(null, p) == 1)
            {
                Q("#owner_logistics_list").Xcall("refresh");
            }
        }

        //扣减货主物流单
        [Click("#btn_minus_ticket")]
        void OnClickMinusTicket()
        {
            List<long> ticketIds = Q("#owner_logistics_list").SelectedRowsId(false);
            if (ticketIds.Count == 0)
            {
                Alert("请选择要扣减的数据！");
                return;
            }
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["ids"] = ticketIds;
            p["type"] = 2;
            if (this.DoModal<LogisticsTicketsChangeWindow, Dictionary<string, object>>(null, p) == 1)
            {
                Q("#owner_logistics_list").Xcall("refresh");
            }
        }

        //添加物流单中的物流公司
        [Click("#btn_add_logisitics")]
        void OnClickAddLogistics()
        {
            Element se = Q("#owner_logistics_list > tr:checked");
            if (se == null)
            {
                return;
            }
            // A ticket whose is_disabled is 1 cannot get new companies.
            if (se.GetData("is_disabled", 0) == 1)
            {
                Alert("已经停用，不能添加");
                return;
            }
            int ticketId = se.GetData("ticket_id", 0);
            int ownerId = se.GetData("owner_id", 0);
            Dictionary<string, object> p = new Dictionary<string, object>();
            // SelectLogisticsWindow lists its choices by this owner_id and saves the details under
            // ticket_id.
            p.Add("ticket_id", ticketId);
            p.Add("owner_id", ownerId);

            if (this.DoModal<SelectLogisticsWindow, Dictionary<string, object>>(null,p) == 1)
            {
                // Only the detail list is refreshed, because the ticket list itself is unchanged
                // by this dialog.
                Q("#logistics_detail_list").Xcall("refresh");
            }
        }

        //删除物流单中的物流公司
        [Click("#btn_del_logisitics")]
        void OnClickDeleteLogistics()
        {
            List<long> recIds = Q("#logistics_detail_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {   //没有选中，提示选中后再删除 
                Alert("请选择要删除的数据");
                return;
            }
            if (!Confirm("确定要删除？"))
            {
                return;
            }

            // ImportArray's returned string, not the id list, is the argument of the delete.
            string ids = DB.ImportArray(recIds);
            DB.Exec("owner_logistics_delete_logistics", ids);
            Alert("删除成功");
            Q("#logistics_detail_list").Xcall("refresh");
        }

        //导入按钮
        [Click("[import_code='owner_logistics_ticket'] button")]
        void OnImportTickets(Element btn)
        {
            // The import control returns either a dictionary carrying an "error" message or a
            // value that ToInteger reads as 0 on failure.
            object result = Q("[import_code=owner_logistics_ticket]").Xcall("import", 0);
            if (result is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)result)["error"]);
                return;
            }

            if ((result as object).ToInteger() == 0)
            {
                Alert("导入失败");
                return;
            }

            // Both lists are refreshed after a successful import.
            Q("#owner_logistics_list").Xcall("refresh");
            Q("#logistics_detail_list").Xcall("refresh");
        }
        [Click("#btn_ticket_change_log")]
        void OnClickTicketChangeLog()
        {
            // Opened by window name with null args, and nothing is refreshed afterwards.
            this.DoModal("OwnerLogisticsTicketChangeLogWindow", null);
        }
    }
}
