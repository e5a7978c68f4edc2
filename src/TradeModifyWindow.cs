/*
 * Edits the receiver address of one sales trade in a dialog. OnLoad reads the trade by the id
 * passed in args and fills the province, city, district and address fields. Focus handlers rebuild
 * the city and district choices from the names currently selected one level up. The extract button
 * asks the database to parse the typed address into region values. Save sends the marked inputs
 * plus tradeId to an update procedure and closes the dialog with result 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using HtmlDialog = Htmlayout.Window;
using HtmlWindow = Htmlayout.WindowAttribute;
using HtmlWindowStyle = Htmlayout.Style;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    [HtmlWindow(View = "orders/sales/trade_modify.html", Title = "订单修改", Width = 800, Height = 500,
        Style = HtmlWindowStyle.WS_SYSMENU | HtmlWindowStyle.WS_POPUPWINDOW)]
    class TradeModifyWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Set only in OnLoad when args is present; otherwise it stays 0, and save sends that 0 as
        /// trade_id.
        /// </summary>
        int tradeId;

        public TradeModifyWindow() : base()
        { }

        protected override void OnLoad()
        {
            if (args != null)
            {
                // args must hold a "tradeId" entry, because the dictionary indexer throws on a
                // missing key.
                tradeId = args["tradeId"].ToInteger();
                Row row = DB.Row("sales_trade_get", tradeId);
                // Stored region values go through Session.Transform, keyed by level, before they
                // are shown in the fields.
                Q("[field='province']").SetValue(Session.Transform("province", row["receiver_province"]), true);
                Q("[field='city']").SetValue(Session.Transform("city", row["receiver_city"]), true);
                Q("[field='district']").SetValue(Session.Transform("district", row["receiver_district"]), true);
                Q("[field='receiver_address']").SetValue(row["receiver_address"], true);
            }
        }

        [GotFocus("[field=province]")]
        private void OnClickFocusProvince() {
            // The province list is rebound on every focus, and the city list is then primed for
            // the current province so it is ready before the city field gains focus.
            Q("[field='province']").DbBindSelect("dict_province_list");
            string province = Q("[field='province']").StringValue;
            // An empty value or this placeholder skips the lookup, so the city list keeps whatever
            // it held before.
            if (String.IsNullOrEmpty(province) || province == "无") return;
            Row pRow = DB.Row("province_get_by_name", province);
            // Cities are bound only when the name lookup returns a row with a positive
            // province_id.
            if (pRow != null && pRow.Count > 0 && pRow["province_id"].ToInteger() > 0) {
                Q("[field='city']").DbBindSelect("city_get_by_province_id", pRow["province_id"].ToInteger());
            }
        }

        [GotFocus("[field=city]")]
        private void OnClickFocusCity() {
            string province = Q("[field='province']").StringValue;
            // Unlike the province handler, this clears the city choices when there is no usable
            // province, so stale cities never show.
            if (String.IsNullOrEmpty(province) || province == "无") {
                Q("[field='city']").ListViewClear();
                return;
            }
            Row pRow = DB.Row("province_get_by_name", province);
            if (pRow != null && pRow.Count > 0 && pRow["province_id"].ToInteger() > 0) {
                Q("[field='city']").DbBindSelect("city_get_by_province_id", pRow["province_id"].ToInteger());
            }else{
                Q("[field='city']").ListViewClear();
            }
        }

        [GotFocus("[field=district]")]
        private void OnClickFocusDistrict()
        {
            string city = Q("[field='city']").StringValue;
            if (String.IsNullOrEmpty(city) || city == "无") {
                Q("[field='district']").ListViewClear();
                return;
            }
            // Districts are keyed by the city's name, so the city text must match a stored city
            // name exactly.
            Row cRow = DB.Row("city_get_by_name", city);
            if (cRow != null && cRow.Count > 0 && cRow["city_id"].ToInteger() > 0) {
                Q("[field='district']").DbBindSelect("district_get_by_city_id", cRow["city_id"].ToInteger());
            }else{
                Q("[field='district']").ListViewClear();
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            string address = Q("[field='receiver_address']").StringValue;
            if (String.IsNullOrEmpty(address)) {
                Alert("收件人地址不能为空", false, "云仓WMS");
                return;
            }

            // Collects only inputs under #trade_info that have a field attribute and carry neither
            // the not_update nor the not_insert attribute.
            var data = Q("#trade_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // Added after collection, so it overrides any input that is also named trade_id.
            data["trade_id"] = tradeId;

            try
            {
                DB.Exec("sales_trade_update", Window.ToQueryParam(data));
            }
            catch (DbException e)
            {
                // On a database error the dialog stays open with its edits, so the user can
                // correct them and save again.
                ShowException(e);
                return;
            }       

            Alert("保存成功！", false, "云仓WMS");
            EndDialog(1);
        }

        [Click("#btn_addr_extract")]
        private void OnClickExtractAddr() {
            
            string address = Q("[field='receiver_address']").StringValue;

            if (String.IsNullOrEmpty(address)) {
                Alert("请先填写地址", false, "云仓WMS");
                return;
            }

            Row row = DB.Row("sys_addr_extract", address);

            // A missing row or a zero province counts as failure, and the region fields are left
            // unchanged.
            if (row == null || row["province"].ToInteger() == 0) {
                Alert("地址解析失败,请确认地址省市区名称与系统内名称一致！", false, "云仓WMS");
                return;
            }
            
            // Only the three region fields are replaced; the typed address text itself is kept.
            Q("[field='province']").SetValue(Session.Transform("province", row["province"]), true);
            Q("[field='city']").SetValue(Session.Transform("city", row["city"]), true);
            Q("[field='district']").SetValue(Session.Transform("district", row["district"]), true);
        }
    }
}
