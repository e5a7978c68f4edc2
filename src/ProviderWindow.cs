/*
 * The provider list screen: it searches providers, enables or disables the selected ones, opens
 * ProviderSettingWindow to add or edit one, and imports providers. Every change refreshes
 * #provider_list afterwards, and adding or editing refreshes only when the dialog returns IDOK.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;
namespace RaldeRix.Control
{
    [Window(View = "setting/basic/purchase_provider/purchase_provider.html", Title = "供应商", Style = Style.WS_THICKFRAME, Width = 768, Height = 1024)]
    class ProviderWindow : BaseWindow<int>
    {
        public ProviderWindow()
        {

        }
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The query string is built from the [qp] fields in the filter bar, so a new filter
            // needs only the qp attribute in the view.
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#provider_list")
                .DbPageBind("purchase_provider_query", qp);
        }
        [Command("#mnu_disabled"), Click("#btn_disabled")]
        void OnClickDisabled()
        {
            var selected_id = Q("#provider_list").SelectedRowsId();
            if (selected_id.Count == 0) {
                Alert("请选择停用的供应商");
                return;
            }
            // The selected ids reach the database only through this call; the status call that
            // follows passes just the flag, so the two must run in this order.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(selected_id));
            // A flag of 1 disables the selected providers; OnClickEnabled sends 0 through the same
            // procedure.
            DB.Exec("purchase_provider_chg_disable_status", 1);
            Alert("停用成功！");
            Q("#provider_list").Xcall("refresh");
        }
        [Command("#mnu_enabled"), Click("#btn_enabled")]
        void OnClickEnabled()
        {
            var selected_id = Q("#provider_list").SelectedRowsId();
            if (selected_id.Count == 0) {
                Alert("请选择启用的供应商");
                return;
            }
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(selected_id));
            DB.Exec("purchase_provider_chg_disable_status", 0);
            Alert("启用成功！");
            Q("#provider_list").Xcall("refresh");
        }
        [Click("#btn_add")]
        void OnClickAdd()
        {
            // Passing 0 opens the settings dialog in add mode.
            if (DoModal<ProviderSettingWindow, int>(null, 0) == IDOK) {
                Q("#provider_list").Xcall("refresh");
            }
        }
        [DblClickTR("#provider_list"), Click("#btn_modified")]
        void OnClickModified()
        {
            // A double-click or the edit button both use the checked row; if no row is checked the
            // query gives null and the alert is shown.
            var provider_list = Q("#provider_list > tr:checked");
            if (provider_list == null) {
                Alert("请选择供应商!");
                return;
            }
            // The row's record id becomes the dialog's args, which puts the dialog in edit mode.
            if (DoModal<ProviderSettingWindow, int>(null, (int)provider_list.RecId()) == IDOK) {
                Q("#provider_list").Xcall("refresh");
            }
        }
        [Click("[import_code='purchase_provider'] button")]
        void OnImport(Element btn)
        {
            var retVal = Q("[import_code=purchase_provider]").Xcall("import", 0);
            // The import call returns either a dictionary whose "error" entry holds a message, or
            // a count; a count of 0 is treated as a failure.
            if(retVal is Dictionary<string, object>) {
                Alert((string)((Dictionary<string,object>)retVal)["error"]);
                return;
            }
            if (retVal.ToInteger() == 0) {
                Alert("导入失败");
                return;
            }
            Q("#provider_list").Xcall("refresh");
        }
    }
}
