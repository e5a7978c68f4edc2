/*
 * Settings dialog for the "system" class of keys. On load, each stored key is written into the
 * element with a matching "key" attribute. Three keys hold bitmasks that are spread across
 * checkbox widgets. Controls of CtrlType 0 get the named option with the stored value checked, and
 * the rest receive the value directly. On save, every element marked [key][changed] is encoded
 * back, range-checked for two interval keys, and written with sys_setting_set. The dialog closes
 * with 1 unless a check fails. The charge panel is hidden when use_charge_by_order is 0, and
 * opening it reloads consign_order_able_num.
 */
using System;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control {
    /// <summary>系统设置(参数设置) </summary>
    [Window(View = "setting/sys/sys_config.html", Title = "系统设置", Width = 900, Height = 650,
       Style = Style.WS_OVERLAPPED | Style.WS_CAPTION)]
    public class SysConfigWindow : BaseWindow<object> {
        protected override void OnLoad() {
            // 填充
            foreach (Row r in DB.Rows("sys_setting_get_by_class", "system")) {
                string k = (string)r["key"];
                // Settings with no matching control in the view are skipped.
                Element uictrl = Q("[key=" + k + "]");
                if (uictrl == null) {
                    continue;
                }
                //添加功能
                if (k == "sys_available_stock") {
                    //显示示警库存下拉框按二进制 转位置判断 显示不同的默认值
                    int num = int.Parse((string)r["value"]);
                    int bit = 1;
                    for (; num > 0; num >>= 1) {
                        if ((num & 0x01) != 0) {
                            //显示默认值  对应checkbox 需要文档定位点
                            Element availabeUictrl = Q(string.Format("#condition>div>widget[stock={0}]", bit));
                            if (availabeUictrl != null) {
                                availabeUictrl.SetState(ElementState.STATE_CHECKED);
                            }
                        }
                        ++bit;
                    }
                }
                //采购示警设置添加
                else if (k == "purchase_per_alarm_stock") {
                    //显示示警库存下拉框按二进制 转位置判断 显示不同的默认值
                    int num = int.Parse((string)r["value"]);
                    // Same bit decoding as above, applied to the purchase alarm widgets.
                    int bit = 1;
                    for (; num > 0; num >>= 1) {
                        if ((num & 0x01) != 0) {
                            //显示默认值  对应checkbox 需要文档定位点
                            Element availabeUictrl = Q(string.Format("#per_condition>div>widget[stock={0}]", bit));
                            if (availabeUictrl != null) {
                                availabeUictrl.SetState(ElementState.STATE_CHECKED);
                            }
                        }
                        ++bit;
                    }
                }
                //出库异常设置需要扫描库存
                else if (k == "sys_stockout_other_stocknum") {
                    //显示示警库存下拉框按二进制 转位置判断 显示不同的默认值
                    int num = int.Parse((string)r["value"]);
                    // Same bit decoding, applied to the stock-out widgets.
                    int bit = 1;
                    for (; num > 0; num >>= 1) {
                        if ((num & 0x01) != 0) {
                            //显示默认值  对应checkbox 需要文档定位点
                            Element availabeUictrl = Q(string.Format("#stockout_other_condition>div>widget[stock={0}]", bit));
                            if (availabeUictrl != null) {
                                availabeUictrl.SetState(ElementState.STATE_CHECKED);
                            }
                        }
                        ++bit;
                    }
                }
                    ///需要读取
                else if (k == "order_fc_shop_list" || k == "order_fc_flag_list") {
                    //先加载文本判断值，下拉框加值
                    uictrl.Value = r["value"];
                }
                    //原有的
                else if (uictrl.CtrlType() == 0) {
                    object val = r["value"];
                    Element c = Q(string.Format("[name='{0}'][value='{1}']", k, val));
                    if (c != null) {
                        c.Value = true;
                    }
                }
                else {
                    uictrl.Value = r["value"];
                }
            }
            ///需要读取
            Row r_use_charge = DB.Row("sys_setting_get","use_charge_by_order");
            //使用订单收费用
            if (Int64.Parse(r_use_charge["value"].ToString()) == 0) {
                Q("[panel='charge']").SetStyleAttr("display", "none");
            }
        }
        [Expanded(".strip > [panel='charge']")]
        void OnClickPanelCharge() {
            OnClickRefresh();
        }
        [Click("#btn_refresh")]
        void OnClickRefresh() {
            // Re-reads the value from the database each time the panel is opened or refresh is
            // clicked.
            Row r = DB.Row("sys_setting_get","consign_order_able_num");
            Q("[field='consign_order_able_num']").SetValue(r["value"].ToString());
        }
        [Click("#btn_save")]
        void OnClickSave() {
            // Only the keys matter. A key already seen is skipped, so each key is written at most
            // once per save.
            System.Collections.Generic.Dictionary<string, object> setCfg = new System.Collections.Generic.Dictionary<string, object>();
            bool bBreak = false;
            this.ForEach(delegate(Htmlayout.Element e) {
				//求唯一节点
                string k = e.Attr("key");
                if (setCfg.ContainsKey(k)) {
                    return false;
                }
                setCfg[k] = 1;
                object val;
                //添加示警库存
                if (k == "order_file_interval") {
                    var parseFile = int.Parse((string) e.Value);
                    if (parseFile < 30) {
                        Alert("自动归档时间最小为30天");
                        bBreak = true;
                        return true;
                    }
                    val = parseFile;
                } else if (k == "stock_clean_interval") {
                    var parseFile = int.Parse(e.Value.ToString());
                    if (parseFile > 7) {
                        Alert("自动清理库存同步记录时间最大为7天");
                        bBreak = true;
                        return true;
                    }
                    val = parseFile;
                }
                else if (k == "sys_available_stock") {
                    // Inverse of the load decoding: each checked widget with stock=n adds
                    // 1<<(n-1). Example: stock 1 and 3 give 1+4=5.
                    int stockFlag = 0;
                    e.ForEach(delegate(Element c) {
                        if ((bool)c.Value) {                               //库存状态
                            int bit = c.AttrInt("stock", 0);
                            stockFlag += (1 << bit-1);                    //设置状态值
                        }
                        return false;
                    }, "#condition>div>widget[stock]");
                    val = stockFlag;
                }
                    //添加采购示警库存设置
                else if (k == "purchase_per_alarm_stock") {
                    int stockFlag = 0;
                    e.ForEach(delegate(Element c) {
                        if ((bool)c.Value) {                               //库存状态
                            int bit = c.AttrInt("stock", 0);
                            stockFlag += (1 << bit - 1);                    //设置状态值
                        }
                        return false;
                    }, "#per_condition>div>widget[stock]");
                    val = stockFlag;
                }
                    //出库异常扣除需要实时库存
                else if (k == "sys_stockout_other_stocknum") {
                    int stockFlag = 0;
                    e.ForEach(delegate(Element c) {
                        if ((bool)c.Value) {                               //库存状态
                            int bit = c.AttrInt("stock", 0);
                            stockFlag += (1 << bit - 1);                    //设置状态值
                        }
                        return false;
                    }, "#stockout_other_condition>div>widget[stock]");
                    val = stockFlag;
                }
                else if (e.CtrlType() == 0) { //多选
                    // Stores the value attribute of the checked option named after the key.
                    val = e.Q(string.Format("[name={0}]:checked", k)).Attr("value");
                }
                else {
                    val = e.Value;
                }
                DB.Exec("sys_setting_set", k, val, "system");
                return false;
            }, "[key][changed]");
            if (bBreak) {
                return;
            }
            // Reached only when no check failed.
            EndDialog(1);
        }
    }
}
