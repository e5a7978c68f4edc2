/*
 * Adds or edits one entry of the account whitelist. args is the employee id of an existing entry,
 * or zero for a new one. In edit mode the employee picker is locked, so saving changes only
 * is_disabled. A new entry needs an employee chosen first. The dialog closes with 1 after either
 * kind of save.
 */
using System.Collections.Generic;
using Htmlayout;

using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control {
    [Window( View="setting/safety/login_user_detail.html",Title="账号白名单编辑",Style=Style.WS_THICKFRAME, Width=490, Height=300)]
    class LoginUserDetailWindow : BaseWindow<int> {
        public  LoginUserDetailWindow() {
        }

        protected override void OnLoad() {
            if( args == 0 )
                return;
            Q("#user_info").Bind("cfg_login_user_whitelist_get",args);
            Q("[field='employee_id']").SetState( ElementState.STATE_DISABLED );
        }

        protected override void OnUnload() {
        }

        //保存 添加新帐号，或者修改账号 状态
        [Click("#btn_save")]
        void OnClickSave() {
            //账号id
            int rec_id = args;
            var is_disabled = Field("is_disabled").GetValue();
            // Edit mode keys the update by args, the employee id the dialog was opened with.
            if( rec_id != 0 ){
                //更新账户状态
                 DB.Exec("cfg_login_user_whitelist_update",
                        new Dictionary<string,object>{{"employee_id",rec_id},{"is_disabled",is_disabled}});
            }else{
                //新用户employee_id
                 if( Field("employee_id").GetValue() == null ){
                     Alert("请选择员工！");
                     return;
                 }
                 // The chosen employee id becomes the key of the new whitelist entry.
                 rec_id = (int)Field("employee_id").GetValue();
                 DB.Exec("cfg_login_user_whitelist_insert",
                        new Dictionary<string,object>{{"employee_id",rec_id},{"is_disabled",is_disabled}});
            }
             Alert("保存成功！");
             EndDialog(1);
        }
    }
}
