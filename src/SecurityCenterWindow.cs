/*
 * Security center window whose tabs each load their own data when shown: a risk monitor,
 * sensitive-data search, IP and account whitelists, a failed-login IP log and security settings.
 * Tab changes go through BindTabRefresh, which finds the current tab's content panel and calls
 * OnBindTab with its name. The monitor tab scores how many guarded settings are switched off and
 * loads two charts into embedded browser controls. The host and web fields are filled by InitWeb
 * before each chart URL is built. Whitelist edits open modal detail windows and refresh the list
 * when they return 1.
 */
using System;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control {
    [WindowAttribute(View = "setting/safety/security_center.html", Title = "安全中心", Style=Style.WS_THICKFRAME|Style.WS_OVERLAPPEDWINDOW|Style.WS_CAPTION,Width = 768, Height = 1024)]
    class SecurityCenterWindow : BaseWindow<object> {

        /// <summary>
        /// Filled by InitWeb on each chart load; empty until then.
        /// </summary>
        private string host=string.Empty;
        /// <summary>
        /// Holds the browser control most recently fetched by InitWeb, so each chart method must
        /// call InitWeb before navigating.
        /// </summary>
        private dynamic web;

        protected override void OnLoad()
        {
            Q("[panel='monitor']").SetState(ElementState.STATE_CURRENT | ElementState.STATE_COLLAPSED, 0, true);
            BindTab("#login_tabs", new Action<string, Element, int>(OnBindTab), 1);
        }

        protected override void OnUnload() {

        }

        [Expanded("#login_tabs")]
        private void OnTabChange() {
            BindTabRefresh("#login_tabs", new Action<string, Element, int>(OnBindTab));
        }

        /// <summary>
        /// Resolves the current tab in the strip, then finds the content element whose name matches
        /// that tab's panel attribute. It invokes the action with the name and that element first,
        /// and any extra values from index 3 on.
        /// </summary>
        private void BindTabRefresh(string tabSelector, Delegate action, params object[] ext) {
            Element element = Q(tabSelector);
            Element panel = element.Q(".strip > [panel]:current");
            if (panel == null) return;

            string name = panel.Attr("panel");
            // Rebinds panel from the tab header to the same-named content element under the tab
            // control's root.
            panel = element.Q(string.Format(":root > [name='{0}']", name));
            object[] args = new object[ext.Length + 3];
            args[0] = name;
            args[1] = panel;
            Array.Copy(ext, 0, args, 3, ext.Length);
            try { action.DynamicInvoke(args); }
            catch (System.Reflection.TargetInvocationException ex) {
                // Unwraps the reflection wrapper so callers see the exception thrown inside the
                // handler.
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Chooses what to load by tab name. Search-based tabs clear the shared search fields
        /// before binding page 0.
        /// </summary>
        private void OnBindTab(string name, Element el, int notUse)
        {
            switch (name)
            {
                case "monitor":
                    loadMonitorData();
                    break;
                case "employee_data_monitor":
                    S("#search_condition edit").SetValue(string.Empty);
                    S("#search_condition widget").ChangeState(false, ElementState.STATE_CHECKED);
                    S("#search_condition widget").SetState(ElementState.STATE_EMPTY);
                    el.Q("#employee_list").DbPageBind("cfg_login_employee_data_monitor_query",0);
                    break;
                case "ip_whitelist":
                    Row row = DB.Row("sys_client_ip");
                    Q("#cur_client_ip").SetValue(row["client_ip"]);
                    el.Q("#ip_list").DbBind("cfg_login_ip_whitelist_all");
                    break;
                case "user_whitelist":
                    el.Q("#user_list").DbBind("cfg_login_user_whitelist_all");
                    break;
                case "login_ip_log":
                    el.Q("#login_ip_log").DbPageBind("cfg_login_ip_log_get_all");
                    break;
                case "security_setting":
                    // Applies a state change to the IP-control switch only for the session whose
                    // UID is 1.
                    if (Session.UID() == 1) Q("#enable_login_ctl").SetState(0, ElementState.STATE_DISABLED);
                    // Save starts disabled and the switches are loaded from the config cache each
                    // time this tab is shown.
                    Q("#btn_save").ChangeState(true, ElementState.STATE_DISABLED);
                    Q("#enable_login_ctl").SetValue(DB.Cfg.Get("login_enable_ip_control").ToInteger());
                    Q("#enable_export_ctl").SetValue(DB.Cfg.Get("export_mobile_auth_check").ToInteger());
                    Q("#enable_disable_ctl").SetValue(DB.Cfg.Get("employee_account_auto_disable").ToInteger());
                    Q("#enable_fuzzy_ctl").SetValue(DB.Cfg.Get("sys_employee_fuzzy_click_count").ToInteger());
                    break;
                case "operation_log":
                    S("#search_condition edit").SetValue(string.Empty);
                    S("#search_condition widget").SetValue(0);
                    el.Q("#operation_log").DbPageBind("cfg_login_admin_log_query", 0);
                    break;
            }
        }

        /// <summary>
        /// Refreshes the timestamp and risk score, binds both today's lists, then reloads both
        /// charts. Each chart re-fetches its own browser control.
        /// </summary>
        private void loadMonitorData() {
            string curTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Q("#last_refresh_time").SetValue("上次刷新时间：" + curTime);
            refreshConfig();
            string todayStr = DateTime.Now.ToString("MM月dd日");
            Q("#fuzzy_list").DbBind("cfg_login_fuzzy_get");
            Q("#employee_fuzzy").SetValue(todayStr + "解密次数");
            Q("#privacy_list").DbBind("cfg_login_privacy_get");
            Q("#employee_privacy_export").SetValue(todayStr + "导出条数");
            fuzzyChartGet();
            privacyChartGet();
        }

        /// <summary>
        /// Every element with a mark_key attribute names a config key. A value of 0 counts as
        /// dangerous and leaves its enable button active. Otherwise the button shows as already
        /// enabled and is disabled.
        /// </summary>
        private void refreshConfig() {
            int dangerousCount = 0;
            ForEach(e => {
                string mark_key = e.Attr("mark_key");
                if (DB.Cfg.Get(mark_key).ToInteger() == 0) {
                    dangerousCount++;
                    e.SetValue("立即开启");
                    e.ChangeState(false, ElementState.STATE_DISABLED);
                }
                else {
                    e.SetValue("已开启");
                    e.ChangeState(true, ElementState.STATE_DISABLED);
                }
                return false;
            }, "[mark_key]");

            // Each disabled setting costs 10 points. For example, 0 off gives 100 (no risk), 2 off
            // gives 80 (low risk) and 3 off gives 70 (high risk).
            int mask = 100 - dangerousCount * 10;
            Q("#mark").SetValue(mask);
            if (mask == 100) {
                Q("#remark").SetValue("无风险");
                Q("#remark").SetStyleAttr("color", "green");
                Q("#mark").SetStyleAttr("color", "green");
                Q("#low_risk_mark_pic").SetStyleAttr("opacity", "0");
                Q("#high_risk_mark_pic").SetStyleAttr("opacity", "0");
                Q("#no_risk_mark_pic").SetStyleAttr("opacity", "1");
            }
            else if (mask < 100 && mask >= 80) {
                Q("#remark").SetValue("低风险预警");
                Q("#remark").SetStyleAttr("color", "#F39A2E");
                Q("#mark").SetStyleAttr("color", "#F39A2E");
                Q("#low_risk_mark_pic").SetStyleAttr("opacity", "1");
                Q("#high_risk_mark_pic").SetStyleAttr("opacity", "0");
                Q("#no_risk_mark_pic").SetStyleAttr("opacity", "0");
            }
            else if (mask < 80) {
                Q("#remark").SetValue("高风险预警");
                Q("#remark").SetStyleAttr("color", "red");
                Q("#mark").SetStyleAttr("color", "red");
                Q("#low_risk_mark_pic").SetStyleAttr("opacity", "0");
                Q("#high_risk_mark_pic").SetStyleAttr("opacity", "1");
                Q("#no_risk_mark_pic").SetStyleAttr("opacity", "0");
            }
        }

        #region 安全监控

        [Click("#refresh picture")]
        private void refresh() {
            loadMonitorData();
        }

        /// <summary>
        /// Sets the clicked element's config key to 1 and re-scores, so the button flips to its
        /// enabled state.
        /// </summary>
        [Click("#btn_open")]
        private void OnClickOpenConfig(Element e) {
            string mark_key = e.Attr("mark_key");
            DB.Exec("sys_setting_set", mark_key, 1, "system", 0, 0);
            refreshConfig();
        }

        [SelectChanged("#fuzzy_chart_type")]
        private void OnChangeFuzzyChartType() {
            fuzzyChartGet();
        }

        /// <summary>
        /// Fuzzy-click chart uses type 1; the selected range value is passed as mask. The session
        /// id goes into the query string.
        /// </summary>
        private void fuzzyChartGet() {
            InitWeb("#fuzzy_chart");
            dynamic mask = Q("#fuzzy_chart_type").GetValue();
            int type = 1;
            string url = "http://" + host + "/basic_service/statistics/php/echarts_security_center_data.php?sid=" + Session.SID() + "&&mask=" + mask + "&&type=" + type;
            web.Navigate(url);
        }

        [SelectChanged("#privacy_chart_type")]
        private void OnChangePrivacyChartType() {
            privacyChartGet();
        }

        /// <summary>
        /// Privacy-export chart: same endpoint as the fuzzy chart but with type 2.
        /// </summary>
        private void privacyChartGet() {
            InitWeb("#privacy_chart");
            dynamic mask = Q("#privacy_chart_type").GetValue();
            int type = 2;
            string url = "http://" + host + "/basic_service/statistics/php/echarts_security_center_data.php?sid=" + Session.SID() + "&&mask=" + mask + "&&type=" + type;
            web.Navigate(url);
        }

        /// <summary>
        /// Fetches the embedded browser for the given selector and turns off drag-drop and
        /// script-error dialogs. It also sets host, which the chart URL needs.
        /// </summary>
        private void InitWeb(string e) {
            web = AxCtrl(e);
            web.RegisterAsDropTarget = false;
            web.Silent = true;
            host = CommonUtil.Utils.GetAppPushHost();
        }
        #endregion

        #region 敏感数据监控
        [Click("#btn_search")]
        private void OnClickSearch() {
            // Collects the query parameters from [qp] fields in the filter bar. Only the two
            // searchable tabs are handled; any other current panel does nothing.
            string param = ToQueryParam(".flat_bar", "[qp]");
            Element panel = Q(".listchange > [panel]:current");
            if (panel == null)
                return;
            switch (panel.Attr("panel")) {
                case "employee_data_monitor":
                    Q("#employee_list").DbPageBind("cfg_login_employee_data_monitor_query", param);
                    break;
                case "operation_log":
                    Q("#operation_log").DbPageBind("cfg_login_admin_log_query", param);
                    break;
            }
        }

        #endregion

        #region IP白名单
        [Click("#btn_new_ip")]
        private void OnClickNewIp() {
            // Record id 0 opens the detail window for a new entry; a result of 1 means it saved.
            if (this.DoModal<LoginIpDetailWindow, int>(null, 0, null) == 1) {
                Q("#ip_list").Xcall("refresh");
            }
        }

        [Click("#btn_modify_ip"), DblClickTR("#ip_list")]
        private void OnClickModifyIp() {
            Element element = Q("#ip_list>tr:checked");
            if (element == null) {
                Alert("请选择IP地址");
                return;
            }
            // Passes the selected row's rec_id so the detail window edits that entry.
            if (this.DoModal<LoginIpDetailWindow, int>(null, element.AttrInt("rec_id"), null) == 1) {
                Q("#ip_list").Xcall("refresh");
            }
        }

        [Click("#btn_delete_ip")]
        private void OnClickDeleteIp() {
            Element element = Q("#ip_list > tr:checked");
            if (element == null) {
                Alert("请选择要删除的IP地址");
                return;
            }
            dynamic ip = element.Field("ip").GetValue();
            if (!Confirm("确定删除IP:" + ip + "吗?"))
                return;
            int rec_id = element.AttrInt("rec_id");
            // The delete call receives both the record id and the IP shown in the confirm prompt.
            DB.Exec("cfg_login_ip_whitelist_delete", rec_id, ip);
            Q("#ip_list").Xcall("refresh");
        }
        #endregion

        #region 账号白名单
        [Click("#btn_new_user")]
        private void OnClickNewUser() {
            if (this.DoModal<LoginUserDetailWindow, int>(null, 0, null) == 1) {
                Q("#user_list").Xcall("refresh");
            }
        }

        [Click("#btn_modify_user"), DblClickTR("#user_list")]
        private void OnClickModifyUser() {
            Element e = Q("#user_list>tr:checked");
            if (e == null) {
                Alert("请选择账号");
                return;
            }
            if (this.DoModal<LoginUserDetailWindow, int>(null, e.AttrInt("rec_id"), null) == 1) {
                Q("#user_list").Xcall("refresh");
            }
        }

        [Click("#btn_delete_user")]
        private void OnClickDeleteUser() {
            Element e = Q("#user_list>tr:checked");
            if (e == null) {
                Alert("请选择要删除的白名单用户");
                return;
            }
            dynamic new_name = e.Field("shortname").GetValue();
            if (!Confirm("确定删除用户白名单”" + new_name + "”"))
                return;
            // Uses RecId() here, whereas the IP delete reads the rec_id attribute.
            long rec_id = e.RecId();
            DB.Exec("cfg_login_user_whitelist_delete", rec_id, new_name);
            Q("#user_list").Xcall("refresh");
        }
        #endregion

        #region  登录IP错误日志
        [Click("#btn_add_whitelist")]
        private void OnClickAddWhitelist() {
            Element e = Q("#login_ip_log>tr:checked");
            if (e == null) {
                Alert("请选中要加入白名单的IP");
                return;
            }
            dynamic ip = e.Field("ip").GetValue();
            // Any returned row means the IP is already whitelisted, so nothing is inserted.
            Row row = DB.Row("cfg_login_ip_whitelist_exists_ip", ip);
            if (row != null) {
                Alert("IP白名单包含" + ip);
                return;
            }
            if (!Confirm("确定将IP:" + ip + "加入白名单"))
                return;
            // The log IP is passed twice, in the first two argument slots, followed by two zeros.
            DB.Exec("cfg_login_ip_whitelist_insert", ip, ip, 0, 0);
            Alert("导入IP白名单成功!");
        }
        #endregion

        #region 安全设置
        [Click("#btn_save")]
        private void OnClickSave() {
            // An empty daily fuzzy-click limit blocks the whole save.
            string str = Q("#enable_fuzzy_ctl").GetValue().ToString();
            if (string.IsNullOrEmpty(str)) {
                Alert("日放大镜解密次数上限不能为空！");
                return;
            }       
            int login_enable_ip_control_row = DB.Cfg["login_enable_ip_control"].ToInteger();
            int login_enable_ip_control_view = (int)Q("#enable_login_ctl").GetValue();
            // Confirmation is asked only when IP control goes from off in config to on in the
            // view; turning it off or leaving it on saves silently.
            if (login_enable_ip_control_view != 0 && login_enable_ip_control_row == 0 && !Confirm("确定要开启[登录IP限制]吗？"))
                return;
            // Only elements marked changed are written. Each is saved to the database and to the
            // in-memory config cache, so later DB.Cfg reads see the new value.
            ForEach(e => {
                string k = e.Attr("key");
                object v = e.Value;
                DB.Exec("sys_setting_set", k, v, "system", 0, 0);
                RaldeRix.Model.Cache.Config.Set(k, v);
                return false;
            }, "[key][changed]");
            Alert("保存成功");
            // Clearing the changed marks and disabling Save means the next save writes only new
            // edits.
            removeChangeStyleAttr();
            Q("#btn_save").SetState(ElementState.STATE_DISABLED, 0);
        }

        private void removeChangeStyleAttr() {
            ForEach(e => {
                e.RemoveAttr("changed");
            }, "[key][changed]");
        }
        #endregion
    }
}
