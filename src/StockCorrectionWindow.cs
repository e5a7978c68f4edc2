/*
 * Corrects the batch number, production date, expiry date and quantity for part of a stock record,
 * and can also work from a sales stockout when args has stockout_id. The production date, expiry
 * date and validity-days fields are kept in step: with a nonzero day count and validate_flag 1,
 * editing one date recomputes the other; otherwise the day count is recomputed from both dates.
 * The string "0000-00-00" is treated as an unset date. Saving checks the quantity and the date
 * order, writes the edits into args and calls one of two stored procedures, closing with 1 only
 * when the returned code is 0.
 */
using System;
using System.Collections.Generic;
using RaldeRix.Model;

using Htmlayout;
using CommonUtil;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_mgr/stock_correction.html", Title = "批次有效期纠错", Style = Style.WS_OVERLAPPED, Width=1100, Height =400)]
    class StockCorrectionWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Read once in OnLoad and passed to the batch picker so it can filter by owner.
        /// </summary>
        private int ownerId;
        protected override void OnLoad()
        {
            ownerId = args["owner_id"].ToInteger();
            // The same args feed both queries; stockout_id only decides which procedure loads the
            // info block.
            if (args.ContainsKey("stockout_id"))
            {
                Q("#info").DbBind("stock_crorrection_info_get_by_sales", args);
            }
            else
            {
                Q("#info").DbBind("stock_crorrection_info_get", args);
            }
        }

        /// <summary>
        /// 生产日期改变
        /// </summary>
        [SelectChanged("#new_production_date")]
        private void productDateChanged(Element e)
        {
            string productDate = this.Q("#new_production_date").StringValue;
            string expireDate = this.Q("#new_expire_date").StringValue;
            int validity_days = this.Q("#validity_days").IntegerValue;
            // The date-to-date link applies only when the record has a day count and validate_flag
            // is 1; otherwise both dates stay free and the day count follows them.
            if (validity_days != 0 && Q("#info").GetData("validate_flag",0)==1)
            {
                if (productDate.Equals("0000-00-00"))
                {
                    return;
                }
                caculateExpireDate(productDate,validity_days);
            }
            else
            {
                // With no expiry date there is nothing to subtract from, so the day count keeps
                // its value.
                if (expireDate.Equals("0000-00-00"))
                {
                    return;
                }
                caculateValidityDays(productDate, expireDate);
            }
        }

        /// <summary>
        /// 有效期改变
        /// </summary>
        [SelectChanged("#new_expire_date")]
        private void expireDateChanged(Element e)
        {
            string productDate = this.Q("#new_production_date").StringValue;
            string expireDate = this.Q("#new_expire_date").StringValue;
            int validity_days = this.Q("#validity_days").IntegerValue;
            // Mirrors productDateChanged: here the production date is derived from the expiry
            // date.
            if (validity_days != 0 && Q("#info").GetData("validate_flag", 0) == 1)
            {
                if (expireDate.Equals("0000-00-00"))
                {
                    return;
                }
                caculateProducDate(expireDate, validity_days);
            }
            else
            {
                if (productDate.Equals("0000-00-00"))
                {
                    return;
                }
                caculateValidityDays(productDate, expireDate);
            }
        }

        /// <summary>
        /// 根据生产日期和有效期计算天数
        /// </summary>
        /// <param name="productDate"></param>
        /// <param name="expireDate"></param>
        private void caculateValidityDays(string productDate, string expireDate)
        {
            // Either unset date resets the count to 0.
            if (productDate.Equals("0000-00-00") || expireDate.Equals("0000-00-00"))
            {
                this.Q("#validity_days").SetValue(0);
                return;
            }
            DateTime product_date = Convert.ToDateTime(productDate);
            DateTime expire_date = Convert.ToDateTime(expireDate);
            TimeSpan sp = expire_date.Subtract(product_date);
            // TimeSpan.Days drops the time part; e.g. an expiry 30 days after production gives 30,
            // while an expiry before production gives a negative value that is stored as 0.
            int validity_days = sp.Days;
            if (validity_days < 0)
            {
                this.Q("#validity_days").SetValue(0);
                return;
            }
            this.Q("#validity_days").SetValue(validity_days);
        }

        /// <summary>
        /// 计算生产日期
        /// </summary>
        /// <param name="expireDate"></param>
        /// <param name="validate"></param>
        private void caculateProducDate(string expireDate, int validate)
        {
            DateTime expire_date = Convert.ToDateTime(expireDate);
            // Kept when AddDays throws because the result falls outside the DateTime range.
            string product_date = "0001-01-01";
            try
            {
                product_date = expire_date.AddDays(-validate).ToString("yyyy-MM-dd");
            }
            catch { }
            this.Q("#new_production_date").SetValue(product_date);
        }

        /// <summary>
        /// 重算有效期
        /// </summary>
        /// <param name="productDate"></param>
        /// <param name="validate"></param>
        private void caculateExpireDate(string productDate, int validate)
        {
            DateTime product_date = Convert.ToDateTime(productDate);
            // Same fallback as caculateProducDate, used when adding the days overflows the
            // DateTime range.
            string expireDate = "9999-12-31";
            try
            {
                expireDate = product_date.AddDays(validate).ToString("yyyy-MM-dd");
            }
            catch { }
            this.Q("#new_expire_date").SetValue(expireDate);
        }

        /// <summary>
        /// 选择批次号
        /// </summary>
        [Click("#btn_sel_batch")]
        private void OnBatchChange(Element e)
        {
            var param = new Dictionary<string, object>{
                { "ownerId",ownerId},
                {  "show_all",1}
            };
            // The picker is given ownerId and show_all=1; on result 1 the new batch number is read
            // back from param["batch_no"].
            int dlgResult = this.DoModal<BatchSelectWindow, Dictionary<string, object>>(null, param);
            if (dlgResult == 1)
            {
                this.Q("[field='new_batch_no']").SetValue(param["batch_no"]);
            }
        }

        /// <summary>
        /// 执行保存
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }
            decimal new_num = Q("#new_num").DecimalValue;
            decimal available_num = Q("#available_num").DecimalValue;
            // Zero is rejected; any other amount must not exceed the available quantity checked
            // next.
            if (new_num.Equals(0))
            {
                Alert("纠错数量不能为空或者零");
                return;
            }
            if (available_num < new_num)
            {
                Alert("纠错数量不能大于可纠数量");
                return;
            }
            string productDate = this.Q("#new_production_date").StringValue;
            string expireDate = this.Q("#new_expire_date").StringValue;
            // This is an ordinal string comparison; for zero-padded year-month-day strings, that
            // order matches date order.
            if (string.Compare(productDate, expireDate) > 0)
            {
                Alert("生产日期不能大于有效期");
                return;
            }
            string new_batch_no = Q("[field='new_batch_no']").StringValue;
            string old_expire_date = Q("#expire_date").StringValue;
            // The edited values are written into args, so the query string below carries both the
            // caller's keys and the new values.
            args["new_num"] = new_num;
            args["new_expire_date"] = expireDate;
            args["new_batch_no"] = new_batch_no;
            args["new_production_date"] = this.Q("#new_production_date").StringValue;
            args["validity_days"] = this.Q("#validity_days").IntegerValue;
            args["remark"] = this.Q("#remark").StringValue;
            string sp_name = string.Empty;
            // The same key that chose the info query in OnLoad also chooses the save procedure, so
            // both steps act on the same kind of record.
            if (args.ContainsKey("stockout_id"))
            {
                sp_name = "stock_sales_print_correction";
            }
            else
            {
                sp_name = "stock_spec_detail_correction";
            }
            string queryParams = Window.ToQueryParam(args);
            var row = DB.Row(sp_name, queryParams);
            // A nonzero code keeps the window open and shows the procedure's message; only code 0
            // ends the dialog with 1.
            if (row["code"].ToInteger() != 0)
            {
                Alert(row["message"].ToString());
                return;
            }
            EndDialog(1);
        }
    }
}
