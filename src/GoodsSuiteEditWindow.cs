/*
 * Drives a modal editor for one suite, whose integer argument is the suite id, with 0 meaning a
 * new suite. OnLoad binds the header form and the detail table from the database when editing, and
 * labels the six custom property fields from cached config. Both selection handlers open
 * GoodsSpecSelectWindow and read its results back from the same dictionary they passed in. They
 * either fill the suite's own spec fields or merge component rows into #suite_detail. Row
 * attributes carry state to the save: changed marks rows to write, deleted marks stored rows to
 * remove, and bDeleted marks unsaved rows that are destroyed at once.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using DB = RaldeRix.Model.DB;
using Htmlayout;
using Element = Htmlayout.Element;
using JSON = CommonUtil.JSON;
using String = System.String;
using RaldeRix.Model;
using Window = Htmlayout.Window;

namespace RaldeRix.Control
{
    [Window(View = "goods/goods_suite/goods_suite_edit.html", Style = Style.WS_DLGFRAME | Style.WS_POPUPWINDOW, Title = "组合装编辑", Width = 900, Height = 600)]
    class GoodsSuiteEditWindow : BaseWindow<int>
    {
        override protected void OnLoad()
        {
            // A positive args is used as the suite id by both bound queries; with 0 the form
            // starts empty.
            if (args > 0)
            {
                Q("#suite_info").DbBind("goods_suite_info", args);
                Q("#suite_detail").DbBind("goods_suite_detail", args);
            }
            for (int i = 1; i <= 6; i++)
            {
                // Labels #prop1 to #prop6 with config values goods_suite_prop1 to
                // goods_suite_prop6, using an empty string when a value is unset.
                Q("#prop" + i.ToString()).SetText(Cache.GetCfg("goods_suite_prop" + i.ToString(), String.Empty), true);
            }
        }

        [GotFocus("[delay_fill]")]
        private void OnLoadSuiteProp(Element e)
        {
            // Fills the element lazily on focus, passing 90 plus its src attribute: src="3" gives
            // 93, and a missing src gives 90.
            e.FillDelay(90 + e.AttrInt("src", 0));
        }

        /// <summary>
        /// 添加组合装，选单品
        /// </summary>
        [Click("#btn_sel_spec")]
        private void OnAddSuiteSpec()
        {

            Dictionary<string, Object> PInfo = new Dictionary<string, Object>();
            // single=1 is sent to the selector, and the chosen spec id comes back in this same
            // dictionary under spec_id, which the lookup below reads.
            PInfo["single"] = 1;
            int nRt = DoModal<GoodsSpecSelectWindow, Dictionary<string, Object>>(null, PInfo, null);
            // Only a modal result of 1 continues; any other result leaves the form unchanged.
            if (nRt != 1)
            { return; }
            Row Goods_Detail = DB.Row("goods_spec_get_by_spec_id", PInfo["spec_id"]);
            if (Goods_Detail == null) { Alert("查询货品出错"); return; }

            int Inlet_OwnerID = Q("[field=owner_id]").IntegerValue;
            // An owner of 0 means none is set yet, so the rows are kept; only a switch to a
            // different owner clears every component row.
            if (Inlet_OwnerID != 0 && Inlet_OwnerID != (Goods_Detail["owner_id"]).ToInteger())
            {
                Q("#suite_detail").ForEach(element =>
                {
                    //已经在列表中的货品做DELETE状态和做出库数量为0选中状态
                    if (element.RecId() > 0)
                    {
                        // Stored rows stay in the table with a deleted attribute and num set to 0,
                        // so that saving sends them as deletions.
                        element.SetAttr("deleted", String.Empty).SetState(0, ElementState.STATE_CHECKED, true)
                        .Field("num").SetValue(0);
                    }
                    //新增的货品直接remove掉节点
                    else
                    {
                        // Unsaved rows are only tagged inside the loop and are all destroyed
                        // together after it.
                        element.SetAttr("bDeleted", 1);
                    }
                }, "tr:not(.header)");
                S("#suite_detail tr[bDeleted]").Destroy();
            }

            // Copies the chosen spec's identifiers, owner and names into the suite header fields.
            Q("[field=spec_id]").SetValue(Goods_Detail["spec_id"]);
            Q("[field=spec_no]").SetValue(Goods_Detail["spec_no"]);

            Q("[field=owner_id]").SetValue(Goods_Detail["owner_id"]);
            Q("[field=goods_no]").SetValue(Goods_Detail["goods_no"]);
            Q("[field=goods_name]").SetValue(Goods_Detail["goods_name"]);
            Q("[field=short_name]").SetValue(Goods_Detail["short_name"]);

        }

        [Click("#btn_add_spec")]
        private void OnAddSpec()
        {
            // Components can only be added once an owner is set, and the owner id is passed to the
            // selector.
            int owner_id = Q("#owner_id").IntegerValue;
            if (owner_id == 0)
            {
                Alert("请先选择组合装");
                return;
            }
            Dictionary<String, Object> PInfo = new Dictionary<String, Object>();
            PInfo["owner_id"] = owner_id;
            if (DoModal<GoodsSpecSelectWindow, Dictionary<String, Object>>(null, PInfo, null) == 1)
            {
                // specids and nums are parallel lists filled by the selector: entry i of nums is
                // the quantity for entry i of specids.
                for (int i = 0; i < ((List<Object>)PInfo["specids"]).Count; i++)
                {
                    Object specid = ((List<Object>)PInfo["specids"])[i];
                    Object num = ((List<Object>)PInfo["nums"])[i];
                    Element row = Q(String.Format("#suite_detail > tr[data-spec_id={0}]", specid));
                    // A spec already in the table has its quantity increased instead of getting a
                    // second row; an existing 2 plus a selected 3 gives 5.
                    if (row != null)
                    {
                        row.Q("[field='num']").SetValue((row.Q("[field='num']").DecimalValue + (num).ToDecimal()).ToString());
                        row.SetAttr("changed", 1);
                    }
                    else
                    {
                        // A new row is cloned from the template row, filled from
                        // goods_spec_get_info with num replaced by the selected quantity, and
                        // marked changed so the save includes it.
                        Element goods_detail_Item = Q("#suite_detail_temp > tr").Clone();
                        Row resultMap = DB.Row("goods_spec_get_info", specid);
                        resultMap["num"] = (num).ToDecimal();
                        goods_detail_Item.AppendTo(Q("#suite_detail"));
                        goods_detail_Item.Bind(resultMap).SetData("spec_id", specid).SetAttr("changed", 1);
                    }
                }
            }
        }
        [Click("#btn_del_spec")]
        private void OnDelSpec()
        {
            Element sd = Q("#suite_detail");
            // At least one checked row is required before the confirmation is shown.
            if (sd.Q("tr:checked") == null)
            {
                Alert("请选择单品");
                return;
            }
            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }
            // Uses the same removal rule as an owner switch, but only for checked rows.
            sd.ForEach(element =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", String.Empty).SetState(0, ElementState.STATE_CHECKED, true)
                        .Field("num").SetValue(0);
                }
                else
                {
                    element.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");
            S("#suite_detail tr[bDeleted]").Destroy();
        }

        /// <summary>
        /// 保存组合装信息
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }
            Element specDetail = Q("#suite_detail");
            // Header inputs that have neither a not_update nor a not_insert attribute become one
            // query-param string.
            string suiteParams = Window.ToQueryParam(Q("#suite_info").Inputs("[field]:not([not_update]):not([not_insert])"));
            List<Object> specParams = new List<object>();
            // Each row that is not deleted and is marked changed becomes [record id, its inputs
            // plus spec_id as query params, 0]; spec_id comes from element data, with 0 as the
            // default.
            specDetail.ForEach(element =>
            {
                Dictionary<string, Object> feMap = element.Inputs("[field]:not([not_update]):not([not_insert])");
                feMap["spec_id"] = element.GetData("spec_id", 0);
                specParams.Add(new Object[] { element.RecId(), Window.ToQueryParam(feMap), 0 });
            }, "tr:not([deleted])[changed]");
            // Deleted rows become [record id, spec_id only, 1] and are each inserted at the front,
            // so all deletions come before the updates, in reverse table order.
            specDetail.ForEach(element =>
            {
                Dictionary<string, Object> delItem = new Dictionary<string, Object>();
                delItem["spec_id"] = element.GetData("spec_id", 0);
                specParams.Insert(0, new Object[] { element.RecId(), Window.ToQueryParam(delItem), 1 });
            }, "tr[deleted]");
            try
            {
                // The detail list is imported before the header call. args 0 selects
                // goods_suite_insert; any other value runs goods_suite_update with args as the id.
                DB.Exec("sys_import_tmp", JSON.Stringify(specParams));
                if (args == 0)
                {
                    DB.Exec("goods_suite_insert", suiteParams);
                }
                else
                {
                    DB.Exec("goods_suite_update", args, suiteParams);
                }
                Alert("保存成功！");
                // Result 1 is the value GoodsSuiteWindow checks before refreshing its list.
                EndDialog(1);
            }
            catch (DbException e)
            {
                // Database errors are shown through ShowException, with a readable message
                // supplied for the UK_goods_suite_id key.
                ShowException(e, new Dictionary<String, String>{
                        {"UK_goods_suite_id","组合装在系统中已存在"}
                    });
            }
        }
    }
}
