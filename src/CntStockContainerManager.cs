/*
 * Implements two windows for managing stock containers. The query window lists containers through
 * a paged query built from the filter bar. Clicking or expanding a row fills the bottom tabs with
 * that container's positions, goods or log. Buttons open the edit dialog, import containers or
 * disable the selected containers. The edit dialog takes a container id, or 0 for a new one. Its
 * position rows are tracked with the "changed" and "deleted" row attributes, and only these rows
 * are sent on save, together with the container insert or update.
 */
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Control;
using System.Collections.Generic;
using System;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_container/stock_container_manage.html", Title = "容器管理",
      Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class StockContainerQueryWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Holds the error list window opened by OnClickDisable, so that UnLoad can close it.
        /// </summary>
        Window errorWin;
        public StockContainerQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            // Each tab list gets the same query name that OnBindTab later binds to it.
            Q("#position_list").Xcall("attach", "stock_container_position_get");
            Q("#stock_container_log_detail").Xcall("attach", "stock_container_log");
            OnClickSearch();
        }

        void UnLoad()
        {
            // Closes any open error list window with result 1; a DbException thrown while closing
            // it is swallowed.
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (DbException) { }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the [qp] inputs under .flat_bar into the query parameters for the paged
            // container list.
            var qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#container_list").DbPageBind("stock_container_query", qp);
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            // Argument 0 opens the editor in new-container mode; only a result of 1 (saved)
            // reloads the list.
            var bRet = DoModal<StockContainerEditWindow, int>(null, 0);
            if (bRet == 1)
            {
                Q("#container_list").Xcall("refresh");
            }
        }

        [Click("#btn_modify")]
        [DblClickTR("#container_list")]
        [Command("#mnu_modify")]
        void OnClickChange()
        {
            var tr = Q("#container_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择修改的容器");
                return;
            }

            // Only containers whose status is 0 can be edited; rows with no status data count as 0
            // through the default.
            if (tr.GetData("status", 0) != 0)
            {
                Alert("非空闲状态不可修改");
                return;
            }

            var recId = tr.RecId();

            // The row's record id becomes the editor's args, so the editor loads this container
            // and saves with an update.
            var bRet = DoModal<StockContainerEditWindow, int>(null, recId.ToInteger());
            if (bRet == 1)
            {
                Q("#container_list").Xcall("refresh");
            }
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Expanding the tab strip rebinds it for the row that is currently checked.
            OnClickContainerList();
        }

        [ClickTR("#container_list")]
        void OnClickContainerList()
        {
            var tr = Q("#container_list>tr:checked");
            if (tr == null)
                return;

            var containerId = tr.RecId();
            // BindTab calls OnBindTab with the tab name, its element and this container id.
            BindTab("#bottom_tabs", new Action<string, Element, long>(this.OnBindTab), containerId);
        }


        void OnBindTab(string name, Element el, long containerId)
        {
            switch (name)
            {
                case "stock_container_position":
                    el.Q("#position_list").DbBind("stock_container_position_get", containerId);
                    break;
                case "stock_container_goods":
                    el.Q("#goods_list").DbBind("stock_container_goods_get", containerId);
                    break;
                case "stock_container_log":
                    // The log list is looked up from the window root, not from the tab element
                    // passed in.
                    Q("#stock_container_log_detail").DbBind("stock_container_log", containerId);
                    break;
            }

        }

        [Click("[import_code='stock_container'] button")]
        void OnImport(Element btn)
        {
            // The import call returns either a dictionary holding an "error" message or a value
            // whose integer 0 means failure; anything else is success and refreshes the list.
            var rsImport = Q("[import_code=stock_container]").Xcall("import", 0);
            if (rsImport is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)rsImport)["error"]);
                return;
            }
            else if (rsImport.ToInteger() == 0)
            {
                Alert("导入失败");
                return;
            }

            Q("#container_list").Xcall("refresh");
        }

        [Click("#btn_disable")]
        [Command("#mnu_disable")]
        void OnClickDisable()
        {
            var ids = Q("#container_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要停用的容器");
                return;
            }

            // Writes the selected ids as JSON into sys_import_tmp, before the disable query runs.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            // Each row returned is a container that could not be disabled, with its container_no
            // and error.
            var tbRet = DB.Rows("stock_container_disable");
            // The list is refreshed whether or not some containers failed.
            Q("#container_list").Xcall("refresh");

            // The failures are shown in a separate window keyed by rec_id, and the reference is
            // kept in errorWin.
            if (tbRet.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "停用失败原因",
                    Key = "rec_id",
                    Head = new TupleList
                    {
                        {"container_no", "容器编号"},
                        {"error", "错误原因"}
                    },
                    Rows = tbRet
                });
            }
            else
            {
                Alert("停用成功");
            }
        }
    }

    [Window(View = "stock/stock_container/stock_container_edit.html", Title = "容器编辑", Style = Style.WS_OVERLAPPEDWINDOW, Width = 640, Height = 500)]
    class StockContainerEditWindow : BaseWindow<int>
    {
        public StockContainerEditWindow()
        {
        }

        protected override void OnLoad()
        {
            // A nonzero args is the id of an existing container: it loads the header and the saved
            // positions.
            if (args.ToBool())
            { 
                Q("#container_info").DbBind("stock_container_get", args);
                Q("#position_list").DbBind("stock_container_position_get", args);
            }
            else 
            {
                // A new container hides the #disabled element and retitles the window.
                Q("#disabled").SetStyleAttr("display", "none");
                SetTitle("新建容器");
            }

        }

        void UnLoad()
        {

        }

        [Click("#btn_add_position")]
        void OnAddPosition()
        {
            //添加货位
            var popupParams = new Dictionary<string, object>();
            // The type, multi and is_pop values are passed to the selector as they stand, along
            // with the current warehouse.
            popupParams["type"] = 1;
            popupParams["multi"] = 1;
            popupParams["is_pop"] = 4;
            popupParams["warehouseId"] = Q("[field='warehouse_id']").IntegerValue;
            if (DoModal<PositionSelectWindow, Dictionary<string, object>>(null, popupParams) == 1)
            {
                // On OK the selector has put the chosen ids into popupParams["position_ids"] as a
                // List<long>, and these are fetched in one query.
                string ids = DB.ImportArray((List<long>)popupParams["position_ids"]);
                var rsPositon = DB.Rows("cfg_warehouse_position_get_by_ids", ids);
                foreach (var row in rsPositon)
                {
                    var positionId = row["rec_id"].ToInteger();
                    // A position that is already listed is not duplicated. For example, if
                    // position 5 is listed but marked deleted and positions 5 and 7 are picked, 5
                    // loses its mark and 7 gets a new row.
                    Element trNext = Q("#position_list > tr[rec_id="+ positionId + "]");
                    if (trNext == null)
                    {
                        // New rows are cloned from the hidden template table and flagged
                        // "changed", so that save sends them.
                        var tr = Q("#position_list_temp > tr").Clone();
                        tr.AppendTo(Q("#position_list"));
                        tr.Bind(row, "rec_id").SetAttr("changed", 1);
                    }
                    else
                    {
                        trNext.RemoveAttr("deleted");
                    }
                }                
            }
        }

        [SelectChanged("#warehouse_list")]
        void OnChangeWarehouse()
        {
            // When editing a saved container, its rows are only marked deleted so that save can
            // remove them; a new container has nothing saved, so the rows are dropped.
            if (args > 0)
            {
                S("#position_list tr:not(.header)").SetAttr("deleted");
            }
            else
            {
                S("#position_list tr:not(.header)").Destroy();
            }
        }

        [Click("#btn_delete")]
        [DblClickTR("#position_list")]
        void OnClickDelete()
        {
            Element tbForDelete = Q("#position_list");
            var trs = tbForDelete.Q("tr:checked");
            if (trs == null)
            {
                Alert("请选择货位");
                return;
            }

            if (!Confirm("确定要删除所选货位吗?"))
                return;

            // Same rule as the warehouse change: checked rows of a saved container get "deleted",
            // and rows of a new container get bDeleted.
            tbForDelete.ForEach((Element element) =>
            {
                if (args > 0)
                {
                    element.SetAttr("deleted", string.Empty);
                }
                else
                {
                    element.SetAttr("bDeleted", 1);
                }

            }, "tr:not(.header):checked");

            // Only rows flagged bDeleted (new-container mode) are removed from the table.
            S("#position_list tr[bDeleted]").Destroy();
        }


        [Click("#btn_save")]
        void OnClickSave()
        {
            int recId = args;
            var ele = Q("#container_info");

            try
            {
                // Each entry is [position id, remark, flag], with flag 0 for a kept new or changed
                // row and 1 for a removal.
                List<object> detailParams = new List<object>();
                Q("#position_list").ForEach((Element el) =>
                {
                    // A row that is both changed and deleted, such as one added and then deleted,
                    // is skipped here and sent only as a removal below.
                    detailParams.Add(new object[] { el.RecId(), el.Q("[field='remark']").StringValue, 0 });
                }, "tr[changed]:not([deleted]):not(.header)");
                Q("#position_list").ForEach((Element el) =>
                {
                    detailParams.Add(new object[] { el.RecId(), string.Empty, 1 });
                }, "tr[deleted]");

                // The position changes are written to sys_import_tmp first, and the container
                // insert or update follows.
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));

                if (recId.ToBool())
                {
                    ele.DbUpdate("stock_container_update", recId);
                }
                else
                {
                    ele.DbInsert("stock_container_insert");
                }
            }
            catch (DbException ex)
            {
                // Maps unique-index violations to messages for a duplicate container number or a
                // position already in another container; the dialog stays open.
                this.ShowException(ex, new Dictionary<string, string> {
                    {"IX_stock_container_no", "容器编号不能重复"},
                    {"UNI_stock_container_position_id", "货位已在其他容器中存在"}
                 });
                return;
            }
           
            // Result 1 tells the query window to refresh its list.
            EndDialog(1);
        }
    }
}
