/*
 * Dialog windows for four areas: per-employee multi-level review rights, platform penalty overtime
 * records, refund detail export, and multi-goods box codes. Each window binds its list views to
 * named database procedures and reloads a list after changing data. Bulk operations send the
 * selected row ids to the database in one of two ways. One is to write JSON into sys_import_tmp
 * right before the procedure call that follows. The other is to turn the ids into a string with
 * DB.ImportArray and pass it as an argument. Edit dialogs are opened with DoModal and a parameter
 * dictionary, and the caller refreshes its list only when the dialog returns 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using System.CodeDom;
using System.Runtime.CompilerServices;

namespace RaldeRix.Control
{
    #region 权限设置

    /// <summary>
    /// Edits each selected employee's review levels as a bitmask, where level n is bit n. For
    /// example, checking levels 1 and 3 stores 2 + 8 = 10. The args dictionary must supply
    /// check_step, warehouse_id, owner_id and name.
    /// </summary>
    [Window(View = "setting/sys/employee_check_step.html", Title = "多级审核权限设置", Style = Style.WS_BORDER, Width = 1100, Height = 750)]
    public class EmployeeCheckStepWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Set once from args in OnLoad; passed to both the get and save procedures together with
        /// ownerId.
        /// </summary>
        private int warehouseId = 0;
        private int ownerId = 0;

        protected override void OnLoad()
        {
            // Hides the container of every level box whose value is above check_step, so with
            // check_step 3 only levels 1 to 3 stay visible.
            ForEach((e) =>
            {
                if (e.Attr("value").ToInteger() > args["check_step"].ToInteger())
                {
                    e.Parent.SetStyleAttr("display", "none");
                }
            }, "[name='check_level']");

            warehouseId = args["warehouse_id"].ToInteger();
            ownerId = args["owner_id"].ToInteger();
            Q("#setting_name").SetText(args["name"].ToString());
        }

        [MouseClick("#employee_list")]
        void OnClickEmployeeList()
        {
            // Loading only makes sense for at least one selected employee, so the method stops
            // early on an empty selection.
            var EmployeeIdList = Q("#employee_list").SelectedRowsId();
            int totalStep = 0;
            if (EmployeeIdList.Count == 0) return;
            // The selected ids are written to the import table first, and
            // hr_employee_check_step_get runs right after that write.
            DB.Exec("sys_import_tmp", JSON.Stringify(EmployeeIdList));
            var rows = DB.Rows("hr_employee_check_step_get", warehouseId, ownerId);
            // Clears every level box before the stored mask is applied, so a mixed selection ends
            // with nothing checked.
            S("[name='check_level']").SetState(0, ElementState.STATE_CHECKED);
            for (int i = 0; i < rows.Count; i++)
            {
                // If any returned row's mask differs from the first row's, the method returns and
                // leaves all boxes cleared. Only a common mask is shown.
                if (rows[0]["check_step"].ToInteger() != rows[i]["check_step"].ToInteger())
                {
                    return;
                }
                totalStep = rows[i]["check_step"].ToInteger();
            }
            // Decodes bits 1 to 5 only, also capped at check_step. With mask 10 and check_step 5,
            // 10 & 2 and 10 & 8 are non-zero, so levels 1 and 3 are checked.
            for (var i = 1; i < 6; i++)
            {
                if (((totalStep & (1 << i)) != 0) && (i <= args["check_step"].ToInteger()))
                {
                    Q("[name='check_level'][value='" + i + "']").SetState(ElementState.STATE_CHECKED);
                }
            }
        }

        [ButtonStateChanged("[name='check_level']")]
        void OnChangedCheckLeve()
        {
            // Every checked employee row gets the same mask, rebuilt from the current state of all
            // level boxes.
            Q("#employee_list").ForEach((e) =>
            {
                var totalStep = 0;
                ForEach((el) =>
                {
                    var val = el.Attr("value").ToInteger();
                    var state = el.GetState(ElementState.STATE_CHECKED);
                    // Levels above check_step are hidden, and they are also excluded here even if
                    // still checked, so they never enter the saved mask.
                    if (state == true && val <= args["check_step"].ToInteger())
                    {
                        totalStep += 1 << val;
                    }
                }, "[name='check_level']");
                // The mask is stored on the row and the row is flagged as changed, and that stored
                // value is what OnClickSave later reads.
                e.SetData("check_step", totalStep).SetAttr("changed", 1, true);
            }, "tr:checked");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var detailParams = new List<object>();
            Q("#employee_list").ForEach((e) =>
            {
                // Each entry is a triple of row id, stored mask and a constant 0. A checked row
                // without stored data sends a mask of 0.
                detailParams.Add(new object[] {
                    e.RecId(),
                    e.GetData("check_step", 0),
                    0});
            }, "tr:checked");

            if (detailParams.Count == 0)
            {
                Alert("请选择员工！");
                return;
            }
            // The rows go into the import table first, and hr_employee_check_step_save is called
            // right after with the warehouse and owner.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            DB.Exec("hr_employee_check_step_save", warehouseId, ownerId);
            Alert("保存成功");
        }
    }
    #endregion 权限设置

    #region 惩罚管理

    /// <summary>
    /// Lists platform overtime records and opens PlatformOvertimeSettingWindow to add or edit them.
    /// Any error list window it opened is closed on unload.
    /// </summary>
    [Window(View = "setting/sys/check_platform_overtime.html", Title = "维护平台罚款时间", Style = Style.WS_BORDER, Width = 800, Height = 450)]
    public class CheckPlatformOvertimeWindow : BaseWindow<int>
    {
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            Q("#overtime_list").DbBind("platform_overtime_query");
        }

        [Click("#btn_add")]
        void OnClickAdd()
        {
            Dictionary<string, dynamic> param = new Dictionary<string, dynamic>();
            // The value -998 makes the edit dialog start with no platform selected, and rec_id 0
            // makes its save do an insert.
            param["platform_id"] = -998;
            param["rec_id"] = 0;
            var rv = DoModal<PlatformOvertimeSettingWindow, Dictionary<string, dynamic>>(null, param);
            if (rv == 1)
            {
                Q("#overtime_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Ends an error list dialog still left open from a delete. A DbException raised while
        /// ending it is ignored, and the reference is cleared in all cases.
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
            catch (DbException)
            {

            }
            errorWin = null;
        }

        [Click("#btn_modify")]
        [DblClickTR("#overtime_list")]
        void OnClickModify()
        {
            var tr = Q("#overtime_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择平台");
                return;
            }
            var param = new Dictionary<string, dynamic>();
            // The overtime, platform and remark values are passed so the dialog can prefill its
            // fields and later compare them to detect edits.
            var overtime = tr.GetData("overtime", string.Empty).ToDecimal();
            var platformId = tr.GetData("platform_id", 0);
            param["platform_id"] = platformId;
            param["overtime"] = overtime;
            param["remark"] = tr.Q("[field='remark']").StringValue;
            param["rec_id"] = tr.RecId();
            var rv = DoModal<PlatformOvertimeSettingWindow, Dictionary<string, dynamic>>(null, param);
            if (rv == 1)
            {
                Q("#overtime_list").Xcall("refresh");
            }
        }

        [Click("#btn_delete")]
        void OnClickDelete()
        {
            var recIdList = Q("#overtime_list").SelectedRowsId();
            if (recIdList.Count == 0)
            {
                Alert("请选择要删除的平台");
                return;
            }
            if (!Confirm("确定要删除所选择的平台？"))
            {
                return;
            }
            // The selected ids are turned into a single string argument for the delete procedure.
            string whereClause = DB.ImportArray(recIdList);
            try
            {
                // Any returned rows are per-platform failure reasons. They are shown in an error
                // list keyed by platform_id, and the list is refreshed whether or not there were
                // failures.
                var rows = DB.Rows("platform_overtime_delete", whereClause);
                if (rows != null && rows.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "平台删除失败原因列表",
                        Key = "platform_id",
                        Head = new TupleList { { "error", "失败原因" } },
                        Rows = rows
                    });
                    Q("#overtime_list").Xcall("refresh");
                    return;
                }
                else
                {
                    Q("#overtime_list").Xcall("refresh");
                    Alert("删除成功");
                }
            }
            catch (DbException e)
            {
                ShowException(e.Message);
            }
        }
    }

    /// <summary>
    /// Add or edit form for one overtime record. It handles three cases of args platform_id: -998
    /// for add, -999 for the default row of unassigned platforms, and a real platform id.
    /// </summary>
    [Window(View = "setting/sys/platform_overtime_setting.html", Title = "编辑平台罚款时间", Style = Style.WS_BORDER, Width = 600, Height = 300)]
    public class PlatformOvertimeSettingWindow : BaseWindow<Dictionary<string, object>>
    {
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            var platformId = args["platform_id"].ToInteger();
            if (platformId == -998)
            {
                Q("#platform_id").SetValue(-998);
            }
            // The -999 option is inserted at index 1 of the dropdown and the field is disabled, so
            // only overtime and remark can be changed.
            if (platformId == -999)  //未维护平台时，默认的option项
            {
                Q("#platform_id > popup").Insert(new Element("option", "未维护平台").SetAttr("value", -999), 1);
                Q("#platform_id").SetValue(-999).SetState(ElementState.STATE_DISABLED);
                Q("#overtime").SetText(args["overtime"].ToInteger());
                Q("#remark").SetText(args["remark"].ToString());
            }
            else
            {
                // In add mode (-998) the overtime and remark fields stay empty.
                if (platformId != -998)
                {
                    Q("#platform_id").SetValue(platformId);
                    Q("#overtime").SetText(args["overtime"].ToInteger());
                    Q("#remark").SetText(args["remark"].ToString());
                }
            }
        }

        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException)
            {

            }
            errorWin = null;
        }

        [Click("#btn_save")]
        void OnBtnSave()
        {
            string overtime = Q("#overtime").StringValue;
            if (string.IsNullOrEmpty(overtime))
            {
                Alert("请填写平台罚款时间");
                return;
            }

            // Save is refused while the dropdown still holds the -998 add-mode value.
            int platformId = (int)Q("[qp='platform_id']").GetValue();
            if (platformId == -998)
            {
                Alert("请选择平台");
                return;
            }
            string remark = Q("#remark").StringValue;

            // Writes only if something differs from the args. In add mode the platform id always
            // differs from -998, so the short-circuit never reads the overtime or remark keys the
            // caller did not set. With nothing changed, the dialog still reports success and
            // closes.
            if (args["platform_id"].ToInteger() != platformId || args["overtime"].ToString() != overtime || args["remark"].ToString() != remark)
            {
                try
                {
                    // A rec_id of 0 means insert, and any other value updates that record.
                    if (args["rec_id"].ToInteger() == 0)
                    {
                        DB.Exec("platform_overtime_insert", platformId, overtime, remark);
                    }
                    else
                    {
                        int recId = args["rec_id"].ToInteger();
                        DB.Exec("platform_overtime_update", recId, platformId, overtime, remark);
                    }
                }
                catch (DbException e)
                {
                    // A violation of the platform_id unique index is mapped to a message saying
                    // the platform already has an overtime time set.
                    ShowException(e, new Dictionary<string, string> { 
                        {"UX_platform_overtime_platform_id", "该平台已维护超时罚款时间，无需重新添加"},});
                    return;
                }
            }
            Alert("保存成功");
            EndDialog(1);
        }
    }

    #endregion 惩罚管理

    #region 退货管理

    /// <summary>
    /// Searches refund details with three extra property columns whose headers come from
    /// configuration, and exports the list.
    /// </summary>
    [Window(Title = "导出退换单明细", View = "orders/sales/refund_detail_export.html", Style = Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZE, Width = 1280, Height = 768)]
    public class ExportRefundDetailWindow : BaseWindow<object>
    {
        private Dictionary<string, string> SalesRefundPropHeaders;
        protected override void OnLoad()
        {
            // Headers for prop1 to prop3 are read from sales_refund_prop1 to sales_refund_prop3,
            // with an empty string as the default. The list is attached with them before the first
            // search runs.
            SalesRefundPropHeaders = new Dictionary<string, string>();
            for (var i = 1; i <= 3; i++)
            {
                SalesRefundPropHeaders["prop" + i] = Cache.GetCfg("sales_refund_prop" + i, String.Empty);
            }
            Q("#refund_detail_list").Xcall("attach2", "sales_refund_query", SalesRefundPropHeaders);
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Adds export_detail = 1 to the filter fields marked qp in the flat bar.
            var where = this.ToQueryParam(".flat_bar", new Dictionary<string, dynamic>() { { "export_detail", 1 } }, "[qp]");
            Q("#refund_detail_list").DbPageBind2("sales_refund_detail_query", SalesRefundPropHeaders, where);
        }

        [Click("#btn_sales_refund_detail_export")]
        void OnExport()
        {
            ExportListView("#refund_detail_list");
        }

        [MouseClick("#btn_search_by_logistics_nos")]
        void OnClickSearchByLogisticsNos()
        {
            Dictionary<string, dynamic> searchArgs = new Dictionary<string, dynamic>();
            searchArgs["column_name"] = "物流单号";
            // The modal dialog gets searchArgs by reference, and params_list is read back from
            // that same dictionary when it returns 1.
            var params_list = DoModal<ExcelColumnImportWindow, Dictionary<string, dynamic>>(null, searchArgs);
            if (params_list == 1)
            {
                // The imported logistics numbers are written to the import table first, then the
                // query runs with more_logistics_no = 1.
                DB.Exec("sys_import_tmp", JSON.Stringify(searchArgs["params_list"]));
                Q("#refund_detail_list").DbPageBind("sales_refund_detail_query", this.ToQueryParam(".flat_bar", new Dictionary<string, dynamic>() { { "more_logistics_no", 1 }, { "export_detail", 1 } }, "[qp]"));

            }
        }
    }
    #endregion 退货管理

    #region 多货品箱码

    /// <summary>
    /// Lists box codes that hold several goods. It can enable, disable, import, print and edit
    /// them, and the bottom tabs show the selected code's goods and log.
    /// </summary>
    [Window(View = "goods/goods_boxcode/goods_boxcode_more_goods.html", Title = "多货品箱码", Style = Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 700, Height = 350)]
    class GoodsBoxCodeMoreGoodsWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_disabled")]
        void OnClickDisabled()
        {
            var boxCodeIdList = Q("#more_goods_boxcode_list").SelectedRowsId();
            if (boxCodeIdList.Count == 0)
            {
                Alert("请选择要停用的箱码");
                return;
            }
            if (!Confirm("确认停用选中的箱码么？"))
            {
                return;
            }
            string whereClause = DB.ImportArray(boxCodeIdList);
            // The same procedure serves both actions: flag 1 disables here and flag 0 enables in
            // OnClickEnabled.
            DB.Exec("goods_boxcode_more_boxcode_is_disabled", whereClause, 1);
            Q("#more_goods_boxcode_list").Xcall("refresh");
            Alert("停用成功");
        }

        [Click("[import_code='goods_boxcode_more_goods'] button")]
        void OnClickImportMoreGoodsBoxcode()
        {
            // The import returns either a dictionary carrying an error message or a number, where
            // 0 means the import failed.
            var rv = Q("[import_code='goods_boxcode_more_goods']").Xcall("import", 0);
            if (rv is Dictionary<string, dynamic>)
            {
                Alert(((Dictionary<string, dynamic>)rv)["error"]);
                return;
            }
            if (rv.ToInteger() == 0)
            {
                Alert("导入失败");
                return;
            }
            Q("#more_goods_boxcode_list").Xcall("refresh");
        }

        [Click("#btn_export_detail")]
        void OnClickExportDetail()
        {
            DoModal("GoodsBoxCodeMoreGoodsDetailExportWindow");
        }

        [Click("#btn_more_goods_boxcode_print")]
        void OnClickMoreGoodsBoxcodePrint()
        {
            var boxCodeIdList = Q("#more_goods_boxcode_list").SelectedRowsId();
            if (boxCodeIdList.Count == 0)
            {
                Alert("请选择要打印的多货品箱码");
                return;
            }
            DoModal<GoodsBoxcodeMoreGoodsPrintWindow, List<long>>(null, boxCodeIdList);
        }

        [Click("#btn_enabled")]
        void OnClickEnabled()
        {
            var boxCodeIdList = Q("#more_goods_boxcode_list").SelectedRowsId();
            if (boxCodeIdList.Count == 0)
            {
                Alert("请选择要启用的箱码");
                return;
            }
            if (!Confirm("确认启用选中的箱码么？"))
            {
                return;
            }
            string whereClause = DB.ImportArray(boxCodeIdList);
            DB.Exec("goods_boxcode_more_boxcode_is_disabled", whereClause, 0);
            Q("#more_goods_boxcode_list").Xcall("refresh");
            Alert("启用成功");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string where = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#more_goods_boxcode_list").DbPageBind("goods_boxcode_more_goods_query",
                where);
        }

        [ClickTR("#more_goods_boxcode_list")]
        void OnClickTrMoreGoodsBoxcodeList()
        {
            var selectedTr = Q("#more_goods_boxcode_list > tr:checked");
            if (selectedTr == null)
            {
                return;
            }
            // The bottom tabs are bound for the checked row's id, and OnBindTab fills only the tab
            // named in the callback.
            BindTab("#bottom_tabs", OnBindTab, (int)selectedTr.RecId());
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            // Switching tabs reruns the row-click binding, so a newly opened tab loads for the
            // current row.
            OnClickTrMoreGoodsBoxcodeList();
        }

        void OnBindTab(String name, Element el, int boxcodeId)
        {
            // Tab names other than boxcode_goods and boxcode_log load nothing.
            switch (name)
            {
                case "boxcode_goods":
                    el.Q("#boxcode_goods_list").DbBind("goods_boxcode_detail_get", boxcodeId);
                    break;
                case "boxcode_log":
                    el.Q("#boxcode_log_list").DbBind("goods_boxcode_log_search", boxcodeId);
                    break;
            }
        }

        [Click("#btn_modify")]
        [DblClickTR("#more_goods_boxcode_list")]
        void OnClickModify()
        {
            Dictionary<string, dynamic> parms = new Dictionary<string, dynamic>();
            // Type 1 opens the add window in edit mode with boxcode_id; OnClickAdd uses type 0
            // without an id. Nothing happens when no row is checked.
            parms["type"] = 1;
            var selected = Q("#more_goods_boxcode_list > tr:checked");
            if (selected != null)
            {
                parms["boxcode_id"] = selected.RecId();
                if (DoModal<GoodsBoxCodeMoreGoodsAddWindow, Dictionary<string, dynamic>>(null, parms) != 1) return;
                Q("#more_goods_boxcode_list").Xcall("refresh");
            }
        }

        [Click("#btn_add")]
        void OnClickAdd()
        {
            Dictionary<string, dynamic> paras = new Dictionary<string, dynamic>();
            paras["type"] = 0;
            if (DoModal<GoodsBoxCodeMoreGoodsAddWindow, Dictionary<string, dynamic>>(null, paras) != 1) return;
            Q("#more_goods_boxcode_list").Xcall("refresh");
        }
    }

    /// <summary>
    /// Paged search over box code goods details, run once on load and again on each search click,
    /// with export of the list view.
    /// </summary>
    [Window(View = "goods/goods_boxcode/goods_boxcode_more_goods_detail.html", Title = "箱码明细导出", Style = Style.WS_SYSMENU | Style.WS_BORDER, Width = 1024, Height = 600)]
    class GoodsBoxCodeMoreGoodsDetailExportWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string where = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#boxcode_goods_detail_list").DbPageBind("goods_boxcode_more_goods_detail", where);
        }

        [Click("#btn_export")]
        void OnClickBtnExport()
        {
            ExportListView("#boxcode_goods_detail_list", false);
        }
    }
    #endregion 多货品箱码
}
