/*
 * Dialog for adding a custom system setting scoped to one owner and warehouse pair. OnLoad reads
 * the virtual_owner_manage setting once and stores the result in a flag. OnSave then uses that
 * flag to reject the "all owners" choice. Success closes the dialog with 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "setting/sys/add_custom_config.html", Title = "添加自定义设置", Style = Style.WS_SIZABLE_DLG, Width = 500, Height = 450)]
    public class AddCustomSettingWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set only in OnLoad; when true, owner 0 ("all owners") may not be saved.
        /// </summary>
        private bool openVirtualOwnerManageCfg = false;
        public AddCustomSettingWindow() { }

        protected override void OnLoad()
        {
            Row owner_manage = DB.Row("sys_setting_get", "virtual_owner_manage");
            // Int64.Parse throws if the stored value is not numeric. A missing row leaves the flag
            // false.
            if (owner_manage != null && Int64.Parse(owner_manage["value"].ToString()) == 1)
            {
                openVirtualOwnerManageCfg = true;
                // Hides the owner 0 option so it can't be picked, while OnSave still rejects it if
                // it is already selected.
                Q("#owner_id option[value='0']").SetStyleAttr("display", "none");
            }

        }

        [Click("#btn_save")]
        private void OnSave()
        {
            int owner_id = Q("#owner_id").IntegerValue;
            int warehouse_id = Q("#warehouse_id").IntegerValue;
            if (owner_id == 0 && openVirtualOwnerManageCfg)
            {
                Alert("开启虚拟货主管理时，不允许添加货主为全部的系统自定义配置。");
                return;
            }
            // Owner 0 with warehouse 0 is refused because a global configuration for all owners
            // and all warehouses already exists.
            if (owner_id == 0 && warehouse_id == 0)
            {
                Alert("系统中已存在全局配置，不能独立添加全部货主、全部仓库的功能配置！");
                return;
            }
            try
            {
                DB.Exec("sys_setting_user_defined_insert", owner_id, warehouse_id);
            }
            catch (DbException ex)
            {
                // A violation of the owner-and-warehouse unique key is shown as a readable
                // duplicate message. The dialog stays open.
                ShowException(ex, new Dictionary<string, string> {
					{"UK_sys_setting_user_defined_owner_and_warehouse","该货主、仓库已在自定义配置中存在"}});
                return;
            }
            EndDialog(1);
        }


    }

}
