/*
 * Child window with a zone list and a position list for the checked zone. Clicking a zone reloads
 * positions, filtered by the zone id, its warehouse_id data and the show-disabled toggle; changing
 * the toggle reruns that query. Adding or editing zones and positions, batch-adding positions and
 * editing position types open modal dialogs, and the affected list is refreshed when they return
 * 1. Changing the type of selected positions stages their ids through sys_import_tmp, then runs
 * the type change. Importing treats an error dictionary or a zero result as failure and reloads
 * the zones on success.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "setting/basic/position/zone_position_mgr.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Title = "货区货位", Width = 800, Height = 450)]
    class ZonePositionMgrWindow : BaseWindow<object>
    {
        public ZonePositionMgrWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#zone_list").Xcall("attach", "cfg_warehouse_zone_query");
            Q("#position_list").Xcall("attach", "cfg_warehouse_position_query");
            Q("#mnu_position_type").DbBindList("cfg_warehouse_position_type",false);
            // Loads the zone list on open. The position list stays unbound until a zone is
            // clicked.
            OnClickSearch();
        }
        protected override void OnUnload()
        {

        }
        /// <summary>
        /// 点击货区列表
        /// </summary>
        [ClickTR("#zone_list")]
        void OnClickZoneList()
        {
            Element Row = Q("#zone_list>tr:checked");
            if (Row == null)
                return;
            long zoneId = Row.RecId();
            // warehouse_id comes from the row's data, with 0 when it is absent.
            int warehouseId = Row.GetData("warehouse_id", 0).ToInteger();
            object showDisabled = Q("#show_disabled").GetValue();
            // The zone id, warehouse id and show-disabled value are encoded into one query string.
            Q("#position_list").DbPageBind("cfg_warehouse_position_query", Window.ToQueryParam(new Dictionary<string, object>()
                {
                    {"zone_id",zoneId},
                     {"warehouse_id",warehouseId},
                    {"show_disabled",showDisabled}
                }));
        }

        [ButtonStateChanged("#show_disabled")]
        void OnShowDisabledChange()
        {
            // Reuses the zone click handler, so with no zone checked nothing happens.
            OnClickZoneList();
        }

        [Command("#mnu_position_type > li")]
        void OnClickPositionType(Element e)
        {
            List<long> recIds = Q("#position_list").SelectedRowsId(false);
            int recNum = recIds.Count;
            if(recNum == 0)
            {
                Alert("请选择要修改的货位",false);
                return;
            }
            if (!Confirm("确定要修改货位类型吗？"))
                return;
            // Menu items carry the type in an integer value attribute that defaults to 0. Any
            // other element's value is used as is.
            object typeValue = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
            // The ids must be staged first, because the type-change call is passed only the new
            // type.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(recIds));
            DB.Exec("cfg_warehouse_position_type_change", typeValue);
            Q("#position_list").Xcall("refresh");           
        }

        [Click("#btn_add_zone")]
        void OnClickAddZone()
        {
            // Empty args open the zone dialog without a zoneId; OnClickChgZone passes one instead.
            Dictionary<string, object> dialog_args = new Dictionary<string, object>() {
            };
            int ret = DoModal<ZoneSettingWindow, Dictionary<string, object>>(null, dialog_args);
            if (ret == 1)
            {
                Q("#zone_list").Xcall("refresh");
            }
        }


        [Click("#btn_chg_zone"), DblClickTR("#zone_list")]
        void OnClickChgZone()
        {
            Element Row = Q("#zone_list>tr:checked");
            if (Row == null)
            {
                Alert("请选择货区",false);
                return;
            }
            Dictionary<string, object> dialog_args = new Dictionary<string, object>() {
                {"zoneId",Row.RecId()},
            };
            int ret = DoModal<ZoneSettingWindow, Dictionary<string, object>>(null, dialog_args);
            if (ret == 1)
            {
                Q("#zone_list").Xcall("refresh");
            }
        }


        [Click("#btn_position_type")]
        void OnClickPositionType()
        {
            // Opens the type dialog with 0. On 1, the type menu is refreshed so that it lists the
            // current types.
            int ret = DoModal<GoodsPositionTypeWindow, int>(null,0);
            if (ret == 1)
                Q("#mnu_position_type").Xcall("refresh");
        }

        [Click("#btn_batch_add_position")]
        void OnClickBatchAddPosition()
        {
            // Without a checked zone, the button does nothing and shows no message.
            Element Row = Q("#zone_list>tr:checked");
            if (Row == null)
                return;
            long zoneId = Row.RecId();
            int warehouseId = Row.GetData("warehouse_id", 0).ToInteger();
            object zoneNo = Row.Field("zone_no").GetValue();
            int type = Row.GetData("type", 0).ToInteger();
            // The keys here are snake_case, unlike the camelCase keys passed to
            // PositionDetailWindow below.
            Dictionary<string, object> args = new Dictionary<string, object>() { 
                {"warehouse_id",warehouseId},
                {"zone_id",zoneId},
                {"zone_no",zoneNo},
                {"type",type}

            };
            int ret = DoModal<BatchAddPositionWindow, Dictionary<string, object>>(null, args);
            if (ret == 1)
            {
                Q("#position_list").Xcall("refresh");
            }

        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var query = ToQueryParam(".flat_bar", "[qp]");
            Q("#zone_list").DbPageBind("cfg_warehouse_zone_query", query);
        }

        [Click("#btn_add_position")]
        void OnClickAddPosition()
        {
            Element Row = Q("#zone_list>tr:checked");
            if (Row == null)
                return;
            long zoneId = Row.RecId();
            int warehouseId = Row.GetData("warehouse_id", 0).ToInteger();
            int type = Row.GetData("type", 0).ToInteger();
            // Unlike the edit handler, this passes type and no positionId.
            Dictionary<string, object> args = new Dictionary<string, object>() { 
                {"warehouseId",warehouseId},
                {"zoneId",zoneId},
                {"type",type}
            };
            int ret = DoModal<PositionDetailWindow, Dictionary<string, object>>(null, args);
            if (ret == 1)
                Q("#position_list").Xcall("refresh");

        }

        /// <summary>
        /// 点击按钮编辑货位
        /// </summary>
        [Click("#btn_edit_position"), DblClickTR("#position_list")]
        void OnClickEditPosition()
        {
            Element Row = Q("#position_list > tr:checked");
            if (Row == null)
            {
                Alert("请选择要修改货位",false);
                return;
            }
            long positionId = Row.RecId();
            //货区信息部分
            Element Row2 = Q("#zone_list > tr:checked");
            if (Row2 == null)
                return;
            long zoneId = Row2.RecId();
            int warehouseId = Row2.GetData("warehouse_id",0).ToInteger();

            Dictionary<string, object> args = new Dictionary<string, object>() { 
                {"warehouseId",warehouseId},
                {"zoneId",zoneId},       
                {"positionId",positionId},
            };
            int ret = DoModal<PositionDetailWindow, Dictionary<string, object>>(null, args);
            if (ret == 1)
                Q("#position_list").Xcall("refresh");
        }


        /// <summary>
        /// 导入货位
        /// </summary>
        [Click("[import_code='position'] button")]
        void OnImportPosition(Element btn)
        {
            // import returns either a dictionary whose error entry holds a message, or a value
            // whose integer form is 0 on failure.
            var ret = Q("[import_code=position]").Xcall("import", 0);
            if (ret is Dictionary<string, object>)
            {
                Alert((string)(((Dictionary<string, object>)ret)["error"]), false);
                return;
            }
            if (ret.ToInteger() == 0)
            {
                Alert("导入失败", false);
                return;
            }

            Alert("导入成功", false);
            // After success, the zone list is searched again rather than the position list
            // refreshed.
            OnClickSearch();
           
        }
    }
}
