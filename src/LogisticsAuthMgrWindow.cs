/*
 * Lists every logistics authorization in #auto_list and acts on the checked non-header row. Add
 * and change open LogisticsAuthDetailWindow modally, passing the row's record id when changing,
 * and refresh the list after IDOK. The disable menu command runs a database call on the checked
 * record. The authorize menu command builds a state string from the session, the record and a
 * mapped auth type, then opens the system browser at an authorize address with that state
 * appended.
 */
using Htmlayout;
using System;
using System.Windows.Forms;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/logistics/logistics_auth_mgr.html",
                Style = Style.WS_CAPTION | Style.WS_THICKFRAME,
                Title = "热敏授权", Width = 850, Height = 600)]
    class LogisticsAuthMgrWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#auto_list").DbBind("cfg_logistics_auth_all");
        }

        //添加授权信息
        [Click("#btn_add")]
        private void OnClickAdd()
        {
            if (this.DoModal("LogisticsAuthDetailWindow") == (int)IDOK)
            {
                Q("#auto_list").Xcall("refresh");
            }
        }

        //更改授权信息
        [Click("#btn_chg")]
        private void OnClickChg()
        {
            // Only a checked row that is not the header counts. When nothing is checked, the user
            // is alerted and no dialog opens.
            Element elRow = Q("#auto_list > tr:not(.header):checked");
            if (elRow == null)
            {
                Alert("请选择需要修改的授权");
                return;
            }
            int nRecid = (int)elRow.RecId();
            if (this.DoModal<LogisticsAuthDetailWindow, int>(null, nRecid) == (int)IDOK)
            {
                Q("#auto_list").Xcall("refresh");
            }
        }

        //停用授权信息
        [Command("#mnu_disable_auth")]
        private void OnClickDisAuth()
        {
            Element elRow = Q("#auto_list > tr:not(.header):checked");
            if (elRow == null)
            {
                Alert("请选择需要停用的授权");
                return;
            }
            long nRecid = elRow.RecId();
            try
            {
                DB.Exec("cfg_logistics_auth_disabled", nRecid);
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
            }
        }

        //授权菜单
        [Command("#mnu_auth")]
        private void OnClickAuth()
        {
            Element elRow = Q("#auto_list > tr:not(.header):checked");
            if (elRow == null)
            {
                Alert("请选择需要授权信息");
                return;
            }
            long nRecid = elRow.RecId();
            // The stored auth_type is mapped before it goes into the state string: 0 becomes 1, 1
            // becomes 3, and any other value stops with an unsupported-type alert.
            int nType = elRow.GetData("auth_type", 0);
            if (nType == 0)
            {
                nType = 1;
            }
            else if (nType == 1)
            {
                nType = 3;
            }
            else
            {
                Alert("授权类型不支持");
                return;
            }
            string authorize_no = elRow.Q("[field=authorize_no]").GetValue().ToString();
            string shop_name = elRow.Q("[field=shop_name]").GetValue().ToString();
            // The state is session id, record id and mapped type, each followed by a dash, for
            // example "SID-12-3-". The appended value is that state, then the MD5String of
            // authorize number + shop name + state, then "-wms".
            string state = Session.SID() + "-" + nRecid + "-" + nType + "-";
            string state_md5 = (authorize_no + shop_name + state).MD5String();
            //调用系统策略。通过浏览器调用erp网站
            System.Diagnostics.Process.Start("https://oauth.taobao.com/authorize?response_type=code&client_id=YOUR_CLIENT_ID&redirect_uri=http%3A%2F%2Ferp.auth-portal.example%2Fauth_wms.php&state=" + state + state_md5 + "-wms");
        }
    }
}
