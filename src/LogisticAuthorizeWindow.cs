/*
 * Shows an authorization form for one logistics setup and hands the edited values back through the
 * same args dictionary. The caller must supply logistics_type, bill_type, logistics_id and
 * authorize_info (a JSON string). OnLoad sets one marker attribute on body from the bill and
 * carrier types, fills every field from the decoded JSON, and may lock the inputs. OnClickSave
 * writes a carrier code into the logistics field, collects every [field] element into a new JSON
 * string, stores it back in args["authorize_info"] and closes with IDOK. The insures_type select
 * decides whether #info_11 is shown, both at load and on each change.
 */
using Htmlayout;
using System.Collections.Generic;
using System.Windows.Forms;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/logistics/logistics_authorize.html",
                Style = Style.WS_CAPTION | Style.WS_THICKFRAME,
                Title = "物流授权", Width = 500, Height = 300)]
    class LogisticAuthorizeWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Each args value is unboxed with a direct (int) or (string) cast, so a missing key throws
        /// KeyNotFoundException and a value boxed as another type throws InvalidCastException
        /// before anything is shown.
        /// </summary>
        protected override void OnLoad()
        {
            //绑定数据
            int nLogisticsType = (int)this.args["logistics_type"];
            int nBillType = (int)this.args["bill_type"];
            Dictionary<string, object> Row = new Dictionary<string, object>();
            // The decoded dictionary feeds every SetValue call below, and any key it lacks gets
            // the default written on that field's line.
            Row = JSON.SafeDecode<Dictionary<string, object>>((string)this.args["authorize_info"], Row);
            int nlogisticsId = (int)this.args["logistics_id"];
            // Branches are tested in order and only the first match sets an attribute. Bill type 2
            // always gets "top" whatever the carrier, and a bill type 1 carrier not listed here
            // sets no attribute at all.
            if (nBillType == 1 && nLogisticsType == (int)D_LogisticsType.LOT_JBD)
            {
                this.Q("body").SetAttr("jbd", true, true);
            }
            else if (nBillType == 1 && nLogisticsType == (int)D_LogisticsType.LOT_YTO)
            {
                this.Q("body").SetAttr("yto", true, true);
            }
            else if (nBillType == 1 && nLogisticsType == (int)D_LogisticsType.LOT_STO)
            {
                this.Q("body").SetAttr("sto", true, true);
            }
            else if (nBillType == 1 && nLogisticsType == (int)D_LogisticsType.LOT_ANKD)
            {
                this.Q("body").SetAttr("ankd", true, true);
            }
            else if (nBillType == 2)
            {
                this.Q("body").SetAttr("top", true, true);
            }
            else if (nLogisticsType == (int)D_LogisticsType.LOT_SF && nBillType == 1)
            {
                this.Q("body").SetAttr("sf", true, true);
            }
            else if (nLogisticsType == (int)D_LogisticsType.LOT_EMS && nBillType == 1)
            {
                this.Q("body").SetAttr("ems", true, true);
            }
            // Text fields default to an empty string and numeric fields to 0, except service_type,
            // which defaults to 1. For example, authorize_info {"pay_type":2} fills pay_type with
            // 2, customer_code with "" and service_type with 1.
            this.Field("customer_code").SetValue(Row.ContainsKey("customer_code") ? Row["customer_code"] : string.Empty, true);
            this.Field("customer_pwd").SetValue(Row.ContainsKey("customer_pwd") ? Row["customer_pwd"] : string.Empty, true);
            this.Field("month_card").SetValue(Row.ContainsKey("month_card") ? Row["month_card"] : string.Empty, true);
            this.Field("pay_type").SetValue(Row.ContainsKey("pay_type") ? Row["pay_type"] : (int)0, true);
            this.Field("authorize_id").SetValue(Row.ContainsKey("authorize_id") ? Row["authorize_id"] : (int)0, true);
            this.Field("logistics").SetValue(Row.ContainsKey("logistics") ? Row["logistics"] : string.Empty, true);
            this.Field("service_fee").SetValue(Row.ContainsKey("service_fee") ? Row["service_fee"] : (int)0, true);
            this.Field("type_sf").SetValue(Row.ContainsKey("type_sf") ? Row["type_sf"] : (int)0, true);
            this.Field("type_ems").SetValue(Row.ContainsKey("type_ems") ? Row["type_ems"] : (int)0, true);
            this.Field("branch_name").SetValue(Row.ContainsKey("branch_name") ? Row["branch_name"] : string.Empty, true);
            this.Field("insure_amount").SetValue(Row.ContainsKey("insure_amount") ? Row["insure_amount"] : 0, true);
            this.Field("insures_type").SetValue(Row.ContainsKey("insures_type") ? Row["insures_type"] : (int)0, true);
            this.Field("paymode_id").SetValue(Row.ContainsKey("paymode_id") ? Row["paymode_id"] : (int)0, true);
            this.Field("receive_flag").SetValue(Row.ContainsKey("receive_flag") ? Row["receive_flag"] : (int)0, true);
            this.Field("service_type").SetValue(Row.ContainsKey("service_type") ? Row["service_type"] : (int)1, true);
            this.Field("package_desc").SetValue(Row.ContainsKey("package_desc") ? Row["package_desc"] : string.Empty, true);

            // A positive logistics_id for which the lookup returns a row disables every edit and
            // widget element inside #logistics_auther_info. An id of 0, or no row, leaves the form
            // editable.
            if (nlogisticsId > 0)
            {
                var logistics_row = DB.Row("stock_logistics_no_check_by_logisticsid", nlogisticsId);
                if (logistics_row != null)
                {
                    S("#logistics_auther_info edit,#logistics_auther_info widget").SetState(ElementState.STATE_DISABLED);
                }
            }

            // The visibility rule from OnSelectedValueChange is applied once here, after the
            // fields are filled: insures_type 2 shows #info_11 and any other value hides it.
            int type = Field("insures_type").GetValue().ToInteger();
            if (type == 2)
            {
                Q("#info_11").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#info_11").SetStyleAttr("display", "none", true);
            }
        }

        /// <summary>
        /// Runs whenever the insures_type select changes, so #info_11 follows the newly chosen
        /// value.
        /// </summary>
        [SelectChanged("[field=insures_type]")]
        private void OnSelectedValueChange()
        {

            int type = Field("insures_type").GetValue().ToInteger();
            if (type == 2)
            {
                Q("#info_11").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#info_11").SetStyleAttr("display", "none", true);
            }

        }

        /// <summary>
        /// The carrier code chosen here is put into the logistics field before the fields are
        /// collected, so it ends up in the saved JSON.
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            int nBillType = (int)this.args["bill_type"];
            int nLogisticsType = (int)this.args["logistics_type"];
            // For purchase bills, each listed carrier writes its own code. For waybill bills only
            // EMS writes a code. Any other combination leaves the logistics field with the value
            // OnLoad gave it.
            if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_EMS)//快递授权
            {
                this.Field("logistics").SetValue("EMS");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_ZJS)//快递授权
            {
                this.Field("logistics").SetValue("ZJS");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_ZTO)//快递授权
            {
                this.Field("logistics").SetValue("ZTO");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_HTKY)//快递授权
            {
                this.Field("logistics").SetValue("HTKY");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_UC)//快递授权
            {
                this.Field("logistics").SetValue("UC");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_STO)//快递授权
            {
                this.Field("logistics").SetValue("STO");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_YTO)//快递授权
            {
                this.Field("logistics").SetValue("YTO");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_TTKDEX)//快递授权
            {
                this.Field("logistics").SetValue("TTKDEX");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_QFKD)//快递授权
            {
                this.Field("logistics").SetValue("QFKD");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_SF)//顺丰授权
            {
                this.Field("logistics").SetValue("SF");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_POSTB)//国内小包
            {
                this.Field("logistics").SetValue("POSTB");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_FAST)
            {
                this.Field("logistics").SetValue("FAST");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_YUNDA)
            {
                this.Field("logistics").SetValue("YUNDA");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_GTO)
            {
                this.Field("logistics").SetValue("GTO");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_DBKD)//德邦
            {
                this.Field("logistics").SetValue("DBKD");
            }
            else if (nBillType == (int)D_BillType.PURCHASE && nLogisticsType == (int)D_LogisticsType.LOT_EYB)//邮政EYB
            {
                this.Field("logistics").SetValue("EYB");
            }
            else if (nBillType == (int)D_BillType.WAYBILL && nLogisticsType == (int)D_LogisticsType.LOT_EMS)//电子面单EMS授权
            {
                this.Field("logistics").SetValue("EMS");
            }

            // Every element that has a field attribute is read into a fresh dictionary keyed by
            // that attribute, so when two elements share a name the one visited later wins. The
            // result replaces authorize_info in args, which is how the caller receives the edit.
            Dictionary<string, object> authorize_info = new Dictionary<string, object>();
            this.ForEach(delegate(Element element)
            {
                authorize_info[element.Attr("field")] = element.GetValue();

            }, "[field]");
            args["authorize_info"] = JSON.Stringify(authorize_info);
            this.EndDialog(IDOK);
        }

        /// <summary>
        /// The manager window is opened modally, and only an IDOK result refreshes the authorize_id
        /// control so that new entries appear in it.
        /// </summary>
        [Click("#btn_add")]
        private void OnClickAddAuth()
        {
            if (this.DoModal("LogisticsAuthMgrWindow") == (int)IDOK)
            {
                this.Q("[field=authorize_id]").Xcall("refresh");
            }
        }
    }
}
