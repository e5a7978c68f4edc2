/*
 * Loads three trade split rule settings from DB.Cfg into their inputs when the window opens, and
 * writes them back on save. Each value may be at most 1024 characters long. The first value over
 * that limit stops the save with a message.
 */
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 订单拆分规则
    /// </summary>
    [Window(Title = "订单拆分规则", View = "setting/strategy/trade_split/trade_split_rule.html", Width = 600, Height = 300, Style = Style.WS_BORDER | Style.WS_CAPTION | Style.WS_THICKFRAME)]
    class TradeSplitRuleWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // A key with no stored value shows as an empty string.
            Q("#logistics_id").SetValue(DB.Cfg.Get("trade_split_rule_logistics_id", string.Empty), true);
            Q("#cs_remark").SetValue(DB.Cfg.Get("trade_split_rule_cs_remark", string.Empty), true);
            Q("#buyer_message").SetValue(DB.Cfg.Get("trade_split_rule_buyer_message", string.Empty), true);
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            string logistics_id = Q("#logistics_id").StringValue;
            if (logistics_id.Length > 1024)
            {
                Alert("指定物流选择物流过多，请减少物流");
                return;
            }

            string cs_remark = Q("#cs_remark").StringValue;
            if (cs_remark.Length > 1024)
            {
                Alert("客户备注关键字过长");
                return;
            }
            string buyer_message = Q("#buyer_message").StringValue;
            if (buyer_message.Length > 1024)
            {
                Alert("买家留言关键字过长");
                return;
            }

            // These writes run only after all three length checks pass.
            DB.Cfg["trade_split_rule_logistics_id"] = logistics_id;
            DB.Cfg["trade_split_rule_cs_remark"] = cs_remark;
            DB.Cfg["trade_split_rule_buyer_message"] = buyer_message;

            Alert("保存成功");
        }
    }
}
