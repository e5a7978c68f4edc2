/*
 * Dialog that creates or edits a logistics fee rule made of a first weight and price plus up to
 * four continued-weight steps. If args holds rec_id, the rule is edited: the stored rule is bound
 * into the form and the logistics company is locked. Otherwise args must supply path, target_id,
 * level and curMode for an insert. OnSave checks the step rows twice, first on the raw inputs and
 * then on trimmed values where blanks become "0". It closes with 1 on success, which the caller
 * uses to refresh its list.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control {
    // 物流资费
    [Window(View = "setting/strategy/logistics/logistics_postage.html", Title = "物流资费", Width = 700, Height = 400,
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME)]
    class LogisticsFeeWindow : BaseWindow<Dictionary<string, object>> {
        protected override void OnLoad() {
            // Whether rec_id is present decides edit versus insert, both here and again in OnSave.
            if ("rec_id".In(args)) {
                //如果是修改

                //物流公司下拉框不可用
                Field("logistics_id").SetState(ElementState.STATE_DISABLED);
                Row r = DB.Row("cfg_logistics_fee_get", args["rec_id"]);
                r["rec_id"] = args["rec_id"];
                Q("#logistics_fee").Bind(r);
            }
        }
        [Click("#btn_save")]
        void OnSave() {
            //控件验证提示
            if (Q("edit[invalid]") != null) {
                Alert("请输入有效数据");
                return;
            }
            Dictionary<string, object> inputs = Inputs();   //取得输入列的数据集

            int weight_step0 = 0;
            // Each step up to the first one with weight ≤ 0 must have all three fields non-empty.
            // That step ends the scan, must have a positive unit and price, and sets weight_step0.
            // Example: weights 5, 10, 0 stop at step 3. If all four weights are positive,
            // weight_step0 stays 0 and the save is refused.
            for (int i = 1; i <= 4; i++) {
                if (inputs["weight_step" + i].ToString() == String.Empty || inputs["unit_step" + i].ToString() == String.Empty
                    || inputs["price_step" + i].ToString() == String.Empty) {
                    Alert("不能跳行或者空格填写！");
                    return;
                }
                if (inputs["weight_step" + i].ToDecimal() <= 0) {
                    weight_step0 = 1;
                    if (inputs["unit_step" + i].ToDecimal() <= 0 || inputs["price_step" + i].ToDecimal() <= 0) {
                        Alert("在重量区间为0的时候，必须填写续重单位和单位资费!");
                        return;
                    }
                    break;
                }
            }
            if (weight_step0 == 0) {
                Alert("请在最后一个区间中重量区间填写0！");
                return;
            }
            // Values are trimmed, and empty ones are stored as "0", so the checks below and the
            // procedures never see blanks.
            Dictionary<string, object> param = new Dictionary<string, object>();
            foreach (var item in inputs) {
                string value = item.Value.ToString().Trim();
                string key = item.Key;
                if (string.IsNullOrEmpty(value)) {
                    param[key] = "0";
                }
                else {
                    param[key] = value;
                }

            }
            //首重检查
            decimal weight = param["first_weight"].ToDecimal();
            if (weight <= 0 || param["first_price"].ToDecimal() <= 0) {
                Alert("请输入首重及价格");
                return;
            }

            // Step weights must rise strictly, starting above first_weight, until the zero step.
            // Example: first weight 1 with steps 5, 10, 0 passes, because 5 > 1 and 10 > 5, then
            // stops at step 3. Steps 5, 5 would fail.
            for (int i = 1; i <= 4; i++) {
                decimal weight_step = param["weight_step" + i].ToDecimal();
                if (weight_step <= 0) {
                    //如果续重重量区间为0或为空
                    i++;
                    break;
                }
                if (param["unit_step" + i].ToDecimal() <= 0 || param["price_step" + i].ToDecimal() <= 0) {
                    Alert("请填正确的续重单位及单位资费");
                    return;
                }
                if (weight_step <= weight) {
                    Alert("续重区间必须比前面的大");
                    return;
                }
                weight = weight_step;
            }
            if ("rec_id".In(args)) {
                // 修改
                param["rec_id"] = args["rec_id"];
                DB.Exec("cfg_logistics_fee_update", param);
            }
            else {
                // 新增
                param["path"] = args["path"] + ",#" + param["logistics_id"];
                param["target_id"] = args["target_id"];
                param["level"] = args["level"];
                param["curMode"] = args["curMode"];
                DB.Exec("cfg_logistics_fee_insert", param);
            }
            Alert("保存成功！");
            // Returning 1 tells the opener to refresh its fee list.
            EndDialog(1);
        }
    }
}
