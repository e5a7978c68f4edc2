/*
 * Builds and settles a logistics fee statement, with orderId tying the imported logistics rows to
 * one statement record. The record is created on the first import by InitLogisticsOrder and filled
 * by ImportLogisticsOrder. InitInterfaceInfo then sums the rows and writes the totals back, and
 * OnClickSave settles the statement. When opened with arguments, the window works on an existing
 * statement with its logistics type locked. The weight and postage thresholds are kept as strings
 * in tmp_weight and tmp_postage and passed as positive and negative bounds to the detail queries.
 */
using RaldeRix.Model;
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System;

namespace RaldeRix.Control
{
    [Window(View = "statistic/accounting/logistics_pay_account.html",
        Title = "物流资费对账",
        Style = Style.WS_OVERLAPPED,
        Width = 1366, Height = 768)]
    public class LogisticsPayAccountWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            Q("#postage_list").Xcall("attach", "logistics_fee_order_detail_show");
            // These must run before the first DbPageBind below, because tmp_weight and tmp_postage
            // stay null until they are read from the edit boxes.
            getWeight();
            getPostage();
            // The window starts in the all-rows view, so the all button is disabled and the
            // defective button stays enabled.
            Q("#btn_all").SetState(ElementState.STATE_DISABLED, 0, true);
            if (args != null)
            {
                // args comes from the management window with keys orderId and logisticsType;
                // disabling the type select and the clear button keeps that existing statement
                // from being reset here.
                orderId = args["orderId"].ToInteger();
                logisticsType = args["logisticsType"].ToInteger();
                Q("#postage_list").DbPageBind("logistics_fee_order_detail_show", tmp_postage, "-" + tmp_postage, tmp_weight, "-" + tmp_weight, orderId);
                Q("#logistics_type").SetValue(logisticsType, true);
                Q("#logistics_type").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#btn_clear").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            // Without args orderId is still 0 here, so the summary bar is bound and the update is
            // issued with id 0.
            InitInterfaceInfo();
        }

        /// <summary>
        /// 0 means no statement record is attached yet; InitLogisticsOrder sets it on the first
        /// import and OnClickClear sets it back to 0.
        /// </summary>
        int orderId = 0;
        int logisticsType = 0;
        string tmp_weight;
        string tmp_postage;          

        [EditValueChanged("#edt_weight_abs")]
        void getWeight()
        {
            tmp_weight = Q("#edt_weight_abs").GetValue().ToString();
            // An empty box becomes "0", so the bounds passed on are "0" and "-0" rather than empty
            // strings; a value of 5 gives "5" and "-5".
            tmp_weight = tmp_weight == string.Empty ? "0" : tmp_weight;
        }

        [EditValueChanged("#edt_postage_abs")]
        void getPostage()
        {
            tmp_postage = Q("#edt_postage_abs").GetValue().ToString();
            tmp_postage = tmp_postage == string.Empty ? "0" : tmp_postage;
        }

        /// <summary>
        /// 修改物流类别, 提示是否生成结算单
        /// 点击确认, 修改物流类别并清空数据
        /// 点击取消, 还原物流类别
        /// </summary>
        [SelectChanged("#logistics_type")]
        void ChangeLogisticsType()
        {
            // With a statement attached, confirming stores the new type and clears the statement.
            // OnClickClear sets the select to "0", and the SetValue below puts the new type back.
            // On cancel, logisticsType is unchanged, so the same SetValue restores the old
            // selection.
            if (orderId != 0)
            {
                if (Confirm("更物流类别之后, 需要再次生成结算单, 是否继续?", "仓储管理系统"))
                {
                    logisticsType = Q("#logistics_type").GetValue().ToInteger();
                    OnClickClear();
                }
                Q("#logistics_type").SetValue(logisticsType, true);
            }
            else
            {
                logisticsType = Q("#logistics_type").GetValue().ToInteger();
            }
        }

        [Click("#btn_weight")]
        void ChangeLogisticsOrWeight()
        {
            // Switches to the all-rows view by disabling the all button and enabling the defective
            // one, then rebinds with the postage bounds before the weight bounds.
            Q("#btn_all").SetState(ElementState.STATE_DISABLED, 0, true);
            Q("#btn_defective").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#postage_list").DbPageBind("logistics_fee_order_detail_show", tmp_postage, "-" + tmp_postage, tmp_weight, "-" + tmp_weight, orderId);
        }

        [Click("#btn_postage")]
        void ChangePostage()
        {
            ChangeLogisticsOrWeight();
        }

        [Click("#btn_defective")]
        void OnClickBtnDefective()
        {
            Q("#btn_all").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#btn_defective").SetState(ElementState.STATE_DISABLED, 0, true);
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            // The defective query takes the toolbar filters first, then the weight bounds before
            // the postage bounds, the reverse of the order in the all-rows query.
            Q("#postage_list").DbPageBind("logistics_fee_order_detail_defective", qp, tmp_weight, "-" + tmp_weight, tmp_postage, "-" + tmp_postage, orderId);
        }


        [Click("#btn_all")]
        void OnClickBtnAll()
        {
            ChangeLogisticsOrWeight();
        }


