/*
 * Lists login accounts in #account_detail and lets the user add, edit, delete or reset the
 * password of the checked row, each through a modal dialog. The handlers all read the checked row
 * and its record id. A dialog result of 1 means success, and only then is the table or the edited
 * row refreshed.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control {
    [Window( Title="登陆账户", View ="setting/safety/login_account.html",Width=900,Height=600, Style=Style.WS_CHILD)]  
    class LoginAccountWindow : BaseWindow< int > {

        public LoginAccountWindow() { }

        protected override void OnLoad() {
            // A positive args limits the list to the accounts of that user id; zero or a negative
            // value shows every account.
            if( args > 0 ) {
                Q("#account_detail").DbPageBind("sys_login_account_by_userid",args);
            } else {
                Q("#account_detail").DbPageBind("sys_login_account_all");
            }
        }

        [Click("#btn_new_account")]
        void OnNew() {
            // An empty dictionary has neither accountId nor employeeId, so AccountEditWindow opens
            // in new-account mode and the user chooses the employee.
            if( DoModal<AccountEditWindow,Dictionary<string,object>>(null,new Dictionary<string, object> { }) == 1 ) {
                Q("#account_detail").Xcall("refresh");
            }
        }

        [Click("#btn_modify_account"),DblClickTR("#account_detail")]
        void OnModify() {
            var el = Q("#account_detail tr:checked");
            if( el == null ) {
                Alert("请先选择要编辑的帐号!");
                return;
            }
            var account_id = el.RecId();
            if( account_id == 1 ) {
                Alert("系统内置账号，不能修改！");
                return;
            }
            var args = new Dictionary<string, object>  { { "accountId", account_id}, };

            if( DoModal<AccountEditWindow,Dictionary<string,object>>(null, args ) == 1 ) {
                // Only the edited row is rebound from the database, and rec_id is set on it again
                // so the row still carries its id.
                el.Bind("sys_login_account_get_detail",account_id).SetAttr ("rec_id",account_id );
            }
        }

        [Click("#btn_del_account"),Command("#mnu_delete")]
        void OnDelete() {
            var el = Q("#account_detail tr:checked");
            if( el == null ) {
                Alert("请先选择要删除的帐号！");
                return;
            }
            var account_id = el.RecId();
            if( account_id == 1 ) {
                Alert("系统内置账号，不能删除！");
                return;
            }
            var account = el.Q("[field='account']").GetText();
            if( !Confirm( "确定想要删除帐号：“" + account + "”?" ) ) return;
            DB.Exec("sys_login_account_delete",account_id);
            // The row is removed from the table directly instead of reloading the whole list.
            el.Destroy(true);
        }
        
        [Command("#mnu_modify_secrect")]
        void OnModifySecret() {
            var el = Q("#account_detail tr:checked");
            if( el == null ) {
                Alert("请先选择要修改的帐号！");
                return;
            }
            // Passing accountId puts SecretEditWindow in admin mode, where it sets the password by
            // account id without asking for the old one.
            var args = new Dictionary<string, object>  { { "accountId", el.RecId()},};
            if( DoModal<SecretEditWindow,Dictionary<string,object>>(null, args ) == 1 ) {
                return;
            }
        }
    }
}
