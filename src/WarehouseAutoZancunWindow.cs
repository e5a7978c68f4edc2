/*
 * Lists automated-storage staging positions and their zone links. It can search them, create or
 * edit a link in WarehouseAutoPositionNewWindow, show a log tab for the checked row, and enable or
 * disable the selected links. Enable and disable send the selected ids as JSON through
 * sys_import_tmp and then call a procedure that returns error rows. The results are shown, and the
 * selected rows are rebound in both cases.
 */
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using System;

namespace RaldeRix.Control
{
    /// <summary>
    /// 自动化仓储暂存区关联
    /// </summary>
    [Window(View = "stock/stock_warehouse_auto_mgr/warehouse_auto_zancun.html", Title = "自动化仓储暂存货位",
                  Style = Style.WS_THICKFRAME | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_OVERLAPPEDWINDOW,
                  Width = 1024, Height = 768)]
    class WarehouseAutoZancunWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The log list is attached before the first search runs.
            Q("#log_list").Xcall("attach", "warehouse_auto_zancun_log");
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            String sp = ToQueryParam(".flat_bar");
            Q("#position_info").DbPageBind("warehouse_auto_position_query", sp);
        }     

        [Click("#btn_new_goods_barcode")]
        void OnClickNewGoodsBarCode()
        {
            // Passing 0 opens the dialog in new mode. The list refreshes only when the dialog
            // closes with IDOK after a successful save.
            if (this.DoModal<WarehouseAutoPositionNewWindow, int>(null, 0) == IDOK)
            {
                Q("#position_info").Xcall("refresh");
            }
        }

        [Click("#btn_chg_goods_barcode"), DblClickTR("#goods_barcode_info")]
        void OnClickChgGoodsBarCode()
        {
            var el = Q("#position_info >tr:checked");
            if (el == null)
            {
                this.Alert("请选择要修改的关联货区！");
                return;
            }
            // RecId is narrowed to int because the dialog takes an int argument, and any nonzero
            // value opens it in edit mode.
            int recId = (int)el.RecId();

            if (this.DoModal<WarehouseAutoPositionNewWindow, int>(null, recId) == IDOK)
            {
                // Only the edited row is re-read, not the whole list.
                el.Bind("warehouse_auto_zancun_by_recid", recId);
            }
        }

        [ClickTR("#position_info")]
        void OnClickPositionInfo()
        {
            var el = Q("#position_info>tr:checked");
            if (el == null) return;
            long recId = el.RecId();
            BindTab("#bottom_tabs", new Action<string, Element, long>(OnBindTab), recId);
        }

        /// <summary>
        /// Only the "log" tab is handled; other tab names bind nothing.
        /// </summary>
        void OnBindTab(string name, Element el, long recId)
        {
            switch (name)
            {
                case "log":
                    el.Q("#log_list").DbBind("warehouse_auto_zancun_log", recId);
                    break;
            }
        }

        [Click("#btn_enabled")]
        void OnSuiteEnabled(Element e)
        {
            var automatic = Q("#position_info").SelectedRowsId(false);
            if (automatic.Count == 0)
            {
                Alert("请选择要启用的关联货区");
                return;
            }

            if (!Confirm("确认启用选中的关联货区么？")) return;

            DB.Exec("sys_import_tmp", JSON.Stringify(automatic));
            var errRows = DB.Rows("warehouse_auto_zancun_enabled");

            if (errRows.Count > 0)
            {
                // The error window is not kept in a field here, so this class does not close it on
                // unload.
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "关联货区启用失败原因",
                    Key = "rec_id",
                    Head = new TupleList { { "zone_no", "关联货区编号" }, { "error", "错误原因" } },
                    Rows = errRows
                });
            }
            else
            {
                Alert("启用成功");
            }
            // Runs after both success and errors, so the selected rows are refreshed from the
            // database either way.
            RebindSelected("#position_info", "warehouse_auto_position_cur_select",
                "rec_id", "warehouse_auto_position_query", true);
        }

        [Click("#btn_disabled")]
        void OnSuiteDisabled(Element e)
        {
            var automatic = Q("#position_info").SelectedRowsId(false);
            if (automatic.Count == 0)
            {
                Alert("请选择要停用的关联货区");
                return;
            }

            if (!Confirm("确认停用选中的关联货区么？")) return;

            // As with enabling, the selected ids reach the disable procedure only through this
            // call.
            DB.Exec("sys_import_tmp", JSON.Stringify(automatic));
            var errRows = DB.Rows("warehouse_auto_zancun_disabled");

            if (errRows.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "关联货区停用失败原因",
                    Key = "rec_id",
                    Head = new TupleList { { "zone_no", "关联货区编号" }, { "error", "错误原因" } },
                    Rows = errRows
                });
            }
            else
            {
                Alert("停用成功");
            }
            RebindSelected("#position_info", "warehouse_auto_position_cur_select",
               "rec_id", "warehouse_auto_position_query", true);
        }
       
    }
}
