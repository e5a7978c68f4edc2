/*
 * Shows counts of pending work for the chosen owner and warehouse and lets the user jump to the
 * matching screen. One query returns a row of counts, and each column goes into the element whose
 * for attribute carries its name. Clicking a tile first checks that the matching menu entry in the
 * main window is visible, then asks the main window to reopen that screen with the owner, the
 * warehouse and the tile name.
 */
using System.Collections.Generic;
using RaldeRix.Model;
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(Title = "待办事项", View = "statistic/sta_schedules/sta_schedules.html",
        Width = 900, Height = 700, Style = Style.WS_OVERLAPPED)] 
    class StaSchedulesWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickRefreshSchedules();
        }

        [Click(".div_btn_refresh")]
        void OnClickRefreshSchedules()
        {
            int ownerId = Q("#owner_id").GetValue().ToInteger();
            int warehouseId = Q("#warehouse_id").GetValue().ToInteger();
            Row row = DB.Row("sta_schedules_query", ownerId, warehouseId);
            // Each column is matched by name to a div element with that for attribute; columns
            // without such an element are skipped, and each value is shown with a unit suffix
            // appended.
            foreach (var key in row.Keys)
            {
                Element el = null;
                el = Q(string.Format("div [for={0}]", key));
                if (el != null)
                {
                    el.SetValue(row[key].ToString() + "个", true);
                }
            }
        }

        [SelectChanged("#owner_id")]
        void OnChangedOwner()
        {
            OnClickRefreshSchedules();
        }

        /// <summary>
        /// 跳转至对应的业务界面
        /// </summary>
        /// <param name="e"></param>
        [Click(".div_data")]
        void OnClickDataDiv(Element e)
        {
            string target = e.Attr("target");
            string name = e.Attr("for");
            int ownerId = Q("#owner_id").GetValue().ToInteger();
            int warehouseId = Q("#warehouse_id").GetValue().ToInteger();
            // If the main window's menu item for this target is hidden with display none, it is
            // taken as missing permission and nothing opens.
            if (Window.FromName("MainWindow").Q(string.Format("li [target={0}]", target)).StyleAttr("display") == "none")
            {
                Alert("权限不足", false, "仓储管理系统");
                return;
            }

            var parms = new Dictionary<string, object>();

            parms["name"] = name;
            parms["owner_id"] = ownerId;
            parms["warehouse_id"] = warehouseId;

            // 这里识别是如果已经打开则自动关闭重新打开
            Window.FromName("MainWindow").Xcall("ReOpen", target, parms);
        }
    }
}
