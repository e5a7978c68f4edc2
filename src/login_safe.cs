/*
 * Holds two safety-settings windows. LoginSafeSecretWindow shows QR codes for a one-time-password
 * secret and for app downloads, and can reset the secret and redraw its code. LoginSafeWindow
 * turns login IP control on or off in DB.Cfg, keeping the current value in loginCtrl. It also
 * manages the IP whitelist, the account whitelist and the login logs on tabs. Its add and edit
 * buttons open LoginIpDetailWindow or LoginUserDetailWindow and refresh the list only when the
 * dialog returns 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;

using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control {

    //刷新动态口令提示框
    [Window( Title="动态口令",View="setting/safety/dyncode_secret.html", Width=600, Height=300,Style=Style.WS_THICKFRAME)]
    class LoginSafeSecretWindow : BaseWindow<Dictionary<string,object>> {
        public LoginSafeSecretWindow() {}

        protected override void OnLoad() {
            // args must hold name and secret here. employee_id is read only on a reset, and passwd
            // only when users reset their own secret.
            ShowBarcode((string)args["name"],(string)args["secret"]);
            string url;
            url = "barcode:encoding=58;notext=1;value=" + Uri.EscapeUriString("http://downloads.example/update/authenticator.apk");
            Q("#android").SetAttr("src",url);
            url = "barcode:encoding=58;notext=1;value=" + Uri.EscapeUriString("https://itunes.apple.com/us/app/google-authenticator/id388497605?mt=8");
            Q("#ios").SetAttr("src",url);
        }

        void ShowBarcode(string name,string secret) {
            //qrcode 支持android,ios
            string url = "otpauth://totp/WDTERP-V2:" + Uri.EscapeUriString(name) + "?secret=" + secret + "&issuer=WDTERP-V2";
            string uri = "barcode:encoding=58;notext=1;value=" + Uri.EscapeUriString(url);
            Q("#dyncode1").SetAttr("src",uri);

            //manually
            uri = "barcode:encoding=58;notext=1;value=" + Uri.EscapeUriString(secret);
            Q("#dyncode2").SetAttr("src",uri);
        }

        [Click("#reset_secret")]
        void OnClickResetSecret() {
            if( !Confirm("确定重置动态口令？") )
                return;

            var employeeId = args["employee_id"].ToInteger();
            // The secret is changed in the database first, and the new value is then read back to
            // redraw the code.
            DB.Exec("hr_employee_reset_dyncode_secret",employeeId);//使得secret字符串更新 未重置的自动生成
            Row row;
            // When the employee is the logged-in user and a password was passed, the secret is
            // read with that password; otherwise it is read by employee id.
            if( (employeeId == Session.UID()) && args.ContainsKey("passwd") ) {
                //admin 查看本人dyncode
                row = DB.Row("hr_employee_get_my_dyncode_secret", args["passwd"]);
            } else {
                row = DB.Row("hr_employee_get_dyncode_secret",employeeId);
            }
            ShowBarcode((string)args["name"],(string)row["secret"]);
            Alert("重置成功");
        }

        [Click(".link")]
        void OnClickUrl(Element e) {
            Utils.ShellExec(e.Attr("href"));
        }

    };

    [Window(Title="安全登录",View="setting/safety/login_safe.html",Style=Style.WS_THICKFRAME, Width=700, Height=500)]
    class LoginSafeWindow : BaseWindow<object> {
        int loginCtrl;
        public LoginSafeWindow() { }
        protected override void OnLoad() {
            // For UID 1 the disabled state is cleared on the switch; for any other user the switch
            // keeps the state it has in the page.
            if( Session.UID() == 1 )
                Q("#enable_login_ctl").SetState(0,ElementState.STATE_DISABLED);
            var cfg = DB.Cfg["login_enable_ip_control"];
            loginCtrl = cfg.ToInteger(); // 0 或 1
            Q("#enable_login_ctl").SetValue(loginCtrl);

            Row ipObj = DB.Row("sys_client_ip");
            Q("#cur_client_ip").SetValue(ipObj["client_ip"]);

            Q("#ip_list").DbBind("cfg_login_ip_whitelist_all");
        }

        protected override void OnUnload() {
        }

        //切换tab页
        [Expanded("#login_tabs")]
        void OnTabChange() {
           BindTab("#login_tabs",OnBindTab,1);
        }

        //实现tab页面相应的数据填充DB.Bind
        void OnBindTab ( string name, Element el , int goodsID) {
            // Binds only the list of the named tab; any other name binds nothing. The ip_whitelist
            // list is also bound in OnLoad, so it shows before any tab change.
            switch( name ) {
            case "ip_whitelist":
                el.Q("#ip_list").DbBind("cfg_login_ip_whitelist_all");
                return;
            case "user_whitelist":
                el.Q("#user_list").DbBind("cfg_login_user_whitelist_all");
                return;
            case "login_ip_log":
                el.Q("#login_ip_log").DbPageBind("cfg_login_ip_log_get_all");
                return;
            case "operation_log":
                el.Q("#operation_log").DbPageBind("cfg_login_admin_log_get_all");
                return;
            }
        }

        //保存切换设置
        [SelectChanged("#enable_login_ctl")]
        void OnClickStateLoginCtl() {
            int state = (int)Q("#enable_login_ctl").GetValue();// 这里只能是0/1
            // Confirmation is asked only when turning control on from off. Declining puts the
            // switch back to 0 and leaves DB.Cfg unchanged. Turning control off saves without
            // asking.
            if(state != 0 && loginCtrl == 0){
                //要打开
                if ( !Confirm( "确定开启安全登录控制吗？" ) ){
                    Q("#enable_login_ctl").SetValue(0);
                    return;
                }
            }
            DB.Cfg["login_enable_ip_control"] = state;
            // loginCtrl follows the saved value, so the next change knows the previous state.
            loginCtrl = state;
        }

        //IP地址保存
        [Click("#btn_new_ip")]
        void OnClickNewIp() {
            if (DoModal<LoginIpDetailWindow,int>(null, 0) == 1){
                Q("#ip_list").Xcall("refresh");
            }
        }

        [Click("#btn_modify_ip"),DblClickTR("#ip_list")]
        void OnClickModifyIp() {
            var el = Q("#ip_list>tr:checked");
            if( el == null ) {
                Alert("请选择IP地址");
                return;
            }
            if (DoModal<LoginIpDetailWindow,int>(null, el.AttrInt("rec_id",0)) == 1){
                Q("#ip_list").Xcall("refresh");
            }
        }

        [Click("#btn_delete_ip")]
        void OnClickDeleteIp() {
            var el = Q("#ip_list > tr:checked");
            if( el == null ) {
                Alert("请选择要删除的IP地址");
                return;
            }
            var str = el.Field("ip").GetValue();
            if( !Confirm("确定删除IP:" + str + "吗?") ) return;
            var rec_id = el.AttrInt("rec_id",0);
            // Both the record id and the IP text are passed to the delete procedure.
            DB.Exec("cfg_login_ip_whitelist_delete",rec_id,str);
            //重新拉数据
            Q("#ip_list").Xcall("refresh");
        }

        //账户保存
        [Click("#btn_new_user")]
        void OnClickNewUser() {
            if (DoModal<LoginUserDetailWindow,int>(null, 0) == 1){
                Q("#user_list").Xcall("refresh");
            }
        }

        [Click("#btn_modify_user"),DblClickTR("#user_list")]
        void OnClickModifyUser() {
            var el = Q("#user_list>tr:checked");
            if( el == null ) {
                Alert("请选择账号");
                return;
            }
            if (DoModal<LoginUserDetailWindow,int>(null, el.AttrInt("rec_id",0)) == 1){
                Q("#user_list").Xcall("refresh");
            }
        }

        [Click("#btn_delete_user")]
        void OnClickDeleteUser() {
            var el = Q("#user_list>tr:checked");
            if( el == null ) {
                Alert("请选择要删除的白名单用户");
                return;
            }

            object str = el.Field("shortname").GetValue();
            if( !Confirm("确定删除用户白名单”" + str + "”") ) return;
            var rec_id = el.RecId();
            DB.Exec("cfg_login_user_whitelist_delete", rec_id, str);

            //重新拉数据
            Q("#user_list").Xcall("refresh");
        }

        [Click("#btn_add_whitelist")]
        void OnClickAddWhitelist() {
            var el = Q("#login_ip_log>tr:checked");
            if( el == null ) {
                Alert("请选中要加入白名单的IP");
                return;
            }
            var str = el.Field("ip").GetValue();

            // The IP of the checked login-log row is refused if the whitelist already has it.
            // After confirmation it is inserted as a range whose two bounds are equal.
            var r = DB.Row("cfg_login_ip_whitelist_exists_ip",str);
            if( r != null ) {
                Alert("IP白名单包含" + str);
                return;
            }

            if( !Confirm("确定将IP:" + str + "加入白名单")) return;
            DB.Exec("cfg_login_ip_whitelist_insert",str,str,0,0);
            Alert("导入IP白名单成功!");
        }
    }
}
