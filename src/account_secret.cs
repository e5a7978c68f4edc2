/*
 * Holds two password dialogs. SecretEditWindow sets a password: with args it is an admin reset
 * keyed by accountId or employeeId, and without args the user changes their own password and must
 * give the old one. AccountEditWindow creates a login account for an employee or edits an existing
 * one. Its fillAccount offers the employee's own identifiers as account names and decides whether
 * a password must be entered. Both dialogs check that the two password fields match, reject weak
 * passwords with OnWeakPassword and pass passwords to the database as MD5String hashes.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control {
    //用语admin设置帐号密码窗口，或者用户更改密码
    [Window( Title="账户信息", View="setting/safety/secret_edit.html",Width=400, Height=250, Style=Style.WS_DLGFRAME)]  
    class SecretEditWindow : BaseWindow< Dictionary < string, object > > {

        public SecretEditWindow() { }

        protected override void OnLoad() {
            if ( args != null ) {
                // Admin mode hides the #show_control block, which the self-service mode shows.
                Q("#show_control").SetStyleAttr ( "display", "none" ); 
            }
            else {
                Q("#show_control").SetStyleAttr ( "display", "block" );
            }
        }

        /// <summary>
        /// A password counts as weak when it is under 8 characters or lacks either a digit or a
        /// non-digit. Bit 1 marks a digit and bit 2 any other character, so only a value of 3 means
        /// both are present. For example, abcdefgh gives 2 and is weak, while abcd1234 gives 3 and
        /// passes.
        /// </summary>
        bool OnWeakPassword ( string pwd ) {
            int pwdLen = pwd.Length;
            if ( pwdLen < 8 ) {
                return true;
            }

            int hasNum = 0;
            for ( int i = 0; i < pwdLen; i ++ ) {
                if ( pwd [ i ] >= '0' && pwd [ i ] <= '9' ) {
                    hasNum |= 1;
                }
                else {
                    hasNum |= 2;
                }
            }

            if ( hasNum == 3 ) {
                return false;
            }

            return true;
        }

        [Click("#btn_save")]
        void OnSave() {
             var str = validatePwd();
            // An empty result means validation failed and has already been reported, so the save
            // stops here.
            if( string.IsNullOrEmpty(str) ) {
                return;
            }

            if ( args != null ) {
                if ( OnWeakPassword ( str ) ) {
                    Alert ( "请使用强密码！至少8个字符,包含数字和字母组合" );
                    return;
                }

                // accountId takes precedence; without it, the dictionary must hold employeeId.
                if ( args.ContainsKey ( "accountId" ) ) {
                    DB.Exec("hr_employee_update_pwd2",new Dictionary<string,object>{{"account_id",args["accountId"]},{"password",str.MD5String()}});
                } else {
                    DB.Exec("hr_employee_update_pwd",new Dictionary<string,object>{{"employee_id",args["employeeId"]},{"password",str.MD5String()}});
                }
            }
            else {
                //找到旧密码
                string pwdOld = (string)Q("#old_pwd").GetValue();
                // The plain texts are compared before hashing; both the old and the new password
                // then go to hr_employee_chg_pwd as hashes.
                if( pwdOld == str ) {
                    Alert("新密码与原密码不能相同！");
                    return;
                }

                if ( OnWeakPassword ( str ) ) {
                    Alert ( "请使用强密码！至少8个字符,包含数字和字母组合" );
                    return;
                }



                DB.Exec("hr_employee_chg_pwd",pwdOld.MD5String(), str.MD5String());
            }
            Alert("密码修改成功！");
            EndDialog(1);
        }

        /// <summary>
        /// Returns the new password when the form validates and both entries match; otherwise it
        /// returns an empty string after any alert.
        /// </summary>
        private string validatePwd() {
            //get 新密码
            //get 确认新密码
            if ( !Validate ( ) ) {
                return string.Empty;
            }
            string pwdNew = (string)Q("#pwd").GetValue();

            //check 两次输入的密码一致
            string pwdRepeat = (string)Q("#pwd_confim").GetValue();
            if ( pwdNew != pwdRepeat ) {
                Alert ( "两次输入的密码不一致！" );
                return string.Empty;
            }

            return pwdNew;
        }
    }

    //amdin设置账户密码，或者新建账户信息窗口
    [Window( Title="账户信息", View="setting/safety/account_edit.html",Width=500, Height=300, Style=Style.WS_DLGFRAME)]  
    class AccountEditWindow : BaseWindow< Dictionary < string, object > > {

        public AccountEditWindow() {}

        /// <summary>
        /// accountId opens an existing account for editing with the employee picker disabled.
        /// employeeId preselects and locks the employee for a new account. In any other case the
        /// user picks the employee.
        /// </summary>
        protected override void OnLoad() {
            if ( args != null ) {
                if ( args.ContainsKey ( "accountId" ) ) {
                    //编辑
                    //账户，密码模式
                    //初始化账户，密码到账户表
                    Q("#detail").DbBind("sys_login_account_get2",args["accountId"]);
                    Q("#select_user").SetState( ElementState.STATE_DISABLED, 0 );
                }
                else if( args.ContainsKey("employeeId") ) {
                    //新建
                    Q("#select_user").SetValue( args["employeeId"] ).SetState( ElementState.STATE_DISABLED, 0 );
                }
            }

            // Runs in every case, so the account choices and the password mode match the employee
            // currently selected.
            fillAccount();
        }

        //验证一致性
        bool validatePwd() {
            if ( !Validate ( ) ) {
                return false;
            }

            //check 两次输入的密码一致
            string pwdNew = (string)Q("#pwd").GetValue();
            string pwdRepeat = (string)Q("#pwd_confim").GetValue();
            if ( pwdNew != pwdRepeat ) {
                Alert ( "两次输入的密码不一致！" );
                return false;
            }

            return true;
        }

        bool OnWeakPassword ( string pwd ) {
            int pwdLen = pwd.Length;
            if ( pwdLen < 8 ) {
                return true;
            }

            int hasNum = 0;
            for ( int i= 0; i < pwdLen; i ++ ) {
                if ( pwd [ i ] >= '0' && pwd [ i ] <= '9' ) {
                    hasNum |= 1;
                }
                else {
                    hasNum |= 2;
                }
            }

            if ( hasNum == 3 ) {
                return false;
            }

            return true;
        }

        [Click("#btn_save")]
        void OnSave() {
            if ( !Validate ( ) ) {
                return;
            }
        
            try {
                // Edit mode saves the #detail fields through DbUpdate and skips the password
                // checks below.
                if(args.ContainsKey("accountId")) {
                    //编辑窗口
                    Q("#detail").DbUpdate("sys_login_account_update",args["accountId"]);

                } else {
                    //新添加
                    if( Q("#select_user").GetValue() == null ) {
                        Alert("请选择员工！");
                        return;
                    }
                    int employeeId = (int)Q("#select_user").GetValue();


                    string pwdNew;                 
                    // fillAccount sets mode to pwd only when the employee has no password yet. In
                    // that case a new password is required; otherwise an empty string is sent as
                    // the password.
                    if( Attr("mode") == "pwd" ) {
                        //账户密码模式
                        if( !validatePwd() ) return;
                        //password
                        pwdNew = (string)Q("#pwd").GetValue();
                        if ( OnWeakPassword ( pwdNew ) ) {
                            Alert ( "请使用强密码！至少8个字符,包含数字和字母组合" );
                            return;
                        }
                        pwdNew  = pwdNew.MD5String();
                    }
                    else {
                        pwdNew = String.Empty;
                    }

                    var loginAccount = Q("#select_account").GetValue();
                    DB.Exec( "sys_login_account_insert",
                        new Dictionary<string,object> { { "employee_id", employeeId }, { "account", loginAccount }, { "password", pwdNew }}
                        );
                }
            } catch( DbException e ) {
                // A violation of the UK_sys_login_account key is shown as a duplicate account name
                // message, and the dialog stays open.
                ShowException( e, new Dictionary<string, string> {
					{ "UK_sys_login_account", "同名账户已经存在！" }
				} );
                return;
            }
            Alert("保存成功！");
            EndDialog(1);
        }

        [SelectChanged("#select_user")]
        void OnSelectUserChange() {
            fillAccount();
        }

        /// <summary>
        /// Rebuilds the account-name choices from the selected employee. It clears the popup, then
        /// adds each non-empty value of employee_no, shortname, fullname, mobile_no, qq and email
        /// once, using dict to skip repeats. For example, an employee whose shortname equals
        /// fullname gets a single option for both.
        /// </summary>
        void fillAccount() {
            var employeeId = Q("#select_user").GetValue();
            Row employee = DB.Row("hr_employee_get",employeeId);
            var popup = Q("#select_account").Q("popup");
            popup.Clear(true);//清除
            //填充数据到popup
            var dict= new Dictionary<string,object>();
            // No employee chosen yet: the popup stays empty.
            if( employee == null ) return;
            foreach( var kv in employee ) {
                var fieldValue = kv.Value.ToString();
                if( string.IsNullOrEmpty(fieldValue) ) continue;
                switch( kv.Key ) {
                case "employee_no":
                case "shortname":
                case "fullname":
                case "mobile_no":
                case "qq":
                case "email":
                    if( dict.ContainsKey(fieldValue) ) continue;
                    dict[fieldValue] = 1;
                    popup.Append( new Element("option", kv.Value), true );
                    break;
                }
            }//fill popup

            //选择用户修改，判断选择的用户是否设置过密码
            SetAttr("mode", employee["has_password"].ToBool() ? null : "pwd");
            Field("password").SetValue(string.Empty);
        }
    }
}
