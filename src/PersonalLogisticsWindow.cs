/*
 * Lists logistics entries for the signed-in user and saves which ones are ticked. The employee
 * field is fixed to Session.UID() and disabled on load. Save turns every changed row into a
 * [logistics_id, 0/1] pair and sends them as JSON through sys_import_tmp. It then calls the update
 * procedure, alerts any error and stops, or else confirms and refreshes the list.
 */
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using System;
using System.Collections.Generic;


namespace RaldeRix.Control
{
    [Window(View = "setting/personal/personal_logistics.html", Title = "我的物流",
       Style = Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_DLGFRAME,
       Width = 900, Height = 600)]
    class PersonalLogisticsWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#employee_id").SetValue(Session.UID()).
                SetState(ElementState.STATE_DISABLED, 0, true);
            Q("#logistics_list").DbBind("cfg_logistics_by_employee");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            List<object> tempArr = new List<object>();
            // Only rows flagged changed are sent; header and filter rows are excluded. A ticked
            // row with logistics_id 12 gives [12, 1].
            Q("#logistics_list").ForEach(e =>
            {

                bool flag = e.Field("checked").BoolValue;
                if (flag)
                {
                    tempArr.Add(new object[] { e.GetData("logistics_id", 0), 1});
                }
                else
                {
                    tempArr.Add(new object[] { e.GetData("logistics_id", 0), 0 });
                }
                             
            }, "tr[changed]:not(.header):not(.lv_filter)");
            try
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(tempArr));             
                // Called with no arguments; it depends on the data handed over by the
                // sys_import_tmp call above, so the two calls stay in this order.
                DB.Exec("cfg_employee_logistics_update");
            }
            catch (Exception e)
            {
                this.Alert(e.Message);
                return;
            }                              
            this.Alert("保存成功！");
            Q("#logistics_list").Xcall("refresh");
        }

    }

}
