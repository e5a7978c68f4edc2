/*
 * A dialog that adds or edits one purchase provider, using args as the provider id, where 0 means
 * a new record. On load, an existing record is bound into the #provider_info form and its key
 * fields are locked. On save, the same form is either inserted or updated. The dialog closes with
 * IDOK only after a successful write, which ProviderWindow checks before refreshing its list.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;
using RaldeRix.Service;
namespace RaldeRix.Control
{
    [Window(View = "setting/basic/purchase_provider/purchase_provider_setting.html", Title = "供应商设置", Width = 700, Height = 350)]
    class ProviderSettingWindow : BaseWindow<int>
    {
        public ProviderSettingWindow()
        {
            
        }
        protected override void OnLoad()
        {
            if (args > 0) {
                Q("#provider_info").DbBind("purchase_provider_get", args);
                // The row is read again because the form binding does not return the create_method
                // value used below.
                var udl = DB.Row("purchase_provider_get", args);
                // When create_method is 1 the name is locked as well; owner and provider number
                // are locked for every existing record.
                if (udl["create_method"].ToInteger() == 1)
                {
                    Q("[field='provider_name']").SetState(ElementState.STATE_DISABLED, 0, true);
                }
                Q("[field='owner_id']").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("[field='provider_no']").SetState(ElementState.STATE_DISABLED, 0, true);
            }
        }
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate()) {
                return;
            }
            try {
                var provider_info = Q("#provider_info");
                if (args == 0) {
                    provider_info.DbInsert("purchase_provider_insert");
                } else {
                    // The update is keyed by args, not by a field in the form, so the id cannot be
                    // edited through the form.
                    provider_info.DbUpdate("purchase_provider_update", new Dictionary<string, int>() { { "provider_id", args } });
                }
            }catch(DbException ex) {
                // Unique-key violations are shown as messages for duplicate numbers and duplicate
                // names within one owner. The return keeps the dialog open so the input can be
                // corrected.
                ShowException(ex, new Dictionary<string, string>() {
                    {"UK_purchase_provinder_no", "供应商编号不能重复" },
                    { "UK_purchase_provider_name", "同一货主下供应商名称不能重复" },
                });
                return;
            }
            EndDialog(IDOK);
        }
    }
}
