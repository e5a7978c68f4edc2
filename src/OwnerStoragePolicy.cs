/*
 * Lists owner storage fee policies and edits one at a time. The list window binds the paged query
 * on open and on search; add passes id 0 and edit passes the row id to the detail window, and the
 * list refreshes only when the detail returns 1. Disable, enable and delete confirm through
 * JudgeSelectedPolicy, stage the ids with sys_import_tmp, then run a statement that receives no
 * ids. The detail window loads an existing policy when its id is positive and saves by update or
 * insert.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "setting/strategy/owner_fee/owner_storage.html", Title = "仓储费用策略", Style = Style.WS_POPUP, Width = 900, Height = 650)]
    class StorageOwnerPolicyWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }


        [Click("#btn_search")]
        void OnClickSearch()
        {
            var filter = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#owner_storage_policy_list").DbPageBind("owner_storage_policy_query", filter);
        }

        [Click("#btn_add_policy")]
        void OnClickAddPolicy()
        {
            long id = 0;
            // Id 0 makes the detail window start a new policy and insert on save.
            if (this.DoModal<StorageOwnerPolicyDetailWindow, long>(null, id) == 1)
            {
                Q("#owner_storage_policy_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_policy"), DblClickTR("#owner_storage_policy_list")]
        void OnChgPolicy()
        {
            var policyRow = Q("#owner_storage_policy_list > tr:checked");
            if (policyRow == null)
            {
                Alert("请选择要修改的策略");
                return;
            }
            if (this.DoModal<StorageOwnerPolicyDetailWindow, long>(null, policyRow.RecId()) == 1)
            {
                Q("#owner_storage_policy_list").Xcall("refresh");
            }
        }

        [Click("#btn_disable_policy")]
        void OnDisablePolicy()
        {
            DisabledOrEnablePolicy("停用");
        }
        [Click("#btn_able_policy")]
        void OnAblePolicy()
        {
            DisabledOrEnablePolicy("启用");
        }

        /// <summary>
        /// 停用 sends 1 and any other name sends 0; the ids are staged first because the statement
        /// receives only that flag.
        /// </summary>
        void DisabledOrEnablePolicy(string name)
        {
            List<long> ids = Q("#owner_storage_policy_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(ids, name))
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("owner_storage_policy_disable_or_enable", (name == "停用") ? 1 : 0);
            Alert(name + "策略成功");
            Q("#owner_storage_policy_list").Xcall("refresh");
        }

        /// <summary>
        /// False when nothing is selected or the user declines the confirm; the operator word fills
        /// both messages.
        /// </summary>
        bool JudgeSelectedPolicy(List<long> ids, string Operator)
        {
            if (ids.Count == 0)
            {
                Alert("请选择要" + Operator + "的策略");
                return false;
            }
            if (!Confirm("是否确认" + Operator + "选中的策略"))
            {
                return false;
            }
            return true;
        }

        [Click("#btn_del_policy")]
        void OnClickDelPolicy()
        {
            List<long> ids = Q("#owner_storage_policy_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(ids, "删除"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("owner_storage_policy_delete");
            Alert("删除策略成功");
            Q("#owner_storage_policy_list").Xcall("refresh");
        }

        [Click("[import_code='owner_storage_policy'] button")]
        void OnImport(Element btn)
        {
            // On error the import returns a dictionary carrying the error text; otherwise a
            // number, where 0 is reported as failure and anything else refreshes the list.
            object result = Q("[import_code=owner_storage_policy]").Xcall("import", 0);
            if (result is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)result)["error"]);
                return;
            }

            if (result.ToInteger() == 0)
            {
                Alert("导入失败");
            }
            else
            {
                Q("#owner_storage_policy_list").Xcall("refresh");
            }
        }

        [Click("#btn_export")]
        void OnClickExportFee()
        {
            ExportBySQL("owner_storage_policy_query");
        }
    }

    [Window(View = "setting/strategy/owner_fee/owner_storage_detail.html", Title = "编辑仓储费用策略", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU, Width = 650, Height = 500)]
    class StorageOwnerPolicyDetailWindow : BaseWindow<long>
    {
        protected override void OnLoad()
        {
            // The charging date is set to today before loading, so a new policy starts with
            // today's date.
            string date_now = Session.Now.ToString("yyyy-MM-dd");
            Q("[field='charging_date']").SetValue(date_now);
            if (args > 0)
            {
                Q("#policy_info").DbBind("owner_storage_policy_get", args);
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate())
            {
                return;
            }
            // Even after Validate passes, any edit still marked invalid stops the save.
            if (Q("edit[invalid]") != null)
            {
                Alert("请输入有效数据");
                return;
            }
            // Fields marked not_update or not_insert are left out of the record sent to either
            // statement.
            var record = Q("#policy_info").Inputs("[field]:not([not_update]):not([not_insert])");

            try
            {
                if (args > 0)
                {
                    // Only the update gets policy_id; args above 0 means an existing policy.
                    record.Add("policy_id", args);
                    DB.Exec("owner_storage_policy_update", Window.ToQueryParam(record));
                }
                else
                {
                    DB.Exec("owner_storage_policy_insert", Window.ToQueryParam(record));
                }
            }
            catch (DbException e)
            {
                // Unique-key violations on the name, or on the same warehouse and owner, are shown
                // as readable messages and the dialog stays open.
                ShowException(e, new Dictionary<string, string>() { { "UNI_cfg_owner_storage_charge_policy_name", "策略名称已存在" }, { "UNI_cfg_owner_storage_charge_policy", "已存在相同仓库、货主的策略" } });
                return;
            }

            Alert("保存成功！");
            // Result 1 tells the list window to refresh.
            EndDialog(1);
        }
    }
}
