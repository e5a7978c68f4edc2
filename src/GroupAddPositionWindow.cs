/*
 * Edits the set of positions in a warehouse position group. The args dictionary supplies group_id,
 * group_no and group_name. #group_pos_list holds the group's positions, loaded with
 * cfg_warehouse_group_detail_get_by_groupid. #zone_pos_list holds search results from
 * cfg_warehouse_position_query, filtered by the .flat_bar inputs marked [qp]. The add, remove,
 * clear, bulk-search and local-import handlers change only the rows on screen and use a row lookup
 * to avoid adding a position twice. The database is written only when save sends every row id in
 * the group list.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 分组添加货位
    /// </summary>
    [Window(View = "setting/basic/position/group_add_pos.html", Title = "分组添加货位", Width = 1024, Height = 768,
        Style = Style.WS_CAPTION | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME | Style.WS_SYSMENU | Style.WS_BORDER)]
    class GroupAddPositionWindow : BaseWindow<Dictionary<string, object>>
    {
        #region 注解绑定事件
        /// <summary>
        /// Refers to the last error list window that was opened; it is assigned only by save, when
        /// some positions fail.
        /// </summary>
        private ErrorListWindow errorWin;


        protected override void OnLoad()
        {

            Q("#edt_no").SetValue(args["group_no"], true);
            Q("#edt_name").SetValue(args["group_name"], true);
            Q("#group_pos_list").DbPageBind("cfg_warehouse_group_detail_get_by_groupid",
                new object[] { args["group_id"].ToInteger() });
            Q("#zone_pos_list").Xcall("attach", "cfg_warehouse_position_query");
            ShowWindow(SW_MAXIMIZE);

            // The search at the end fills the right-hand list with the current filter as soon as
            // the window opens.
            OnClickSearch();

        }

        //保存
        [Click("#btn_save")]
        void OnClickSave()
        {
            //货位保存按钮
            int groupId = args["group_id"].ToInteger();
            // Every row id on screen is sent, including rows added since the last load, not only
            // the changes.
            List<Int64> importDetailIds = Q("#group_pos_list").AllRowsId();
            string values = DB.ImportArray(importDetailIds);
            // The returned rows are the positions that failed; an empty set means all were saved.
            RowSet warErrorList = DB.Rows("cfg_warehouse_group_detail_set", values, groupId);
            // Reloading after the save makes the list show what the database now holds for the
            // group.
            Q("#group_pos_list").DbPageBind("cfg_warehouse_group_detail_get_by_groupid",
                new object[] { args["group_id"].ToInteger() });
            if (warErrorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "未保存成功的货位",
                    Key = "position_id",
                    Head = new TupleList
                    {
                        {"position_no", "货位编号"},
                        {"error", "错误原因"}
                    },
                    Rows = warErrorList
                });
            }
            // The success message is set even when the error list was shown above.
            Q("#txt_message").SetValue("保存成功",true);
        }

        //添加货位
        [Click("#pos_add"), Command("#mnu_pos_add")]
        void OnClickAddPosition()
        {
            List<Int64> zoneSelections = Q("#zone_pos_list").SelectedRowsId(false);
            foreach (Int64 zoneSelection in zoneSelections)
            {
                int positionId = zoneSelection.ToInteger();
                Element sourcePosition = Q(string.Format("#zone_pos_list> tr[rec_id={0}]", positionId));
                Element targetPosition = Q(string.Format("#group_pos_list> tr[rec_id={0}]", positionId));
                // A position whose rec_id is already in the group list is skipped, so adding it
                // twice leaves one row.
                if (targetPosition == null)
                {
                    sourcePosition.Clone().AppendTo(Q("#group_pos_list"), true);
                }
            }
            Q("#txt_message").SetValue(string.Empty,true);
        }

        //通过双击来添加货位
        [DblClickTR("#zone_pos_list > tr:not(.header)")]
        void OnDbClickAddPosition()
        {
            // The checked row is used rather than the clicked element; the method returns if no
            // row is checked.
            Element zonePosSelection = Q("#zone_pos_list > tr:checked");
            if (zonePosSelection == null)
            {
                return;
            }
            int position = zonePosSelection.RecId().ToInteger();
            Element groupPosSelection = Q(string.Format("#group_pos_list > tr[rec_id={0}]", position));
            if (groupPosSelection == null)
            {
                zonePosSelection.Clone().AppendTo(Q("#group_pos_list"), true);
            }
            Q("#txt_message").SetValue(string.Empty,true);
        }

        //全选
        [Click("#pos_add_all")]
        void OnClickAddPosAll()
        {
            if (!Confirm("确定要添加右边列表中的所有货位吗？", "旺店通WMS"))
            {
                return;
            }
            //全部添加
            string qp = ToQueryParam(".flat_bar", "[qp]");
            // This adds to the group list every position matching the current filters, not only
            // the visible page of the search list; the positions it held already are kept.
            List<Element> groupPositions = new List<Element>();
            // Clones are taken first because the bind on the next line replaces the list's rows.
            Q("#group_pos_list").ForEach(element => groupPositions.Add(element.Clone()), "tr:not(.header)");
            Q("#group_pos_list").DbPageBind("cfg_warehouse_position_query", qp);
            foreach (Element groupPosition in groupPositions)
            {
                // Only earlier rows whose rec_id is not in the newly bound result are appended
                // again, so no position appears twice.
                if (Q(string.Format("#group_pos_list> tr[rec_id={0}]", groupPosition.RecId())) == null)
                {
                    groupPosition.AppendTo(Q("#group_pos_list"), true);
                }
            }
            Q("#txt_message").SetValue(string.Empty,true);
        }
        //删除货位
        [Click("#btn_rm_pos")]
        void OnClickRmPos()
        {
            List<long> groupSelections = Q("#group_pos_list").SelectedRowsId(false);
            foreach (long groupSelection in groupSelections)
            {
                int positionId = groupSelection.ToInteger();
                Element de = Q(string.Format("#group_pos_list > tr[rec_id={0}]", positionId));
                // Rows are removed from the view only; the group in the database changes at the
                // next save.
                de.Destroy(true);
            }
            Q("#txt_message").SetValue(string.Empty,true);
        }

        //全部删除
        [Click("#btn_rm_pos_all")]
        void OnClickRmPosAll()
        {
            if (!Confirm("确定要删除所有的分组货位吗？", "旺店通WMS"))
            {
                return;
            }
            // Clearing is not persisted until save, which would then send an empty id list.
            Q("#group_pos_list").ListViewClear();
            Q("#txt_message").SetValue(string.Empty,true);
        }
        /// <summary>
        /// Changing the warehouse reruns the search with the new filter.
        /// </summary>
        [SelectChanged("#sel_warelist")]
        void SelectChangeWare()
        {
            OnClickSearch();
        }

        /// <summary>
        /// Changing the owner reruns the search with the new filter.
        /// </summary>
        [SelectChanged("#sel_ownerlist")]
        void SelectChangeOwner()
        {
            OnClickSearch();
        }

        //模糊搜索
        [Click("#btn_search")]
        void OnClickSearch()
        {
            string param = ToQueryParam(".flat_bar", "[qp]");
            Q("#zone_pos_list").DbPageBind("cfg_warehouse_position_query", param);
        }
        //批量搜索
        [MouseClick("#btn_search_by_position")]
        void OnClickSearchByPosition()
        {
            int warehouseId = Q("#sel_warelist").GetValue().ToInteger();
            // A value below zero is treated as no warehouse chosen.
            if (warehouseId < 0)
            {
                Alert("批量搜索货位前请先选择仓库", false, "旺店通WMS");
                return;
            }

            Dictionary<string, object> param = new Dictionary<string, object>();
            param["src_tids"] = "";
            param["separator_index"] = 0;
            param["title"] = "导入货位";
            param["column_name"] = "货位";

            // The dialog fills src_tids and separator_index in the same dictionary, which are read
            // back after IDOK.
            int tRet = this.DoModal<ExcelColumnImportWindow, Dictionary<string, object>>(null, param);
            if (tRet == IDOK)
            {
                List<string> importList = new List<string>();
                char[] separators = { '\r', '\n', ' ', ',', ';' };
                // separator_index picks from the array with a minus-one offset, as the dialog
                // numbers them: 1 none, 2 newline, 5 semicolon; carriage returns and newlines always
                // split as well.
                String[] targets = param["src_tids"].ToString().Split(
                                        new Char[] {separators[param["separator_index"].ToInteger() - 1],
                                                '\r','\n',}, StringSplitOptions.RemoveEmptyEntries);
                // Example: with text "A01, A02\nB01" and separator_index 4, the split uses ','
                // plus '\r' and '\n', giving "A01", " A02" and "B01", which are then trimmed.
                for (int i = 0; i < targets.Length; i++)
                {
                    if (!String.IsNullOrWhiteSpace(targets[i]))
                    {
                        string target = targets[i].Trim();
                        // Any entry over 39 characters stops the whole import before anything is
                        // sent.
                        if (target.Length > 39)
                        {
                            Alert("货位过长，请检查分隔符是否正确。", false, "旺店通WMS");
                            return;
                        }
                        importList.Add(target);
                    }
                }
                // The numbers are stored as a JSON array through sys_import_tmp, then the search
                // is rerun with the query_by_position flag added to the filter parameters.
                DB.Exec("sys_import_tmp", JSON.Stringify(importList));
                string qp = ToQueryParam(".flat_bar", new Dictionary<string, object> { { "query_by_position", 1 } }, "[qp]");
                Q("#zone_pos_list").DbPageBind("cfg_warehouse_position_query", qp);
            }
        }
        //本地货位导入
        [Click("[import_code='group_add_position'] button")]
        void OnClickImportPositionGroup()
        {
            // The import call returns either a dictionary with an "error" entry or an id.
            object ret = this.Q("[import_code=group_add_position]").Xcall("import", 0);
            if (ret is Dictionary<string, object>)
            {
                //导入错误列表
                this.Alert((string)((Dictionary<string, object>)ret)["error"], false, "旺店通WMS");
                // The specific error text is shown first, then a general failure message.
                this.Alert("导入失败",false,"旺店通WMS");
                return;
            }
            //ret 为 tmp_import_record的rec_id
            if (ret.ToInteger() == 0)
            {
                this.Alert("导入失败",false,"旺店通WMS");
                return;
            }

            //取到导入的货位信息
            RowSet group_pos_set = DB.Rows("group_add_position_select_by_import", ret);

            Element position_list = this.Q("#group_pos_list");
            // The row inside the hidden #group_pos_list_temp list is the template cloned for each
            // imported position.
            Element temp_record = this.Q("#group_pos_list_temp > tr");
            foreach (Row group_pos_row in group_pos_set)
            {
                //目标行
                Element target_row = null;
                //通过 仓库id，货位编码去匹配
                string position_no = group_pos_row["position_no"].ToString();
                int warehouse_id = group_pos_row["warehouse_id"].ToInteger();
                int position_id = group_pos_row["rec_id"].ToInteger();
                // A negative rec_id makes the duplicate check match on position number and
                // warehouse; otherwise it matches on data-position_id.
                if (position_id < 0)
                {
                    target_row = this.Q(string.Format("#group_pos_list > tr[data-position_no = {0}][data-warehouse_id = {1}]", position_no, warehouse_id));
                }
                else
                {
                    //货位已经配置在组上，就不要修改了
                    target_row = this.Q(string.Format("#group_pos_list > tr[data-position_id = {0}]", position_id));
                }

                if (target_row == null)
                {
                    //克隆
                    Element target_temp_row = temp_record.Clone();
                    // The new row is bound to the imported row and its rec_id is set to
                    // position_id, so the rec_id lookups in the other handlers can find it.
                    target_temp_row.AppendTo(position_list, true).Bind(group_pos_row, string.Empty, "group_add_position_select_by_import").SetAttr("rec_id", position_id, true);
                }
                else
                {
                    continue;
                }
            }

            // The temporary import record is deleted only after a successful run; the failure
            // returns above skip this.
            DB.Exec("tmp_import_record_delete", ret);
        }
        #endregion

    }
}
