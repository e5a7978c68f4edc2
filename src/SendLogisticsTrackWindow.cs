/*
 * Searches logistics tracking records and acts on the selected rows: repush, cancel, query tracks,
 * switch authorization and change flags. Most bulk actions first pass the selected ids into the
 * database through "sys_import_tmp" or DB.ImportArray. They then run the action query, show any
 * returned failure rows in an error list, and refresh the list. Clicking a row fills the bottom
 * tabs with that record's detail and log, and sets the flag select to its flag. The error list
 * window is kept in a field so it closes when this window unloads.
 */
using RaldeRix.Model;
using Htmlayout;
using System;
using System.Collections.Generic;
using CommonUtil;

namespace RaldeRix.Control
{
    [Htmlayout.Window(View = "statistic/sta_send/send_logistics_track.html", Title = "物流追踪", Width = 960, Height = 640)]
    class SendLogisticsTrackWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Last error list opened by repush or a status change; each new one replaces the
        /// reference.
        /// </summary>
        private ErrorListWindow errorWin;
        protected override void OnLoad()
        {
            // Registers the query names that the detail and log grids use.
            this.Q("#logistics_track_detail").Xcall("attach", "logistics_track_detail_get");
            this.Q("#logistics_track_log").Xcall("attach", "logistics_track_log_get");
        }

        protected override void OnUnload()
        {
            try
            {
                // Errors while closing are ignored, so unloading always completes.
                if (this.errorWin != null) this.errorWin.EndDialog(1);
            }
            catch (System.Exception)
            {
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // A null result means no shop list is sent, and only the toolbar's [qp] inputs form
            // the query.
            var dictionary = UtilsFunction.GetShopList(this.Q("[qp=shop_id]"));

            string queryParams = dictionary == null ? this.ToQueryParam(".flat_bar", "[qp]") : this.ToQueryParam(".flat_bar", dictionary, "[qp]");
            this.Q("#send_logistics_track_list").DbPageBind("logistics_track_query", queryParams);
        }

        [Command("#mnu_repush")]
        void OnRepush()
        {
            var selectIds = this.Q("#send_logistics_track_list").SelectedRowsId(false);

            if (selectIds.Count == 0)
            {
                Alert("请选择要重新推送的单据");
                return;
            }
            
            var detailParams = new List<object>();
            // Each checked row contributes its rec id together with its authorization id, so the
            // repush query gets the authorization for every record.
            this.Q("#send_logistics_track_list").ForEach(element =>
            {
                detailParams.Add(new object[] { element.RecId(),element.GetData("authorization_id", 0) });
            }, "tr:checked:not(.header)");
            DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(detailParams) });

            var error = DB.Rows("logistics_track_repush");

