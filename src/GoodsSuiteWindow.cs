/*
 * Lists suites in a paged table and runs bulk actions on the selected rows. OnLoad labels the six
 * custom property columns from cached config, keeps the same labels in suiteCustHeaders for the
 * paged bind, attaches the two bottom-tab lists and runs a first search. Selecting a row or
 * switching tabs rebinds the active bottom tab through OnBindTab, using that row's suite, goods
 * and spec ids. Flag, enable and disable first import the selected ids through sys_import_tmp and
 * then call their procedure without passing the ids again, while delete sends its ids directly.
 * New and modify open GoodsSuiteEditWindow and act only on a result of 1.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "goods/goods_suite/goods_suite.html", Style = Style.WS_DLGFRAME | Style.WS_POPUPWINDOW, Title = "组合装列表", Width = 900, Height = 600)]
    class GoodsSuiteWindow : BaseWindow<object>
    {
        /// <summary>
        /// When set, UnLoad ends it as a dialog with result 1 and then clears it.
        /// </summary>
        Window errorWin = null;
        /// <summary>
        /// Maps prop1 to prop6 to their configured labels and is passed to every paged bind of
        /// #suite_list.
        /// </summary>
        private Dictionary<string, string> suiteCustHeaders;

        override protected void OnLoad()
        {
            suiteCustHeaders = new Dictionary<string, string>();
            for (int i = 1; i <= 6; i++)
            {
                Q("#prop" + i.ToString()).SetText(Cache.GetCfg("goods_suite_prop" + i.ToString(), String.Empty), true);
                suiteCustHeaders["prop" + i.ToString()] = Cache.GetCfg("goods_suite_prop" + i.ToString(), String.Empty);
            }
            Q("#suite_log_list").Xcall("attach", "goods_log_by_specid");
            Q("#goods_spec_list").Xcall("attach", "goods_suite_detail");
            OnClickSearch();
        }

        [GotFocus(".more_search [delay_fill]")]
        private void OnLoadSuiteProp(Element e)
        {
            e.FillDelay(90 + e.AttrInt("src", 0));
        }

        private void UnLoad()
        {
            // A DbException while ending the dialog is swallowed, so both fields are still cleared
            // afterwards.
            try
            {
                if (this.errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException) { }
            errorWin = null;
            suiteCustHeaders = null;
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects the [qp] inputs inside .flat_bar into query parameters for
            // goods_suite_query.
            string queryParams = ToQueryParam(".flat_bar", "[qp]");
            Q("#suite_list").DbPageBind2("goods_suite_query", suiteCustHeaders, queryParams);
        }

        /// <summary>
        /// 导出所选单据明细
        /// </summary>
        [Click("#btn_export")]
        private void OnExportSuite()
        {
            // Exports through the goods_suite_detail_export query.
            ExportBySQL("goods_suite_detail_export");
        }

        [ClickTR("#suite_list")]
        private void OnSelectSuiteList()
        {
            // Runs on a row click and on every tab switch; with no checked row it returns and
            // leaves the tabs as they are.
            Element row = Q("#suite_list > tr:checked");
            if (row == null) return;//没有选中行时
            long suiteID = row.RecId();
            int specId = row.GetData("spec_id", 0);
            int goodsId = row.GetData("goods_id", 0);
            // BindTab gets OnBindTab plus suiteID, goodsId and specId in that order; OnBindTab
            // takes the tab name and element first and then these three, so both orders must
            // match.
            base.BindTab("#bottom_tabs", new Action<string, Element, long, int, int>(OnBindTab), suiteID, goodsId, specId);
            // flag_id defaults to 0 when the row carries no such data.
            int flag_id = row.GetData("flag_id", 0);
            Q("#suite_flag").SetValue(flag_id);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnSelectSuiteList();
        }

        private void OnBindTab(string name, Element el, long suiteID, int goodsId, int specId)
        {
            switch (name)
            {
                // The spec tab is keyed by the suite id and the log tab by the goods and spec ids;
                // any other tab name binds nothing.
                case "goods_spec": Q("#goods_spec_list").DbBind("goods_suite_detail", suiteID); break;
                case "suite_log": Q("#suite_log_list").DbBind("goods_log_by_specid", goodsId, specId); break;
            }
        }

        #region 组合装操作相关
        [Click("#btn_del")]
        [Command("#mnu_del")]
        private void OnClickDelSuite()
        {
            List<long> ids = Q("#suite_list").SelectedRowsId();
            if (ids.Count == 0) { Alert("请选择要删除的组合装"); return; }
            if (!Confirm("确定要删除所选择的组合装吗？"))
            {
                return;
            }
            // The ids are packed by DB.ImportArray and passed directly to goods_suite_delete, and
            // then the whole list is refreshed.
            string json = DB.ImportArray(ids);
            DB.Exec("goods_suite_delete", json);
            Q("#suite_list").Xcall("refresh");
        }

        [Command("#mnu_new")]
        [Click("#btn_new")]
        private void OnBtnNew()
        {
            // An id of 0 opens the editor for a new suite.
            int rec = DoModal<GoodsSuiteEditWindow, int>(null, 0, null);
            if (rec == 1)
            {
                Q("#suite_list").Xcall("refresh");
            }
        }

        [Command("#mnu_modify")]
        [Click("#btn_chg")]
        [DblClickTR("#suite_list > tr")]
        private void OnBtnChg()
        {
            Element row = Q("#suite_list >tr:checked");
            if (row == null)
            {
                Alert("请选择要修改的组合装");
                return;
            }
            int id = row.RecId().ToInteger();
            int rec = DoModal<GoodsSuiteEditWindow, int>(null, id, null);
            if (rec == 1)
            {
                // After a saved edit only this row is rebound from goods_suite_info, with suite_id
                // and goods_suite_query passed to Bind.
                Row resultMap = DB.Row("goods_suite_info", id);
                row.Bind((Row)resultMap, "suite_id", "goods_suite_query");
            }
        }

        /// <summary>
        /// 绑定editdrop或li
        /// 设单品标记
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#suite_flag")]
        [Command("#mnu_chg_flag li")]
        private void OnChgSuiteFlag(Element e)
        {
            if (e.TagName != "li")//直接SetValue或者Value changed都会到这里
            {
                // On the select, choosing an option that carries unuse resets the value to 0 and
                // returns before any database call.
                if (e.Q("option:checked").AttrExists("unuse"))
                {
                    e.SetValue(0);//未启用时不能选，回到空
                    return;
                }
            }
            // A menu item supplies its value attribute as an int, 0 if it has none; the select
            // supplies its current value.
            Object val = (e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue());
            List<long> ids = Q("#suite_list").SelectedRowsId();
            if (ids.Count == 0) { Alert("请选择货品"); return; }
            if (!Confirm("确定要修改所选组合装标记吗？")) { return; }
            // The ids are imported first, and goods_suite_chg_flag then receives only the new flag
            // value.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("goods_suite_chg_flag", val);

            // Only the selected rows are rebound through goods_suite_cur_select; the rest of the
            // page is not reloaded.
            RebindSelected("#suite_list", "goods_suite_cur_select", "suite_id", "goods_suite_query");

        }

        [Click("#btn_enabled")]
        [Command("#mnu_enabled")]
        private void OnSuiteEnabled(Element e)
        {
            List<long> ids = Q("#suite_list").SelectedRowsId();
            if (ids.Count == 0) { Alert("请选择要启用的组合装"); return; }
            if (!Confirm("确认启用选中的组合装么？"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            // Any rows returned by goods_suite_enabled are failures; an empty set means every
            // selected suite was enabled.
            RowSet errors = DB.Rows("goods_suite_enabled");
            if (errors.Count > 0)
            {
                // Failures are listed with their merchant code and reason, keyed by suite_id.
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "组合装启用失败原因",
                    Key = "suite_id",
                    Head = new TupleList { { "spec_no", "组合装商家编码" }, { "error", "错误原因" } },
                    Rows = errors,
                });
            }
            else
            {
                Alert("启用成功");
            }
            // The selected rows are rebound on both outcomes, so partly successful batches also
            // show their new state.
            RebindSelected("#suite_list", "goods_suite_cur_select", "suite_id", "goods_suite_query");
        }

        [Click("#btn_disabled")]
        [Command("#mnu_disabled")]
        private void OnSuiteDisabled(Element e)
        {
            List<long> ids = Q("#suite_list").SelectedRowsId();
            if (ids.Count == 0) { Alert("请选择要停用的组合装"); return; }
            if (!Confirm("确认停用选中的组合装么？"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));

            // Same flow as enabling: rows returned are failures, and an empty set reports success.
            RowSet errors = DB.Rows("goods_suite_disabled");
            if (errors.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "组合装停用失败原因",
                    Key = "suite_id",
                    Head = new TupleList { { "spec_no", "组合装商家编码" }, { "error", "错误原因" } },
                    Rows = errors,
                });
            }
            else
            {
                Alert("停用成功");
            }
            // The rebind runs whether or not some suites failed.
            RebindSelected("#suite_list", "goods_suite_cur_select", "suite_id", "goods_suite_query");
        }

        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // Opens the flag editor with 19 as its argument, then refreshes both the flag select
            // and the flag menu whatever the editor returns.
            DoModal<FlagWindow, int>(null, 19, null);
            Q("#suite_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);//刷新时要关闭menu
        }
        #endregion

    }

}
