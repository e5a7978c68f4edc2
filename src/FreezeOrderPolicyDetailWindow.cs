/*
 * Dialog that creates or edits one trade-freeze policy: a keyword, a disabled flag, a handling
 * type with its target, and a warehouse when the type is 2. The argument dictionary picks the
 * mode. A class_id key means insert under that class, and a rec_id key means load that policy's
 * row and update it. OnLoad fills the reason list, then either restores the saved values or builds
 * the logistics list for the current warehouse. The save handler validates, runs the insert or
 * update procedure, and ends the dialog with 1.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(Title = "添加策略的条件",
        View = "setting/strategy/order/freeze_order_policy_new.html",
        Style = Style.WS_POPUPWINDOW | Style.WS_DLGFRAME, //弹窗必须加的三个参数
        Width = 540, Height = 320)]
    internal class FreezeOrderPolicyDetailWindow : BaseWindow<Dictionary<string, int>>
    {
        protected override void OnLoad()
        {
            Q("#freeze_list").DbBindSelect("cfg_oper_reason_get_by_class", 100);
            // Class id 1 gets the customer-service remark title. Any other class id gets the
            // customer remark title.
            if (args.ContainsKey("class_id"))
            {
                if (args["class_id"].ToInteger() == 1)
                {
                    SetTitle("客服备注策略");
                }
                else
                {
                    SetTitle("客户备注策略");
                }
            }
            if (args.ContainsKey("rec_id"))
            {
                // In edit mode the stored row drives the form. A row with no type key falls back
                // to type 0.
                Row data = DB.Row("cfg_trade_freeze_policy_get", args["rec_id"].ToInteger());
                Q("[field='keyword']").SetValue(data["keyword"], true);
                Q("[field='is_disabled']").SetValue(data["is_disabled"], true);
                int type = 0;
                if (data.ContainsKey("type"))
                {
                    type = data["type"].ToInteger();
                }
                // For type 2 the warehouse is restored and the logistics list is rebound for that
                // warehouse. This happens before the target field is set further down.
                if (type == 2)
                {
                    Q("#warehouse_list").SetValue(data["warehouse_id"], true);
                    int warehouseId = Q("#warehouse_list").IntegerValue;
                    Q("#oms_logistics").DbBindSelect("cfg_warehouse_logistics_map_match_select", warehouseId);
                }
                // Each handling type is a radio widget whose value attribute is the type, and its
                // parent holds the target field. For example, type 2 checks the radio with
                // value=2, and freeze_id then goes into that radio's target.
                Element typeEl = Q($"widget[type='radio'][value={type}]");
                typeEl.SetValue(true, true);
                if (data.ContainsKey("freeze_id"))
                {
                    typeEl.Parent.Field("target").SetValue(data["freeze_id"], true);
                }
            }
            else
            {
                // A new policy has no saved warehouse, so the logistics list is built for
                // whichever warehouse the list currently shows.
                OnWarehouseChanged();
            }
        }
        protected override void OnUnload()
        {
        }
        /// <summary>
        /// 仓库变化时, 自动生成对应仓库ID的OMS物流公司列表
        /// </summary>
        [SelectChanged("#warehouse_list")]
        void OnWarehouseChanged()
        {
            // Besides firing on selection changes, this is also called from OnLoad for a new
            // policy.
            int warehouseId = Q("#warehouse_list").IntegerValue;
            Q("#oms_logistics").DbBindSelect("cfg_warehouse_logistics_map_match_select", warehouseId);
        }
        /// <summary>
        /// 标记按钮
        /// </summary>
        [Click("#btn_add_flag")]
        void OnClickAddFlag()
        {
            // The flag dialog is opened with 9, and #flag_list is refreshed whatever the dialog
            // returns.
            DoModal<FlagWindow, int>(null, 9); Q("#flag_list").Xcall("refresh");
        }
        /// <summary>
        /// 冻结原因
        /// </summary>
        [Click("#btn_add_reason")]
        void OnClickAddReason()
        {
            var param = new Dictionary<string, object>();
            param["reason_type"] = 100;
            // Only a result of 1 reloads the reason list, using the same class 100 as OnLoad.
            if (DoModal<ReasonListWindow, Dictionary<string, object>>(null, param) != 1) {
                return;
            }
            Q("#freeze_list").DbBindSelect("cfg_oper_reason_get_by_class", 100);
        }
        /// <summary>
        /// 保存按钮
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            // The keyword is checked after trimming, so input that is only spaces is rejected. The
            // trimmed value is what gets saved.
            if (string.IsNullOrEmpty(Q("[field='keyword']").StringValue.Trim()))
            {
                Alert("关键词不能为空", false, "星河仓储");
                return;
            }
            Element typeEl = Q("widget[type='radio']:checked");
            if (typeEl == null)
            {
                Alert("请选择处理方式", false, "星河仓储");
                return;
            }
            // The checked radio's value is the type. Its sibling target field, if there is one,
            // supplies targetId, which otherwise stays 0.
            int type = typeEl.AttrInt("value");
            Element targetEl = typeEl.Parent.Field("target");

            int targetId = 0;
            string keyword = Q ("[field='keyword']").StringValue;
            int isDisabled = Q("[field='is_disabled']").IntegerValue;
            // warehouse_id is sent as 0 unless the type is 2.
            int warehouse_id = 0;
            if (type == 2)
            {
                warehouse_id = Q("#warehouse_list").IntegerValue;
            }
            if (targetEl != null) {
                targetId = targetEl.IntegerValue;
            }
            // Type 2 needs a logistics target. For example, type 2 with nothing chosen gives
            // targetId 0 and stops here.
            if (type == 2 && targetId == 0)
            {
                Alert("OMS物流公司不能为空", false, "星河仓储");
                return;
            }
            // class_id is tested before rec_id, so a dictionary holding both does an insert. With
            // neither key nothing is written, and the dialog still ends with 1.
            if (args.ContainsKey("class_id"))
            {
                try
                {
                    DB.Exec("cfg_trade_freeze_policy_insert", args["class_id"].ToInteger(), keyword.Trim(), targetId, isDisabled, type, warehouse_id);
                }
                catch (Exception ex)
                {
                    // A duplicate class, keyword and type hits this unique key and is shown as
                    // "rule already exists"; the dialog then stays open.
                    ShowException(ex, new Dictionary<string, string>() { { "cfg_trade_freeze_policy_class_and_keyword_and_type", "该类型下策略已存在!" } });
                    return;
                }
            }
            else if (args.ContainsKey("rec_id"))
            {
                try
                {
                    DB.Exec("cfg_trade_freeze_policy_update",
                        args["rec_id"].ToInteger(), keyword.Trim(), targetId, isDisabled, type, warehouse_id);
                }
                catch (Exception ex)
                {
                    ShowException(ex, new Dictionary<string, string>() { { "cfg_trade_freeze_policy_class_and_keyword_and_type", "该类型下策略已存在!" } });
                    return;
                }
            }
            // Reached only when the insert or update did not fail, so callers see 1 after a save.
            EndDialog(1);
        }
    }
}
