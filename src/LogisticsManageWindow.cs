/*
 * Child window that lists logistics companies in #logistics_list, filtered by the inputs in
 * .flat_bar. It also shows three custom column headers taken from configuration. Add and change
 * open LogisticsEditWindow with 0 for a new company or the checked row's id, and refresh after
 * IDOK. Move up and move down swap the priority data of two neighbouring rows and mark both rows
 * changed. Save sends only the changed rows' id and priority pairs. A further button lists the
 * available waybill numbers per address for the checked company.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/logistics/logistics_mgr.html",
                Style = Style.WS_CHILD | Style.WS_VISIBLE,
                Title = "物流管理", Width = 900, Height = 600)]
    class LogisticsManageWindow : BaseWindow<object>
    {

        /// <summary>
        /// Maps prop1 to prop3 to their configured header text. OnLoad fills it before its first
        /// OnSearch call, every search passes it to DbBind2, and OnUnload sets it to null.
        /// </summary>
        private Dictionary<string, string> logCustHeaders;

        protected override void OnLoad()
        {
            logCustHeaders = new Dictionary<string, string>();
            // Each logistics_propN setting both labels the #propN element and enters the header
            // map, and an unset key gives an empty string.
            for (int i = 1; i <= 3; i++)
            {
                Q("#prop" + i).SetText(Cache.GetCfg("logistics_prop" + i, string.Empty));
                logCustHeaders["prop" + i] = Cache.GetCfg("logistics_prop" + i, string.Empty);
            }
            OnSearch();

        }

        protected override void OnUnload()
        {
            logCustHeaders = null;
        }

        [Click("#btn_add")]
        private void OnClickAddShop()
        {
            if (this.DoModal<LogisticsEditWindow, int>(null, 0)
                == (int)IDOK)
            {
                Q("#logistics_list").Xcall("refresh");

            }
        }

        [Click("#btn_chg")]
        [DblClickTR("#logistics_list")]
        private void OnClickChgShop()
        {

            Element el = Q("#logistics_list > tr:checked");
            if (el == null)
            {
                Alert("选择的物流无效,请重新选择!");
                return;

            }
            // The record id is narrowed from long to int for the edit window's int argument.
            int nRecId = (int)el.RecId();
            if (this.DoModal<LogisticsEditWindow, int>(null, nRecId)
                == (int)IDOK)
            {
                Q("#logistics_list").Xcall("refresh");

            }
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            string qs = ToQueryParam(".flat_bar");
            Q("#logistics_list").DbBind2("cfg_logistics_query",
                logCustHeaders, qs);
        }

        [Click("#btn_moveup")]
        private void OnClickMoveUp()
        {
            Element sel = Q("#logistics_list> tr:checked");
            if (sel == null)
            {
                Alert("请选择物流公司！");
                return;
            }
            // Nothing happens when there is no previous row or its index is below 2, so the row at
            // index 2 cannot move higher.
            Element prev = sel.Prev();
            if (prev == null)
            {
                return;
            }
            if (prev.Index < 2)
            {
                return;
            }
            // Only the priority data is exchanged, not the ids. For example, a selected row with
            // priority 5 above a row with priority 4 ends with 4, and the other row with 5. Both
            // rows get the changed attribute that OnClickSave selects, Swap exchanges their
            // positions, and Update redraws the list.
            int temp = prev.GetData("priority");
            prev.SetAttr("changed", true, true)
                .SetData("priority", sel.GetData("priority"));
            sel.SetAttr("changed", true, true)
                .SetData("priority", temp);
            sel.Swap(prev);
            Q("#logistics_list").Update(true);
        }

        [Click("#btn_movedown")]
        private void OnClickMoveDown()
        {
            Element sel = Q("#logistics_list> tr:checked");
            if (sel == null)
            {
                Alert("请选择物流公司！");
                return;
            }
            // Moving down has no index guard and stops only when there is no next row.
            Element next = sel.Next();
            if (next == null)
            {
                return;
            }
            int temp = next.GetData("priority");
            next.SetAttr("changed", true, true)
                .SetData("priority", sel.GetData("priority"));
            sel.SetAttr("changed", true, true)
                .SetData("priority", temp);
            sel.Swap(next);
            Q("#logistics_list").Update(true);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Each changed row adds an [id, priority] pair, and with no changed rows nothing is
            // sent. The JSON array goes to sys_import_tmp first, and cfg_logistics_update_priority
            // then runs with no arguments.
            List<object> detailParams
                   = new List<object>();

            Q("#logistics_list")
                .ForEach(element =>
                {
                    long nRecId = element.RecId();
                    int priority = element.GetData("priority");
                    detailParams.Add(new int[] { (int)nRecId, priority });
                }, "tr[changed]");

            if (detailParams.Count == 0)
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            DB.Exec("cfg_logistics_update_priority");
            Alert("保存成功");
            Q("#logistics_list").Xcall("refresh");

        }

        [Click("#btn_search_waybill_count")]
        private void OnClickSearchCount()
        {
            Element sel = Q("#logistics_list > tr:checked");
            if (sel == null)
            {
                Alert("请选择物流公司！");
                return;
            }

            // The checked company's record id is passed to sys_ext_cmd. A non-empty result opens
            // in ErrorListWindow with five columns, and an empty result shows nothing.
            RowSet rows = DB.Rows("sys_ext_cmd", "logistics",
        "search_abled_waybill", sel.RecId());

            if (rows.Count > 0)
            {
                // 通过ErrorListWindow展示可用单号
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "单号详情",
                    Head = new TupleList { 
                        {"province", "省份"}, 
                        {"city","城市"}, 
                        {"area","区域"}, 
                        {"address_detail","详细地址"},
                        {"quantity","可用数量"},
                    },
                    Rows = rows
                });
                return;
            }
        }
    }
}