        [Command("#mnu_postage_cancel")]
        void OnCommandCancelOrder()
        {
            var ids = Q("#postage_list").SelectedRowsId(false);
            if (ids == null)
                return;
            if (!Confirm("确定取消所选的物流单？", "仓储管理系统"))
                return;
            // The selected ids are staged through sys_import_tmp, and the cancel call below passes
            // no ids, so this write has to come first. Afterwards InitInterfaceInfo recomputes and
            // stores the totals.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            try
            {
                DB.Exec("logistics_fee_order_detail_cancel");
                Alert("取消成功！", false, "仓储管理系统");
                Q("#postage_list").Xcall("refresh");
                InitInterfaceInfo();
            }
            catch (Exception e1)
            {
                ShowException(e1);
            }
        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            // Only the window fields and orderId are reset and no database call is made here, so
            // the next import finds orderId 0 and inserts a new statement.
            orderId = 0;
            Q("#logistics_type").SetValue("0", true);
            Q("#postage_list").ListViewClear();
            Q("#postage_total_count").SetText("0", true);
            Q("[field='sum_weight']").SetText("0.0000", true);
            Q("[field='sum_import_weight']").SetText("0.0000", true);
            Q("[field='sum_postage']").SetText("0.000", true);
            Q("[field='sum_import_postage']").SetText("0.0000", true);
            Q("#edt_summary").SetText(string.Empty, true);
            Q("#real_postage").SetText(string.Empty, true);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (orderId == 0)
            {
                Alert("没有需要结算的单据!", false, "仓储管理系统");
                return;
            }
            // These totals are the values that InitInterfaceInfo bound into the summary bar.
            var count = Q("#postage_total_count").GetValue();
            var estimate_weight = Q("#estimate_weight").GetValue();
            var import_weight = Q("#import_weight").GetValue();
            var estimate_postage = Q("#estimate_postage").GetValue();
            var import_postage = Q("#import_postage").GetValue();
            var real_postage = Q("#real_postage").GetValue();
            var summary = Q("#edt_summary").GetValue();
            if (count.ToInteger() == 0)
            {
                Alert("没有需要结算的物流单", false, "仓储管理系统");
                return;
            }
            // 实际邮资
            if (real_postage.ToString() == string.Empty)
            {
                real_postage = 0;
            }
            // If the real postage entered, or 0 when left empty, does not equal the estimated
            // postage, the user must confirm before the statement is settled.
            if (!object.Equals(estimate_postage, real_postage))
            {
                if (!Confirm("实际结算邮资与应结算邮资不符，是否继续结算？", "仓储管理系统"))
                {
                    Alert("已取消结算！", false, "仓储管理系统");
                    return;
                }
            }
            try
            {
                // The totals, real postage and summary are saved first, then the charge query
                // runs. Any row it returns counts as failure, and only an empty result clears the
                // window for a new statement.
                DB.Exec("logistics_fee_order_update", count, estimate_weight, import_weight, estimate_postage, import_postage, real_postage, summary, orderId);
                var sp = DB.Rows("logistics_fee_order_charge", orderId);
                if (sp.Count != 0)
                {
                    Alert("结算失败！", false, "仓储管理系统");
                    return;
                }
                Alert("结算成功！", false, "仓储管理系统");
                OnClickClear();
            }
            catch (Exception e1)
            {
                ShowException(e1);
            }           
        }

        [Click("[import_code='logistics_fee'] button")]
        void OnClickImport()
        {
            if (orderId != 0)
            {
                ImportLogisticsOrder();
            }
            else
            {
                // Without a chosen type InitLogisticsOrder returns false and leaves orderId at 0,
                // and the import stops there.
                if (!InitLogisticsOrder())
                    return;
                // If importing into a freshly created statement fails, that record is deleted and
                // orderId reset, so no empty statement stays attached. A failed import into an
                // existing statement keeps it.
                if (!ImportLogisticsOrder())
                {
                    DB.Exec("logistics_fee_order_delete_order", orderId);
                    orderId = 0;
                }
            }
            InitInterfaceInfo();
        }

        bool ImportLogisticsOrder()
        {
            // The import widget receives orderId so that the imported rows belong to this
            // statement.
            var ir = Q("[import_code=logistics_fee]").Xcall("import", orderId);
            if (ir is Dictionary<string, object>)
            {
                Alert((ir as Dictionary<string, object>)["error"] as string, false, "仓储管理系统");
                // The specific error is shown first, then the general failure message.
                Alert("导入失败", false, "仓储管理系统");
                return false;
            }
            if (ir.ToInteger() == 0)
            {
                Alert("导入失败", false, "仓储管理系统");
                return false;
            }
            Alert("导入完成", false, "仓储管理系统");
            Q("#postage_list").DbPageBind("logistics_fee_order_detail_show", tmp_postage, "-" + tmp_postage, tmp_weight, "-" + tmp_weight, orderId);
            return true;
        }

        void InitInterfaceInfo()
        {
            // Binding #mid_bar fills the count, weight and postage fields from the sum query. They
            // are then read back and saved with real postage "0.000" and summary 0, so every call
            // writes those two values.
            Q("#mid_bar").Bind("logistics_fee_order_detail_sum", orderId);
            var count = Q("#postage_total_count").GetValue();
            var estimate_weight = Q("#estimate_weight").GetValue();
            var import_weight = Q("#import_weight").GetValue();
            var estimate_postage = Q("#estimate_postage").GetValue();
            var import_postage = Q("#import_postage").GetValue();
            DB.Exec("logistics_fee_order_update", count, estimate_weight, import_weight, estimate_postage, import_postage, "0.000", 0, orderId);
        }

        bool InitLogisticsOrder()
        {
            logisticsType = Q("#logistics_type").GetValue().ToInteger();
            if (logisticsType == 0)
            {
                Alert("请选择物流！", false, "仓储管理系统");
                return false;
            }
            if (orderId == 0)
            {
                // A statement record is inserted only when none is attached, and its rec_id
                // becomes orderId.
                var row = DB.Row("logistics_fee_order_insert", logisticsType);
                orderId = row["rec_id"].ToInteger();
            }
            return true;
        }
    }
}
