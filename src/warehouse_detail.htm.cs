/*
 * Edits or creates one warehouse, together with its table of logistics mappings, in a dialog
 * opened with an args dictionary. When args carries warehouseId, the mapping rows for that id are
 * loaded, and a positive id also loads the warehouse form; otherwise a default set of carrier rows
 * is pre-filled. Added or edited rows carry a changed marker and removed saved rows a deleted
 * marker. Saving first stages those rows through sys_import_tmp, then inserts or updates the
 * warehouse itself. The address button fills the address fields from the shop address query
 * dialog.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "setting/basic/warehouse/warehouse_detail.html", Title = "仓库设置", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 900, Height = 500)]
    class WarehouseEditWindow : BaseWindow<Dictionary<string, object>>
    {
        static Action<Element> rw;

        public WarehouseEditWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#clm").DbBindSelect("cfg_logistics_list_is_cod", 1);

            if (args.ContainsKey("warehouseId"))
            {
                //编辑时
                int warehouseId = args["warehouseId"].ToInteger();
                // An id of zero or less skips loading the form, but the mapping rows below are
                // still bound with that id.
                if (warehouseId > 0)
                {
                    // Only the presence of readonly matters, so the empty value still locks the
                    // warehouse number of an existing warehouse.
                    Field("warehouse_no").SetAttr("readonly", string.Empty);
                    Q("#warehouse_info").DbBind("sys_warehouse_get", warehouseId);
                }
                Q("#company_list").DbBind("cfg_warehouse_logistics_map_select", warehouseId);
                
            }
            else
            {
                //新建时,绑定默认物流
                var logiscticsCodes = new List<string>() { 
                    "POST","EMS","YTO","ZTO","STO","QFKD","SF","YUNDA","HTKY","ZTKY","FAST","TTKDEX","ZJS","UC","EYB","POSTB","GTO","JD"};
                // The two lists are paired by index, 18 entries each, so a code must stay at the
                // same position as its display name. The loop runs over the code count, so the
                // names list must be at least as long.
                var logisticsNames = new List<string>
                {"中国邮政","EMS标准快递","圆通","中通","申通","全峰","顺丰","韵达快递","百世汇通","中铁快运","快捷速递","天天快递","宅急送","优速","EMS经济快递","邮政小包","国通快递","京邦达" };
                for (int i = 0; i < logiscticsCodes.Count; i++)
                {
                    // Each default row is a template clone marked edit and changed, so OnSave
                    // sends it as a new mapping. The table itself is also flagged changed.
                    Element tr = Q("#logistics_temp > tr").Clone().SetAttr("edit", string.Empty);
                    Q("#company_list").Append(tr.SetAttr("changed", string.Empty), true).SetAttr("changed", true);
                    tr.Field("oms_logistics_name").SetValue(logisticsNames[i]);
                    tr.Field("oms_logistics_code").SetValue(logiscticsCodes[i]);
                }

            }

        }

        [Click("#btn_add_logistiscs_map")]
        void OnAddLogisticsMap()
        {
            // Same row setup as the defaults in OnLoad, but without preset values.
            Element tr = Q("#logistics_temp > tr").Clone().SetAttr("edit", string.Empty);
            Q("#company_list").Append(tr.SetAttr("changed", string.Empty), true).SetAttr("changed", true);
        }

        [Click("#btn_del_logistiscs_map")]
        void OnDelLogisticsMap()
        {
            Element tb = Q("#company_list");
            if (tb.Q("tr:checked") == null)
            {
                Alert("请选择物流", false);
                return;
            }

		    if (!Confirm("确定要删除所选物流吗?"))
			    return;

            // Saved rows, those with a positive RecId, are only marked deleted and unchecked so
            // that OnSave can send their removal. Unsaved rows are tagged bDeleted and destroyed
            // right after, because nothing exists to delete in the database.
            tb.ForEach(element =>
            {
                if (element.RecId() > 0)
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                else
                {
                    element.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");

            //清除未保存的记录
            S("#company_list tr[bDeleted]").Destroy();
        }

        [Click("#btn_save")]
        void OnSave()
        {
            // Nothing is sent unless the form validates.
            if (!Validate())
                return;
            List<object> detailParams = new List<object>();
            //新增或修改的
            Q("#company_list").ForEach(element =>
            {
                // Each entry is [recId, query string of the row's fields, 0]. A recId of 0 marks a
                // new mapping, a positive one an edit.
                Dictionary<string, object> values = element.Inputs("[field]");
                long oldRecId = element.RecId();
                detailParams.Add(new object[] { oldRecId, Window.ToQueryParam(values), 0 });
            }, "tr[changed]:not([deleted])");
            //删除的
            Q("#company_list").ForEach(element =>
            {
                // Rows that were never saved have nothing to delete and are skipped. Each
                // remaining entry is [recId, empty string, 1], where 1 flags deletion.
                long oldRecId = element.RecId();
                if (oldRecId == 0)
                    return;
                detailParams.Add(new object[] { element.RecId(), string.Empty, 1 });
            }, "tr[deleted]");

            try
            {
                // The mapping list is staged before the warehouse insert or update runs.
                // Unique-key failures from either step land in the DbException handler below.
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
                // Fields marked not_update or not_insert are left out of the warehouse query
                // string.
                string q = Window.ToQueryParam(Q("#warehouse_info").Inputs("[field]:not([not_update]):not([not_insert])"));
                if (args.ContainsKey("warehouseId"))
                {
                    bool isDisabled = Q("#warehouse_info").Field("is_disabled").GetValue().ToBool();
                    int warehouseId = args["warehouseId"].ToInteger();
                    // A non-null num in the stock result counts as the warehouse still holding
                    // stock. Disabling it then needs confirmation, and cancelling returns with the
                    // dialog still open.
                    Row result = DB.Row("stock_spec_stock_num", warehouseId);
                    object num = result["num"];
                    if (isDisabled && num != null)
                    {
                        if (!Confirm("仓库有库存，是否依然停用?"))
                            return;
                    }
                    DB.Exec("sys_warehouse_update", warehouseId, q);
                }
                else
                {
                    DB.Exec("sys_warehouse_insert", q);
                }
            }
            catch (DbException e)
            {
                // Maps the database's unique-key names to readable messages for a duplicate name,
                // number or external number.
                ShowException(e, new Dictionary<string, string>()
                {
                    {"UK_sys_warehouse_name","仓库名不能重复"},
                    {"UK_sys_warehouse_no","仓库编号不能重复"},
                    {"UK_sys_warehouse_ext_no","仓库的外部编号不能重复"},
                });
                return;
            }
            EndDialog(1);
        }

        [Click("#btn_top_address_query")]
        private void ClickBtnTopAddressQuery()
        {
            Dictionary<string, object> dialogArgs = new Dictionary<string, object>();

            // The query dialog writes its chosen address into dialogArgs, and the four keys are
            // read only when it returns 1.
            int ret = DoModal<TopAddressQueryWindow, Dictionary<string, object>>(null, dialogArgs);
            if (ret == 1)
            {
                Q("[field='province']").SetValue(dialogArgs["province"]);
                Q("[field='city']").SetValue(dialogArgs["city"]);
                Q("[field='district']").SetValue(dialogArgs["district"]);
                Q("[field='address']").SetValue(dialogArgs["address"]);
            }
        }

        [Click("#btn_power")]
        private void OnWarehousePower()
        {
            // Stores the form's type and api key into this dialog's args under the keys type and
            // apiKey.
            object type = Q("#warehouse_info [field='type']").GetValue();
            object api_key = Q("#warehouse_info [field='api_key']").GetValue();
            args["type"] = type;
            args["apiKey"] = api_key;
        }



    }
}
