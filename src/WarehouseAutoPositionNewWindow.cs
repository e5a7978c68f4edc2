/*
 * Creates or edits one link between an automated-storage staging position and a zone. The window
 * argument is the record id: a value above 0 loads that row in edit mode, while 0 marks the body
 * for adding. Two buttons open modal pickers for the position and the zone and copy the chosen
 * values into the form. Save requires both ids and then inserts or updates. It closes with IDOK
 * only when that succeeds, which WarehouseAutoZancunWindow uses to refresh its list.
 */
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using System;
using System.Collections.Generic;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_warehouse_auto_mgr/warehouse_auto_zancun_modify.html", Style = Style.WS_THICKFRAME | Style.WS_DLGFRAME,
     Title = "新建自动化仓储暂存区关联", Width = 460, Height = 400)]
    class WarehouseAutoPositionNewWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            if (args > 0)
            {
               
                SetTitle("修改自动化仓储暂存区关联");
                var row = DB.Row("warehouse_auto_zancun_by_recid", args);
                Q("#warehouse_auto_zancun_info").Bind(row, null, null, null);
               
            }
            else
            {
                // In add mode, only the addbtn attribute is set; the form starts without bound
                // data.
                Q("body").SetAttr("addbtn", true, true);
            }
        }

        protected override void OnUnload()
        {           
        }

        [Click("#btn_sel_position")]
        void OnClickAddSpec()
        {
            int warehouseId = Q("#warehouse_id").IntegerValue;

            // The warehouse filter is added only when a warehouse is already chosen. The key here
            // is warehouseId, while the zone picker below receives warehouse_id.
            var parms = new Dictionary<string, Object> { { "is_pop", 5 }
                                                         ,{"type",1 } }; //界面入参数
            if (warehouseId != 0)
            {
                parms.Add("warehouseId", warehouseId);
            }

            // The picker writes its result back into the same dictionary, which is read here after
            // IDOK.
            if (this.DoModal<PositionSelectWindow, Dictionary<string, Object>>(null, parms) == IDOK)
            {
                Q("[field='position_id']").SetValue(parms["position_id"], true);
                Q("[field='position_no']").SetValue(parms["position_no"], true);
                // The selected position also sets warehouse_id, so picking a position can change
                // the form's warehouse.
                Q("[field='warehouse_id']").SetValue(parms["warehouse_id"], true);
                
            }
        }

        [Click("#btn_sel_zone")]
        void OnClickAddZone()
        {
            int warehouseId = Q("#warehouse_id").IntegerValue;

            var parms = new Dictionary<string, Object> { {"type",2 }, { "single", 1 } }; //界面入参数
            if (warehouseId != 0)
            {
                parms.Add("warehouse_id", warehouseId);
            }

            // As with the position picker, the chosen values are read back from parms only after
            // IDOK; a cancel leaves the form unchanged.
            if (this.DoModal<ZoneSelectWindow, Dictionary<string, Object>>(null, parms) == IDOK)
            {
                Q("[field='zone_id']").SetValue(parms["zone_id"], true);
                Q("[field='zone_no']").SetValue(parms["zone_no"], true);
                Q("[field='zone_name']").SetValue(parms["zone_name"], true);
                Q("[field='warehouse_id']").SetValue(parms["warehouse_id"], true);
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Zero means the field was never filled by a picker, so saving is blocked until both
            // are chosen.
            int position_id = Q("#warehouse_auto_zancun_info").Field("position_id").IntegerValue;
            if (position_id == 0)
            {
                Alert("请选择自动化仓储暂存货位");
                return;
            }
            int zone_id = Q("#warehouse_auto_zancun_info").Field("zone_id").IntegerValue;
            if (zone_id == 0)
            {
                Alert("请选择关联货区");
                return;
            }

            try
            {
                // The mode is taken from args again: 0 inserts, and any other value updates the
                // record with that id.
                if (args == 0)
                {
                    Q("#warehouse_auto_zancun_info").DbInsert("warehouse_auto_zancun_insert");
                    Alert("新建成功");
                }
                else
                {
                    Q("#warehouse_auto_zancun_info").DbUpdate("warehouse_auto_zancun_update", args);
                    Alert("修改成功");
                }
            }
            catch (DbException e)
            {      
                // A violation of UK_warehouse_auto_zancun_zone is shown as "zone already linked".
                // The dialog then stays open so the user can pick another zone.
                ShowException(e, new Dictionary<string, string>
                {
                    {"UK_warehouse_auto_zancun_zone", "所选关联货区已存在" }
                  
                });
                return;
            }

            this.EndDialog(IDOK);
        }

    }

}