            if (error.Count > 0)
            {
                // The window returned by Show is kept in errorWin so OnUnload can close it. The
                // list is refreshed both with and without failures.
                errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams
                    {
                        Title = "重新推送失败列表",
                        Key = "rec_id",
                        Head = new TupleList { { "stockout_no", "出库单号" }, { "error", "错误原因" } },
                        Rows = error

                    });
                this.Q("#send_logistics_track_list").Xcall("refresh");
                return;
            }

            this.Q("#send_logistics_track_list").Xcall("refresh");
        }

        [Htmlayout.Click("#bnt_export_new")]
        void OnClickExportDetail()
        {
            var dictionary = UtilsFunction.GetShopList(this.Q("[qp=shop_id]"));
            string queryParams = dictionary == null ? this.ToQueryParam(".flat_bar", "[qp]") : this.ToQueryParam(".flat_bar", dictionary, "[qp]");
            // Built from the same parameters as the search, so the export follows the current
            // filters.
            ExportBySQL("logistics_track_query_new_export",false,true, queryParams);
        }

        [Command("#mnu_cancel")]
        void OnCancelDelivery()
        {
            var selectIds = this.Q("#send_logistics_track_list").SelectedRowsId(false);

            if (selectIds.Count == 0)
            {
                Alert("请选择要取消的单据");
                return;
            }
            string idStr = DB.ImportArray(selectIds);
            // The selected ids go in as one imported array string, with type 1 as the second
            // argument of the status change query.
            logisticsTrackStatuChange(idStr, 1);
        }
        [Command("#mnu_query_track")]
        void OnQueryTrack()
        {
            var selectIds = this.Q("#send_logistics_track_list").SelectedRowsId(false);

            if (selectIds.Count == 0)
            {
                Alert("请选择要查询轨迹的单据");
                return;
            }
            // A manual query is capped at 200 rows; a selection of 201 is refused before any
            // lookup.
            if (selectIds.Count > 200)
            {
                Alert("每次手动查询最多可以选择200条单据");
                return;
            }

            // -1 means no row has been read yet. The first checked row sets the id, and any row
            // with a different authorization sets the flag; rows with authorization 5, 5 and 7 set
            // it. The return ends only that row's callback, so later rows are still visited but
            // the flag stays set.
            int authorizationId = -1;
            bool differentFlag = false;
            this.Q("#send_logistics_track_list").ForEach(element =>
            {
                if (authorizationId == -1)
                {
                    authorizationId = element.GetData("authorization_id", 0);
                }
                if (authorizationId != element.GetData("authorization_id", 0))
                {
                    differentFlag = true;
                    return;
                }
            }, "tr:checked");

            if (differentFlag)
            {
                Alert("选择的物流单号不是同一个授权");
                return;
            }

            // The track detail dialog gets the ids and the single authorization they all share.
            var args = new Dictionary<string, object>();
            args["ids"] = selectIds;
            args["authorization_id"] = authorizationId;

            DoModal<LogisticsTrackGetTrackDetail, Dictionary<string, object>>(null, args);
            this.Q("#send_logistics_track_list").Xcall("refresh");
        }

        private void logisticsTrackStatuChange(string str, int type)
        {
            var error = DB.Rows("logistics_track_status_change", new object[] { str, type });
            if (error.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams
                    {
                        Title = "物流轨迹状态修改失败",
                        Key = "rec_id",
                        Head = new TupleList { { "stockout_no", "出库单号" }, { "error", "错误原因" } },
                        Rows = error

                    });
                this.Q("#send_logistics_track_list").Xcall("refresh");
                return;
            }

            this.Q("#send_logistics_track_list").Xcall("refresh");
        }

        [Command("#mnu_change_platform li")]
        void OnChangePlatform(Element e)
        {
            object selectValue;
            // A menu click delivers an li with a numeric value attribute; otherwise the element's
            // own value is used.
            if (e.TagName == "li")
            {
                selectValue = e.AttrInt("value");
            }
            else
            {
                selectValue = e.GetValue();
            }
            List<long> selectIds = new List<long>();
            bool flag = false;
            // Only visible checked rows with status 1 are collected. Any other status sets the
            // flag and refuses the whole change, as the alert about records that did not fail
            // describes.
            this.Q("#send_logistics_track_list").ForEach(element =>
            {
                if(element.GetData("status",0)==1){
                    selectIds.Add(element.RecId());
                }
                else
                {
                    flag = true;
                    return;
                }
            }, "tr:checked:not([hidden])");

            if (flag)
            {
                this.Alert("选中的订单中包含非处理失败的订单，请重新选择！");
                return;
            }

            try
            {
                var recIds = DB.ImportArray(selectIds);
                Row retRow = DB.Row("logistics_track_platform_change", new object[] { recIds,selectValue });
                // When the query returns platform 1, the list is only refreshed and no track query
                // follows. Any exception ends the handler silently, without a refresh.
                if (retRow != null && retRow["track_platform"].ToInteger() == 1)
                {
                    this.Q("#send_logistics_track_list").Xcall("refresh");
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            // Otherwise the tracks are queried again under the newly chosen authorization.
            var args = new Dictionary<string, object>();
            args["ids"] = selectIds;
            args["authorization_id"] = selectValue;
            args["title"] = "切换授权后查询物流轨迹";

            DoModal<LogisticsTrackGetTrackDetail, Dictionary<string, object>>(null, args);
            this.Q("#send_logistics_track_list").Xcall("refresh");
        }

        [Click("#bnt_logistics_platform_authorization")]
        void OnClickAuthorization()
        {
            if (this.DoModal("LogisticsTrackPlatformAuthorizationWindow") == 1)
            {
                this.Q("#send_logistics_track_list").Xcall("refresh");
            }
            // The platform menu is rebound whatever the dialog returned, so authorizations added
            // or changed there appear in it.
            this.Q("#mnu_change_platform").Xcall("bind_select", "logsitics_platform_list");
        }


        [Htmlayout.Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Switching tabs rebinds the tabs for the currently checked row.
            OnClickTrackList();
        }

        [Htmlayout.ClickTR("#send_logistics_track_list")]
        private void OnClickTrackList()
        {
            var element = this.Q("#send_logistics_track_list>tr:checked");
            if (element == null) return;

            // The flag select shows the checked row's flag. BindTab then hands the row's rec id to
            // OnBindTab for the tab being filled.
            int flagId = element.GetData("flag_id", 0);
            this.Q("#track_flag").SetValue(flagId);

            this.BindTab("#bottom_tabs",
                            this.OnBindTab,
                            element.RecId());
        }

        private void OnBindTab(string name, Element el, long tracktId)
        {
            switch (@name)
            {
                    //单据明细
                case "logistics_track_detail":
                    // The detail query takes the record id and a second argument of 0.
                    el.Q("#logistics_track_detail")
                        .DbBind("logistics_track_detail_get",
                               tracktId, 0);
                    break;
                    //单据日志
                case "logistics_track_log":
                    el.Q("#logistics_track_log")
                        .DbBind("logistics_track_log_get",
                               tracktId);
                    break;
            }
        }


        [MouseClick("#btn_track_query_by_logistic_nos")]
        void  OnSearchByLogisticsNos(Element e)
        {
            var columnName = "物流单号";

            var args = new Dictionary<string, object>();
            args["column_name"] = columnName;
            // The import dialog returns the numbers in params_list. They are imported first, then
            // the search runs with more_logistics_no=1 added to the toolbar parameters.
            if (DoModal<ExcelColumnImportWindow, Dictionary<string, object>>(null, args) ==1)
            {
                DB.Exec("sys_import_tmp", new object[] {JSON.Stringify(args["params_list"])});
                Q("#send_logistics_track_list").DbPageBind("logistics_track_query",
                    ToQueryParam(".flat_bar", new Dictionary<string, object> {{"more_logistics_no", 1}}, "[qp]"));
            }
        }

        [Htmlayout.Click("#btn_flag")]
        private void OnClickFlag()
        {
            // After the flag dialog closes, both the flag select and the change-flag menu reload
            // their options.
            this.DoModal<FlagWindow, int>(null, 23);

            this.Q("#track_flag").Xcall("refresh");
            this.Q("#mnu_chg_flag").Xcall("refresh",-2);
        }
        [Htmlayout.SelectChanged("#track_flag")]
        [Htmlayout.Command("#mnu_chg_flag li")]
        private void OnChgFlag(Element e)
        {
            // Choosing an option marked "unuse" in the select resets it to 0 and does nothing
            // else; menu items skip this check.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }

            var select_ids = Q("#send_logistics_track_list").SelectedRowsId(false);
            int count = select_ids.Count;
            if (count == 0)
            {
                Alert("请选择要修改的物流轨迹单据");
                return;
            }
            if (!Confirm("确定要修改标记吗?")) return;

            // The new flag comes from the menu item's value attribute or from the select's value,
            // matching the two ways this handler is triggered.
            object flag_id = e.TagName == "li" ? e.AttrInt("value") : e.GetValue();


            // The flag change query receives only the flag id, so the selected ids must be
            // imported just before it.
            RaldeRix.Model.DB.Exec("sys_import_tmp",
                                new object[] { CommonUtil.JSON.Stringify(select_ids) });
            RaldeRix.Model.DB.Exec("logistics_track_chg_flag",
                                new object[] { flag_id});
            Q("#send_logistics_track_list").Xcall("refresh");

        }
    }
}
