/*
 * Settings window for order freeze and reminder policies. On load it binds three policy lists
 * (service remark freeze, customer remark freeze and forbidden logistics), the two freeze reason
 * dropdowns, and the stored settings read from DB.Cfg with defaults. Add and modify buttons open a
 * detail dialog and refresh only the matching list when it returns IDOK. Delete buttons confirm,
 * pack the selected ids with DB.ImportArray and run the delete. The four switches write their
 * setting as soon as they change, while the save buttons write either the remark prefix and suffix
 * or every element that carries a key attribute.
 */
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using System;
using System.Collections.Generic;


namespace RaldeRix.Control
{
    [Window(View = "setting/strategy/order/freeze_order_policy.html",
        Title = "订单提醒策略",
        Style = Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_VISIBLE,
        Width = 960, Height = 640)]
    internal class FreezeOrderPolicyWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            LoadData();
        }


        //界面卸载调用函数
        protected override void OnUnload()
        {
        }

        //载入数据
        private void LoadData()
        {
            //载入列表
            //服务备注冻结策略
            Q("#service_freeze_list").DbBind("cfg_trade_freeze_policy_all", (int)TradeFreezePolicyType.SERVICE_REMARK_FREEZE);
            //客户备注冻结策略
            Q("#customer_freeze_list").DbBind("cfg_trade_freeze_policy_all", (int)TradeFreezePolicyType.CUSTOMER_REMARK_FREEZE);
            //物流禁发策略
            Q("#forbidden_logistics_list").DbBind("cfg_forbidden_logistics_policy_all");

            // Options are bound before the stored reason ids are set on #price_freeze_id and
            // #invoice_freeze_id further down.
            Q("[field='price_freeze_id']").DbBindSelect("cfg_oper_reason_get_by_class", (int)OperReasonType.TRADE_FREEZE);
            Q("[field='invoice_freeze_id']").DbBindSelect("cfg_oper_reason_get_by_class", (int)OperReasonType.TRADE_FREEZE);

            //绑定值
            Q("#print_remark_begin").SetValue(DB.Cfg.Get("print_remark_begin", String.Empty));
            Q("#print_remark_end").SetValue(DB.Cfg.Get("print_remark_end", String.Empty));
            //开启
            Q("#open_service_remark_extract").SetValue(DB.Cfg.Get("open_service_remark_extract", 0));
            // Each switch reads 0 when no setting is stored.
            Q("#open_service_remark_freeze").SetValue(DB.Cfg.Get("open_service_remark_freeze", 0));
            Q("#open_customer_remark_freeze").SetValue(DB.Cfg.Get("open_customer_remark_freeze", 0));
            Q("#open_forbidden_logistics").SetValue(DB.Cfg.Get("open_forbidden_logistics", 0));
            //订单金额
            Q("[qp='freeze_price']").SetValue(DB.Cfg.Get("order_freeze_price", 0));
            //发票类型相关的冻结
            Q("[qp='invoice_type']").SetValue(DB.Cfg.Get("order_freeze_invoice_type", (int)TradeInvoiceType.UNKNOW));
            //设置下拉菜单的值
            Q("#price_freeze_id").SetValue(DB.Cfg.Get("order_price_freezon_reason", 0));
            Q("#invoice_freeze_id").SetValue(DB.Cfg.Get("order_invoice_type_freezon_reason", 0));

            // Read without a default, unlike the other settings here.
            Q("#trade_flag").SetValue(DB.Cfg.Get("order_flag_unit_ratio"));


        }

        [Click("#btn_service_new")]
        private void OnClickSericeNew()
        {
            var paramQuery = new Dictionary<string, int>();
            // A new policy passes only class_id to choose the freeze kind, while the modify
            // handlers pass only rec_id.
            paramQuery[ "class_id"] = (int)TradeFreezePolicyType.SERVICE_REMARK_FREEZE;
            // The list is refreshed only on IDOK, so a cancelled dialog causes no reload.
            if (DoModal<FreezeOrderPolicyDetailWindow, Dictionary<string, int>>(null, paramQuery) == IDOK)
            {
                //刷新数据列表
                Q("#service_freeze_list").Xcall("refresh");
            }
        }

        [Click("#btn_service_modify")]
        [DblClickTR("#service_freeze_list")]
        private void OnClickServiceModify()
        {
            Element trEl = Q("#service_freeze_list > tr:checked");
            if (trEl == null)
            {
                Alert("请选中要修改的记录！");
                return;
            }
            var paramQuery = new Dictionary<string, int>();
            // Double-clicking a row runs this same handler, so the checked row is the one edited.
            paramQuery["rec_id"] = trEl.RecId().ToInteger();
            if (DoModal<FreezeOrderPolicyDetailWindow, Dictionary<string, int>>(null, paramQuery) == IDOK)
            {
                //刷新数据列表
                Q("#service_freeze_list").Xcall("refresh");
            }
        }

        [Click("#btn_save_cut_out")]
        private void OnClickSaveCutOut()
        {
            String printRemarkBegin = Q("#print_remark_begin").StringValue.Trim();
            String printRemarkEnd = Q("#print_remark_end").StringValue.Trim();

            // Values are trimmed first, so a prefix or suffix made only of spaces counts as
            // missing and nothing is saved.
            if (string.IsNullOrEmpty(printRemarkBegin) || string.IsNullOrEmpty(printRemarkEnd))
            {
                Alert("请输入完整前后缀");
                return;
            }
            // Written through the DB.Cfg indexer, not through sys_setting_set as OnClickSave does.
            DB.Cfg["print_remark_begin"] = printRemarkBegin;
            DB.Cfg["print_remark_end"] = printRemarkEnd;
            Alert("保存成功！");
        }
        //删除服务备注冻结
        [Click("#btn_service_delete")]
        private void OnClickServiceDelete()
        {
            // Removes every selected row in one call. Zero selected rows shows an alert, and a
            // declined confirmation leaves the list untouched.
            List<long> recIds = Q("#service_freeze_list").SelectedRowsId();
            if (recIds.Count == 0)
            {
                Alert("请选中要删除的记录！");
                return;
            }
            if (!Confirm("确定删除选中的记录"))
            {
                return;
            }
            String idArr = DB.ImportArray(recIds);
            DB.Exec("cfg_trade_freeze_policy_delete", idArr);
            Q("#service_freeze_list").Xcall("refresh");
        }

        //添加客户备注冻结
        [Click("#btn_customer_new")]
        private void OnClickCustomerNew()
        {
            var paramQuery = new Dictionary<string, int>();
            paramQuery["class_id"] = (int)TradeFreezePolicyType.CUSTOMER_REMARK_FREEZE;
            if (DoModal<FreezeOrderPolicyDetailWindow, Dictionary<string, int>>(null, paramQuery) == IDOK)
            {
                //刷新数据列表
                Q("#customer_freeze_list").Xcall("refresh");
            }
        }

        [Click("#btn_customer_modify")]
        [DblClickTR("#customer_freeze_list")]
        private void OnClickCustomerModify()
        {
            Element trEl = Q("#customer_freeze_list > tr:checked");
            if (trEl == null)
            {
                Alert("请选中要修改的记录！");
                return;
            }
            var paramQuery = new Dictionary<string, int>();
            paramQuery["rec_id"] = trEl.RecId().ToInteger();
            if (DoModal<FreezeOrderPolicyDetailWindow, Dictionary<string, int>>(null, paramQuery) == IDOK)
            {
                //刷新数据列表
                Q("#customer_freeze_list").Xcall("refresh");
            }
        }

        [Click("#btn_customer_delete")]
        private void OnClickCustomerDelete()
        {
            List<long> recIds = Q("#customer_freeze_list").SelectedRowsId();
            if (recIds.Count == 0)
            {
                Alert("请选中要删除的记录！");
                return;
            }
            if (!Confirm("确定删除选中的记录"))
            {
                return;
            }
            String idArr = DB.ImportArray(recIds);
            DB.Exec("cfg_trade_freeze_policy_delete", idArr);
            Q("#customer_freeze_list").Xcall("refresh");
        }

        [Click("#btn_forbidden_logistics_new")]
        private void OnClickForbiddenLogisticsNew()
        {
            // Passing 0 opens the detail dialog in add mode, since it loads a policy only for ids
            // above 0.
            if (DoModal<ForbiddenLogisticsPolicyDetailWindow, int>(null, 0) == IDOK)
            {
                //刷新数据列表
                Q("#forbidden_logistics_list").Xcall("refresh");
            }
        }

        [Click("#btn_forbidden_logistics_modify")]
        [DblClickTR("#forbidden_logistics_list")]
        private void OnClickForbiddenLogisticsModify()
        {
            Element trEl = Q("#forbidden_logistics_list > tr:checked");
            if (trEl == null)
            {
                Alert("请选中要修改的记录！");
                return;
            }
            // The checked row's record id becomes the dialog's args, so the dialog loads and
            // updates that policy.
            if (DoModal<ForbiddenLogisticsPolicyDetailWindow, int>(null, trEl.RecId().ToInteger()) == IDOK)
            {
                //刷新数据列表
                Q("#forbidden_logistics_list").Xcall("refresh");
            }
        }

        [Click("#btn_forbidden_logistics_delete")]
        private void OnClickForbiddenLogisticsDelete()
        {
            List<long> recIds = Q("#forbidden_logistics_list").SelectedRowsId();
            if (recIds.Count == 0)
            {
                Alert("请选中要删除的记录！");
                return;
            }
            if (!Confirm("确定删除选中的记录"))
            {
                return;
            }
            String idArr = DB.ImportArray(recIds);
            // Uses cfg_forbidden_logistics_delete, while the two remark lists share
            // cfg_trade_freeze_policy_delete.
            DB.Exec("cfg_forbidden_logistics_delete", idArr);
            Q("#forbidden_logistics_list").Xcall("refresh");
        }

        [ButtonStateChanged("#open_service_remark_freeze,#open_customer_remark_freeze,#open_service_remark_extract,#open_forbidden_logistics")]
        private void OnEnableExtractChanged(Element e)
        {
            // Each element id equals its setting key, and the state is stored as 1 when BoolValue
            // is true and 0 otherwise. An id outside the four cases is ignored.
            switch (e.Attr("id"))
            {
                //开启服务备注冻结
                case "open_service_remark_freeze":
                    DB.Cfg.Set("open_service_remark_freeze", e.BoolValue ? 1 : 0);
                    break;
                //开启客户备注冻结
                case "open_customer_remark_freeze":
                    DB.Cfg.Set("open_customer_remark_freeze", e.BoolValue ? 1 : 0);
                    break;
                //开启备注提取功能
                case "open_service_remark_extract":
                    DB.Cfg.Set("open_service_remark_extract", e.BoolValue ? 1 : 0);
                    break;
                //开启物流禁发策略
                case "open_forbidden_logistics":
                    DB.Cfg.Set("open_forbidden_logistics", e.BoolValue ? 1 : 0);
                    break;

            }
        }

        //保存
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // setCfg only records keys already handled, so when several elements share a key only
            // the first one met is saved.
            Dictionary<string, object> setCfg = new Dictionary<string, object>();

            bool result = true;
            ForEach(e =>
            {
                //相同key值的不处理
                String key = e.Attr("key");
                if (setCfg.ContainsKey(key))
                {
                    return false;
                }
                setCfg[key] = 1;
                Object value;
                // order_freeze_price is saved as an integer, so "120" becomes 120. A negative
                // amount shows an alert, sets result to false and returns true.
                if (key == "order_freeze_price")
                {
                    int v = e.Value.ToInteger();
                    if (v < 0)
                    {
                        Alert("订单金额要大于0");
                        result = false;
                        return true;
                    }
                    value = v;
                }
                else
                {
                    value = e.Value;
                }
                // Any null value shows an alert and marks the save as failed.
                if (value == null)
                {
                    Alert("冻结原因不能为空");
                    result = false;
                    return true;
                }
                // Each key is written as soon as it passes its checks, so settings met before a
                // failing element stay saved and only the success alert is skipped.
                DB.Exec("sys_setting_set", key, value, "system", 0, 0);
                return false;

            }, "[key]");
            // Only a pass with no failures reaches the success alert.
            if (!result)
            {
                return;
            }

            Alert("保存成功");
        }

        //订单标识
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // The trade flag list is refreshed whatever the flag dialog returns.
            DoModal<FlagWindow, int>(null, (int)GoodsFlag.TRADE);
            Q("#trade_flag").Xcall("refresh");
        }
    }
}
