/*
 * Edits one login IP whitelist entry, which is either a single address or a range, together with
 * its disabled flag. args is the record id: zero means a new entry; otherwise OnLoad reads the row
 * and picks the mode by comparing ip_min with ip_max. The radio buttons switch which inputs are
 * enabled. OnClickSave checks the active inputs with IsValidIp and OnInetaddr, then updates or
 * inserts and closes the dialog with 1.
 */
using Htmlayout;
using CommonUtil;

using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control {
    //IP详细设置参数
    [Window( View="setting/safety/login_ip_detail.html",Title="登录IP编辑",Style=Style.WS_THICKFRAME,Width=440, Height=240)]
    class LoginIpDetailWindow : BaseWindow<int> {
        public LoginIpDetailWindow() { }
        
        protected override void OnLoad() {
            if( args == 0 ) {
                return;
            }
            var row = DB.Row("cfg_login_ip_whitelist_get",args);
            if(row == null) {
                Alert("无效的参数传递");
                // Result 2 closes the dialog without saving, so a caller that refreshes only on 1
                // leaves its list as it is.
                EndDialog(2);
                return;
            }
            string ipMin =(string)row["ip_min"];
            string ipMax = (string)row["ip_max"];
            bool isDisabled = (int)row["is_disabled"] != 0;
            //判断
            if(ipMin != ipMax) {
                Q("#ip_range").SetState( ElementState.STATE_CHECKED ); 
                Q("#ip_minvalue").SetValue(ipMin).SetState( 0, ElementState.STATE_DISABLED );
                Q("#ip_maxvalue").SetValue(ipMax).SetState( 0, ElementState.STATE_DISABLED);

                Q("#ip_ipvalue").SetState( ElementState.STATE_DISABLED); 
                Q("#ip_address").SetState( 0, ElementState.STATE_CHECKED ); 
            }else {
                Q("#ip_address").SetState( ElementState.STATE_CHECKED ); 
                Q("#ip_ipvalue").SetValue(ipMin).SetState( 0, ElementState.STATE_DISABLED );

                Q("#ip_minvalue").SetState( ElementState.STATE_DISABLED); 
                Q("#ip_maxvalue").SetState( ElementState.STATE_DISABLED); 
            }
            Q("#ip_disabled").SetValue(isDisabled);
        }

        protected override void OnUnload() {
        }

        //点击单选按钮
        [ButtonStateChanged("[field='iptype']:checked")]
        void OnSelectIpType(Element e ) {
            int iptype = e.AttrInt("value",0);
            //iptype 2为ip的范围
            if( 1 == iptype ) {
                // Value 1 selects a single address, so the range inputs are disabled and the
                // single input is enabled; any other value does the reverse.
                Q("#ip_minvalue").SetState( ElementState.STATE_DISABLED, 0 );
                Q("#ip_maxvalue").SetState( ElementState.STATE_DISABLED, 0 );

                Q("#ip_ipvalue").SetState( 0, ElementState.STATE_DISABLED );
            }else {
                Q("#ip_ipvalue").SetState( ElementState.STATE_DISABLED, 0 );

                Q("#ip_minvalue").SetState( 0, ElementState.STATE_DISABLED );
                Q("#ip_maxvalue").SetState( 0, ElementState.STATE_DISABLED );
            }
        }

        //保存ip地址是否启用，启用新ip
        [Click("#btn_save")]
        void OnClickSave() {
            //判断输入运用ip地址
            int iptype = Q("[field='iptype']:checked").AttrInt("value",0);
            string ipminValue,ipmaxValue;
            if( 1 == iptype ) {
                string ipValue = (string)Q("#ip_ipvalue").GetValue();
                // Only null is rejected here. An empty string still fails in IsValidIp, because
                // splitting it gives one part, not four.
                if( ipValue == null ) {
                    Alert ( "IP地址不能为空");
                    return;
                }
                if( IsValidIp(ipValue) == false ){
                    Alert ( "请输入正确的IP地址" ) ;
                    return;
                }
                // A single address is stored as a range with equal bounds, which is how OnLoad
                // recognises it later.
                ipminValue = ipmaxValue = ipValue;
            }else {
                ipminValue = (string)Q("#ip_minvalue").GetValue();
                ipmaxValue = (string)Q("#ip_maxvalue").GetValue();
                if(string.IsNullOrEmpty(ipminValue) || string.IsNullOrEmpty(ipmaxValue)) {
                    Alert ( "IP地址不能为空" ) ;
                    return;
                }
                if( IsValidIp(ipminValue) == false || IsValidIp(ipmaxValue) == false ) {
                    Alert ( "请输入正确的IP地址" ) ;
                    return;
                }
                if(OnInetaddr(ipmaxValue) < OnInetaddr(ipminValue)) {
                    Alert("起始IP不能大于结束IP!");
                    return;
                }
            }
            //更新ip
            if(args!=0) {
                DB.Exec("cfg_login_ip_whitelist_update", ipminValue, ipmaxValue,Q("#ip_disabled").GetValue(),args);
            }else {
                //新建ip
                DB.Exec("cfg_login_ip_whitelist_insert", ipmaxValue, ipminValue, 1,Q("#ip_disabled").GetValue());
            }
            Alert("保存成功！");
            EndDialog(1);
        }

        //判断ip是否合法的ip地址
        bool IsValidIp ( string ipAddress ) {
            var ipComponents = ipAddress.Split('.');
            var componentsCount = ipComponents.Length;

            if ( componentsCount != 4 ) return false;

            for ( var i = 0; i < componentsCount; i++ ) {
                int num = ipComponents[i].ToInteger();
                if ( num < 0 || num > 255 )
                    return false;
            }
            return true;
        }

        //IP 对应 int  
        int OnInetaddr(string ipAddress){
            var components = ipAddress.Split('.');
            //每左移8位组成8位组成长度为32位的整数
            var intAddress = (components[0].ToInteger() << 24) + (components[1].ToInteger() << 16) +
                (components[2].ToInteger() << 8) + components[3].ToInteger();
            return intAddress;
        }
    }
}
