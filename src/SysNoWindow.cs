/*
 * Code-numbering settings screen: lists every numbering configuration, lets chosen rows be edited,
 * and saves the changed rows. Clicking modify, or double-clicking a row, marks it editable and
 * enables its widget. Save validates the form, then writes each changed row. In the save, changed
 * ends as 0 when nothing was written, 1 after a length error and 2 after a row was saved.
 */
using System;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control {
    /// <summary> 编码设置 </summary>
    [Window(View = "setting/sys_no/sys_no_setting.html", Title = "编码设置", Width = 800, Height = 580,
        Style = Style.WS_OVERLAPPED | Style.WS_CAPTION)]
    class SysNoWindow : BaseWindow<object> {
        protected override void OnLoad() {
            Q("#sys_no_list").DbBind("sys_no_cfg_all");
        }
        // 点击修改
        [Click("#btn_chg")]
        [DblClickTR("#sys_no_list")]
        void OnClickChg() {
            Element tr = Q("#sys_no_list > tr:checked");
            if (tr == null) {
                return;
            }
            tr.SetAttr("editable",1);
            // Clears the disabled state of the row's widget so it can be edited.
            tr.Q("widget").SetState(0, ElementState.STATE_DISABLED);
        }
        [Click("#btn_save")]
        void OnClickSave() {
            if (!Validate()) {
                return;
            }
            // 保存
            SysNoWindow self = this;
            int changed = 0;
            this.Q("#sys_no_list").ForEach(delegate(Element element) {
                //取出相关信息
                string key = element.Attr("rec_id");
                string prefix = ((string)element.Field("prefix").GetValue()).Trim();
                int date_form = element.Field("date_form").GetValue().ToInteger();
                int postfix_len = element.Field("postfix_len").GetValue().ToInteger();
                //如果后缀(自增值)位数小于等于零
                if (postfix_len <= 0) {
                    changed = 1;
                    self.Alert("自增值位数要大于零");
                    return true;
                }
                //自增值位数不能超过10位
                if (postfix_len > 10) {
                    changed = 1;
                    self.Alert("自增值位数不能大于10");
                    return true;
                }
                //保存设置
                DB.Exec("sys_no_cfg_update", new System.Collections.Generic.Dictionary<string,object>(){
                    {"key",key},
                    {"prefix",prefix},
                    {"date_form",date_form},
                    {"postfix_len",postfix_len}
                });
                //取消编辑标识(removeAttr),同时禁用日期格式
                element.RemoveAttr("editable",true).Field("date_form").SetState(ElementState.STATE_DISABLED, 0, true);
                changed = 2;
                return false;
            }, "tr[changed]");      //特性 changed
            // The result reflects the last row handled. A success message appears only when that
            // row was saved.
            if (changed == 2) {
                Alert("保存成功");
            } else if (changed == 0) {
                Alert("没有任何修改");
            }
        }
    }
}
