/*
 * Manages printed picking lists: a paged list filtered by the search bar, two detail tabs for the
 * checked list, picker assignment and print remarks. Selecting a row or switching tabs calls
 * BindTab with the checked row's id, and BindTab calls OnBindTab for the tab to fill. Picker
 * assignment and remark additions write through stored procedures and then refresh the list.
 */
namespace RaldeRix.Control
{
    using CommonUtil;
    using Htmlayout;
    using System;
    using System.Collections.Generic;
    using RaldeRix.Model;

    [Window(View = "stock_out/stockout_sales/picking_print_manage.html", Title = "分拣单管理", Width = 0x400, Height = 0x300, Style = Style.WS_MINIMIZE | Style.WS_MAXIMIZE | Style.WS_DLGFRAME)]
    internal class PickingPrintQueryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            this.OnClickSearch();
        }

        private void UnLoad()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string param = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#picking_print_list").DbPageBind("stockout_print_pick_query", new object[] { param });
        }

        [ClickTR("#picking_print_list")]
        private void OnClickPicklist()
        {
            // Without a checked row nothing happens, so the tabs keep their previous content.
            Element element = this.Q("#picking_print_list > tr:checked");
            if (element != null)
            {
                long selectId = element.RecId();
                base.BindTab("#bottom_tabs", new Action<string, Element, long>(this.OnBindTab), selectId, new object[0]);
            }
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Switching tabs rebinds for the current selection so the newly shown tab gets filled.
            this.OnClickPicklist();
        }

        private void OnBindTab(string name, Element el, long pickId)
        {
            switch (name)
            {
                case "picking_print_detail":
                    el.Q("#picking_print_detail_list").DbPageBind("picking_list_detail", new object[] { pickId });
                    return;

                case "picking_print_log":
                    // The log query gets the pick id plus a fixed second argument of 1.
                    el.Q("#picking_print_log_detail").DbPageBind("picking_print_log", new object[] { pickId, 1 });
                    return;
            }
        }

        [Command("#mnu_distribution_picker li"), SelectChanged("#picker_list")]
        private void distributionPicker(Element e)
        {
            Element element = this.Q("#picking_print_list > tr:checked");
            if (element != null)
            {
                // The picker id comes from one of two sources. A menu item (li) stores it in its
                // value attribute, read as an int with 0 as the default, while the #picker_list
                // selector supplies its current value.
                object obj2 = "li".Equals(e.TagName) ? ((object)e.AttrInt("value", 0)) : e.GetValue();
                try
                {
                    DB.Exec("stockout_print_pick_set_picker", new object[] { obj2, element.RecId() });
                }
                catch (DbException exception)
                {
                    // A database error is shown, but the list is still refreshed below.
                    base.Alert(exception.Message, false, "仓储管理系统");
                }
                this.Q("#picking_print_list").Xcall("refresh", new object[0]);
            }
        }

        [Command("#mnu_add_remark")]
        private void AddRemarkToPick()
        {
            Element element = this.Q("#picking_print_list > tr:checked");
            if (element != null)
            {
                long pickId = element.RecId();
                // A zero id is skipped without any message.
                if (pickId.ToBool())
                {
                    if (this.AddPrintRemarkByBatch(pickId))
                    {
                        this.Q("#picking_print_list").Xcall("refresh", new object[0]);
                        base.Alert("添加打印备注成功", false, "仓储管理系统");
                    }
                    else
                    {
                        base.Alert("添加打印备注失败", false, "仓储管理系统");
                    }
                }
            }
        }

        private bool AddPrintRemarkByBatch(long pickId)
        {
            Dictionary<string, object> returnValue = new Dictionary<string, object>();
            // These entries configure the reason-selection dialog, and the chosen remark is read
            // back from the same dictionary under pick_remark.
            returnValue["show_mode"] = 1;
            returnValue["title"] = "打印备注";
            returnValue["type"] = 7;
            // Any result other than 1 counts as cancelled and is reported to the caller as
            // failure.
            if (this.DoModal<ReasonSelectWindow, Dictionary<string, object>>(null, returnValue, null) != 1)
            {
                return false;
            }
            object obj2 = returnValue["pick_remark"];
            // An empty remark writes nothing yet still returns true, so the caller reports
            // success.
            if (obj2.ToBool())
            {
                try
                {
                    DB.Exec("stockout_print_pick_add_remark_batch", new object[] { obj2, pickId });
                }
                catch (DbException exception)
                {
                    base.Alert(exception.Message, false, "仓储管理系统");
                    return false;
                }
            }
            return true;
        }
    }
}
