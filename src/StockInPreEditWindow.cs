/*
 * Edits one saved pre-stock-in order. OnLoad reads a date-check setting and the order id, then
 * LoadStockinPreOrder binds the header and detail rows and fills the normal and defect position
 * lists. Handlers keep each row's production date, validity days and expiry date in step, marking
 * bad values with a yellow background and the data flags illegal_date and illegal_stockin_date,
 * which SaveOrder reads later. Edited rows get a "changed" attribute and removed saved rows get
 * "deleted". OrderSave sends only those rows, then calls the update procedure. Fields shared by
 * all handlers hold the owner, the warehouse, the order status and the chosen position texts.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View="stock_in/stockin_pre_detail.html",
        Title="预入库单编辑", Width=1024, Height=768,
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX)]
    class StockInPreEditWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Id of the loaded order, set by LoadStockinPreOrder and passed to
        /// stockin_pre_order_update on save.
        /// </summary>
        private long preId = 0;
        private int ownerId = 0;
        private int warehouseId = 0;
        /// <summary>
        /// Status from the order row; a value of 30 or more, or exactly 10, makes the view
        /// read-only at load, and 30 or more also blocks row deletion.
        /// </summary>
        private int orderStatus = 0;
        /// <summary>
        /// Display text of the first child of #position_list, copied into non-defect rows; it stays
        /// empty until a position is loaded or chosen.
        /// </summary>
        private string positionNo = string.Empty;
        private string defectPositionNo = string.Empty;
        /// <summary>
        /// When true, an expiry date later than today plus the row's validity days is flagged and
        /// blocks saving.
        /// </summary>
        private bool stockinDateCheck = false;        
        /// <summary>
        /// Filled by OrderSave when the update procedure returns a nonzero code, and shown by
        /// SaveOrder.
        /// </summary>
        private string errorMessage = string.Empty;

        protected override void OnLoad()
        {
            // The setting defaults to 0, so the extra stock-in date check is off unless it is
            // configured.
            stockinDateCheck = DB.Cfg.Get("stockin_expire_less_stickin_add_validity", 0).ToBool();
            // With no window arguments nothing is loaded; otherwise the order id is read from the
            // "preId" key.
            if (base.args != null)
            {
                long id = base.args["preId"].ToLong();
                LoadStockinPreOrder(id);
                ShowWindow(SW_MAXIMIZE);
            }
        }

        protected override void OnUnload()
        {
            
        }

        /// <summary>
        /// Binds the header row, stores status, owner and warehouse, loads the detail rows and both
        /// position lists, and seeds the current positions from the first normal and first defect
        /// row. It ends by recoloring dates. The position lists must be filled before the rows'
        /// position_id values can be selected in them.
        /// </summary>
        private void LoadStockinPreOrder(long id)
        {
            this.preId = id;
            Element orderInfo = Q("#stockin_pre_order_info");
            Row row = DB.Row("stockin_pre_order_by_preid", this.preId);
            orderInfo.Bind(row);
            orderStatus = row["status"].ToInteger();
            ownerId = row["owner_id"].ToInteger();
            warehouseId = row["warehouse_id"].ToInteger();
            // The owner list is disabled, so the owner of a loaded order cannot be changed here.
            S("#owner_list").SetState(ElementState.STATE_DISABLED);
            Q("#goods_list").DbBind("stockin_pre_edit_get_by_preid", this.preId);
            // The normal and defect lists come from two different queries with their own argument
            // order.
            Q("#position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type", this.warehouseId, 1);
            Q("#defect_position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type1", "1,4", this.warehouseId);
            // The first row of each defect kind supplies the initial selection; if no row of a
            // kind exists, that list and its position text stay unset.
            Element ele = Q(string.Format("#goods_list>tr[data-defect={0}]", 0));
            Element defectEle = Q(string.Format("#goods_list>tr[data-defect={0}]", 1)); 
            if (ele != null)
            {
                Q("#position_list").SetValue(ele.GetData("position_id", 0), true);
                // The text is read from the list's first child after the value is set, so the
                // shown position text is stored, not the id.
                positionNo = Q("#position_list").Children[0].StringValue;
            }
            if (defectEle != null)
            {
                Q("#defect_position_list").SetValue(defectEle.GetData("position_id", 0), true);
                defectPositionNo = Q("#defect_position_list").Children[0].StringValue;
            }
            // Locked statuses disable the header, hide the toolbar, disable the row widgets,
            // inputs and buttons, and make edit cells read-only. Statuses below 10, or from 11 to
            // 29, stay editable.
            if (this.orderStatus >= 30 || orderStatus == 10)
            {
                Q("#stockin_pre_order_info").SetState(ElementState.STATE_DISABLED, 0);
                Q("body .flat_bar").SetStyleAttr("display", "none");
                S("#goods_list widget,#goods_list input,#goods_list button").SetState(ElementState.STATE_DISABLED);
                S("#goods_list edit").SetState(ElementState.STATE_READONLY);
            }
            // Run after binding so the colors and flags match the loaded dates.
            OnLoadDate();
        }

        /// <summary>
        /// Recomputes date flags on every row that is not the header and not deleted. "0000-00-00"
        /// is the empty-date marker and is never flagged. A production date after today, or an
        /// expiry before today, sets illegal_date to 1.
        /// </summary>
        private void OnLoadDate()
        {
            ForEach(delegate(Element element)
            {
                Element productDateEle = element.Q("[field=production_date]");
                Element expireDateEle = element.Q("[field=expire_date]");
                Element validityDaysEle = element.Q("[field=validity_days]");
                if (this.stockinDateCheck)
                {
                    // Limit is today plus validity days; for example, with 30 validity days an
                    // expiry 45 days from today is later than the limit and gets flagged.
                    string expDate = DateTime.Now.Date.AddDays(validityDaysEle.IntegerValue).ToString("yyyy-MM-dd");
                    if (expireDateEle.StringValue != "0000-00-00" && DateTime.Compare(Convert.ToDateTime(expDate.ToString()), Convert.ToDateTime(expireDateEle.StringValue)) < 0)
                    {
                        expireDateEle.SetStyleAttr("background", "yellow").SetData("illegal_stockin_date", 1);
                        validityDaysEle.SetStyleAttr("background", "yellow").SetData("illegal_stockin_date", 1);
                    }
                    else
                    {
                        expireDateEle.SetStyleAttr("background", "white").SetData("illegal_stockin_date", 0);
                        validityDaysEle.SetStyleAttr("background", "white").SetData("illegal_stockin_date", 0);
                    }
                }               
                // A production date is compared against today's date at midnight, so today itself
                // is allowed and tomorrow is flagged.
                if (productDateEle.GetValue().ToString() != "0000-00-00" && DateTime.Compare(Convert.ToDateTime(productDateEle.GetValue().ToString()), DateTime.Now.Date) > 0)
                {
                    productDateEle.SetStyleAttr("background", "yellow").SetData("illegal_date", 1);
                }
                else
                {
                    productDateEle.SetStyleAttr("background", "white").SetData("illegal_date", 0);
                }
                if (expireDateEle.GetValue().ToString() != "0000-00-00" && DateTime.Compare(Convert.ToDateTime(expireDateEle.GetValue().ToString()), DateTime.Now.Date) < 0)
                {
                    expireDateEle.SetStyleAttr("background", "yellow").SetData("illegal_date", 1);
                }
                else
                {
                    expireDateEle.SetStyleAttr("background", "white").SetData("illegal_date", 0);
                }
            }, "#goods_list > tr:not(.header):not([deleted])");
        }

        /// <summary>
        /// Changing the warehouse reloads the normal position list for it, clears position_no on
        /// every row, and marks every row changed so all of them are sent on the next save.
        /// </summary>
        [SelectChanged("#warehouse_list")]
        private void warehouseChanged()
        {
            warehouseId = Q("#warehouse_list").GetValue().ToInteger();
            Q("#position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type", warehouseId, 1);
            Element goodElements = Q("#goods_list");
            goodElements.ForEach(delegate(Element element)
            {
                element.Field("position_no").SetValue(string.Empty);
                element.SetAttr("changed", "1");
            }, "tr:not(.header)");
            S("#goods_list>tr:not(.header)").SetAttr("changed", "1");
        }

        /// <summary>
        /// Stores the owner id that is passed to the batch and spec dialogs and used for the owner
        /// lookup at save.
        /// </summary>
        [SelectChanged("#owner_list")]
        private void ownerChanged()
        {
            ownerId = Q("#owner_list").GetValue().ToInteger();
        }

        /// <summary>
        /// Applies the chosen normal position to every row whose data-defect is 0 and marks those
        /// rows changed. If the list's first child has no text, no row is touched.
        /// </summary>
        [SelectChanged("#position_list")]
        private void positionChanged(Element e)
        {
            positionNo = Q("#position_list").Children[0].StringValue;
            if (!string.IsNullOrEmpty(positionNo))
            {
                List<Element> elements = FindAll(string.Format("#goods_list>tr[data-defect={0}]", 0));
                if (elements.Count > 0)
                {
                    foreach (Element element in elements)
                    {
                        element.Q("[field='position_no']").SetValue(positionNo);
                        // The row stores the list's id value, while the cell shows the text;
                        // OrderSave sends the id as position_id.
                        element.SetData("position_id", Q("#position_list").GetValue().ToInteger());
                        element.SetAttr("changed", "1");
                    }
                }
            }
        }

        /// <summary>
        /// Runs after a production date is picked. For example, a date 10 days ago with 30 validity
        /// days gives an expiry 20 days ahead. With zero validity, the validity is instead derived
        /// from the expiry that is already set.
        /// </summary>
        [SelectChanged("[field='production_date']")]
        private void productDateChanged(Element e)
        {
            Element selectTr = e.SelectParent("tr", 0); 
            string productDate = selectTr.Q("[field=production_date]").StringValue;
            int validate = selectTr.Q("[field=validity_days]").IntegerValue;
            // Choosing the empty marker clears that cell's flag and stops, so expiry and validity
            // stay as they were.
            if ("0000-00-00" == productDate)
            {
                selectTr.Q("[field=production_date]").SetValue("0000-00-00", true).SetStyleAttr("background", "white").SetData("illegal_date", 0);
                return;
            }
            else if (DateTime.Compare(Convert.ToDateTime(productDate), DateTime.Now.Date) > 0)
            {
                selectTr.Q("[field=production_date]").SetStyleAttr("background", "yellow").SetData("illegal_date", 1);
            }
            else
            {
                selectTr.Q("[field=production_date]").SetStyleAttr("background", "white").SetData("illegal_date", 0);
            }

            if (validate != 0)
            {
                // The expiry is computed first because the stock-in check below compares it with
                // today plus the validity.
                string expireDate = caculateExpireDate(selectTr, productDate, validate);
                if (this.stockinDateCheck)
                {
                    string expDates = DateTime.Now.Date.AddDays(validate).ToString("yyyy-MM-dd");
                    if (expireDate != "0000-00-00" && DateTime.Compare(Convert.ToDateTime(expDates.ToString()), Convert.ToDateTime(expireDate)) < 0)
                    {                        
                        selectTr.Q("[field=expire_date]").SetStyleAttr("background", "yellow").SetData("illegal_stockin_date", 1) ;
                        selectTr.Q("[field=validity_days]").SetStyleAttr("background", "yellow").SetData("illegal_stockin_date", 1);
                    }
                    else
                    {
                        selectTr.Q("[field=expire_date]").SetStyleAttr("background", "white").SetData("illegal_stockin_date", 0) ;
                        selectTr.Q("[field=validity_days]").SetStyleAttr("background", "white").SetData("illegal_stockin_date", 0);
                    }
                }
                // An expiry before today is flagged. Otherwise the yellow is cleared only when the
                // stock-in flag is 0, so the stock-in warning set just above stays visible.
                if (DateTime.Compare(Convert.ToDateTime(expireDate), DateTime.Now.Date) < 0)
                {
                    selectTr.Q("[field=expire_date]").SetStyleAttr("background", "yellow").SetData("illegal_date", 1);
                }
                else if (selectTr.Q("[field=expire_date]").GetData("illegal_stockin_date", 0) == 0)
                {
                    selectTr.Q("[field=expire_date]").SetStyleAttr("background", "white").SetData("illegal_date", 0);
                }
                // The new expiry is written after the flags are set.
                selectTr.Q("[field=expire_date]").SetValue(expireDate, true);                
            }
            else
            {
                // With no validity days and no expiry there is nothing to derive, so the row keeps
                // only its production-date flag.
                string expireDate = selectTr.Q("[field=expire_date]").GetValue().ToString();
                if (expireDate.Equals("0000-00-00"))
                {
                    return;
                }
                caculateValidityDays(selectTr, productDate, expireDate);
            }
        }

        /// <summary>
        /// Runs when the validity cell is edited. It recomputes expiry as production date plus
        /// validity and then repeats the same flag checks as productDateChanged.
        /// </summary>
        [EditValueChanged("[field='validity_days']")]
        private void validityDaysChanged(Element e)
        {
            Element selectTr =e.SelectParent("tr", 0);
            string productDate = selectTr.Q("[field=production_date]").StringValue;
            // A validity cell the view has marked invalid is ignored, so no date is computed from
            // a bad number.
            if (selectTr.Q("td[field='validity_days'][invalid]") != null)
            {
                return;
            }
            int validate = selectTr.Q("[field=validity_days]").IntegerValue;
            if(validate == 0)
            {
                // The flag is cleared on the edited element itself, not on its row.
                e.SetData("validate_flag", 0);
            }
            // Without a production date no expiry can be derived, so the existing expiry is kept.
            if ("0000-00-00" == productDate)
            {
                return;
            }
            string expireDate = caculateExpireDate(selectTr, productDate, validate);
            if (this.stockinDateCheck)
            {
                string expDate = DateTime.Now.Date.AddDays(validate).ToString("yyyy-MM-dd");
                if (expireDate != "0000-00-00" && DateTime.Compare(Convert.ToDateTime(expDate.ToString()), Convert.ToDateTime(expireDate)) < 0)
                {                    
                    selectTr.Q("[field=expire_date]").SetStyleAttr("background", "yellow").SetData("illegal_stockin_date", 1);
                    selectTr.Q("[field=validity_days]").SetStyleAttr("background", "yellow").SetData("illegal_stockin_date", 1);
                }
                else
                {
                    selectTr.Q("[field=expire_date]").SetStyleAttr("background", "white").SetData("illegal_stockin_date", 0);
                    selectTr.Q("[field=validity_days]").SetStyleAttr("background", "white").SetData("illegal_stockin_date", 0);
                }
            }
            if (DateTime.Compare(Convert.ToDateTime(expireDate), DateTime.Now.Date) < 0)
            {
                selectTr.Q("[field=expire_date]").SetStyleAttr("background", "yellow").SetData("illegal_date", 1);
            }
            else if (selectTr.Q("[field=expire_date]").GetData("illegal_stockin_date", 0) == 0)
            {
                selectTr.Q("[field=expire_date]").SetStyleAttr("background", "white").SetData("illegal_date", 0);
            }
            selectTr.Q("[field=expire_date]").SetValue(expireDate, true);
        }

        /// <summary>
        /// Runs after an expiry date is picked. For example, an expiry 20 days ahead with 30
        /// validity days gives a production date 10 days ago, which is not flagged. With zero
        /// validity, the validity is derived from the production date instead.
        /// </summary>
        [SelectChanged("[field='expire_date']")]
        private void expireDateChanged(Element e)
        {
            Element selectTr = e.SelectParent("tr", 0);
            int validate = selectTr.Q("[field=validity_days]").IntegerValue;
            string expireDate = selectTr.Q("[field=expire_date]").StringValue;
            // The stock-in check runs before the empty test; an empty expiry fails its condition,
            // so both cells are reset to white and their flags to 0.
            if (this.stockinDateCheck)
            {
                string expDate = DateTime.Now.Date.AddDays(validate).ToString("yyyy-MM-dd");
                if (expireDate != "0000-00-00" && DateTime.Compare(Convert.ToDateTime(expDate.ToString()), Convert.ToDateTime(expireDate)) < 0)
                {                    
                    selectTr.Q("[field=expire_date]").SetStyleAttr("background", "yellow").SetData("illegal_stockin_date", 1);
                    selectTr.Q("[field=validity_days]").SetStyleAttr("background", "yellow").SetData("illegal_stockin_date", 1);
                }
                else
                {
                    selectTr.Q("[field=expire_date]").SetStyleAttr("background", "white").SetData("illegal_stockin_date", 0);
                    selectTr.Q("[field=validity_days]").SetStyleAttr("background", "white").SetData("illegal_stockin_date", 0);
                }
            }
            // An empty expiry clears its own flag and returns before any production date or
            // validity is derived.
            if ("0000-00-00" == expireDate)
            {
                selectTr.Q("[field=expire_date]").SetValue("0000-00-00", true).SetStyleAttr("background", "white").SetData("illegal_date", 0);
                return;
            }
            else if (DateTime.Compare(Convert.ToDateTime(expireDate), DateTime.Now.Date) < 0)
            {
                selectTr.Q("[field=expire_date]").SetStyleAttr("background", "yellow").SetData("illegal_date", 1);
            }
            else if (selectTr.Q("[field=expire_date]").GetData("illegal_stockin_date", 0) == 0)
            {
                selectTr.Q("[field=expire_date]").SetStyleAttr("background", "white").SetData("illegal_date", 0);
            }
            if (validate != 0)
            {
                // A derived production date after today is flagged, as in OnLoadDate.
                string productDate = caculateProducDate(selectTr, expireDate, validate);
                if (DateTime.Compare(Convert.ToDateTime(productDate), DateTime.Now.Date) > 0)
                {
                    selectTr.Q("[field=production_date]").SetStyleAttr("background", "yellow").SetData("illegal_date", 1);
                }
                else
                {
                    selectTr.Q("[field=production_date]").SetStyleAttr("background", "white").SetData("illegal_date", 0);
                }
                selectTr.Q("[field=production_date]").SetValue(productDate, true);
            }
            else
            {
                // With no validity and no production date there is nothing to derive.
                string productDate = selectTr.Q("[field = production_date]").GetValue().ToString();
                if (productDate.Equals("0000-00-00"))
                {
                    return;
                }
                caculateValidityDays(selectTr, productDate, expireDate);
            }
        }


        /// <summary>
        /// Sets validity to the whole days from production to expiry; for example, 10 days ago to
        /// 20 days ahead gives 30. An empty date or a negative span writes 0 and skips the stock-in
        /// check.
        /// </summary>
        private void caculateValidityDays(Element selectTr, string productDate, string expireDate)
        {
           
            if (productDate.Equals("0000-00-00") || expireDate.Equals("0000-00-00"))
            {
                selectTr.Q("[field=validity_days]").SetValue(0, true);
                return;
            }
            DateTime dateStart = Convert.ToDateTime(productDate);
            DateTime dateEnd = Convert.ToDateTime(expireDate);
            TimeSpan ts = dateEnd.Subtract(dateStart);
            int days = ts.Days;
            if (days < 0)
            {
                selectTr.Q("[field=validity_days]").SetValue(0, true);
                return;
            }
            selectTr.Q("[field=validity_days]").SetValue(days, true);
            // Here the limit is today plus the span, and the expiry is production date plus that
            // span. So the row is flagged exactly when the production date is after today.
            if (this.stockinDateCheck)
            {
                string expDate = DateTime.Now.Date.AddDays(days).ToString("yyyy-MM-dd");
                if (expireDate.ToString() != "0000-00-00" && DateTime.Compare(Convert.ToDateTime(expDate.ToString()), Convert.ToDateTime(expireDate.ToString())) < 0)
                {                    
                    selectTr.Q("[field=expire_date]").SetStyleAttr("background", "yellow").SetData("illegal_stockin_date", 1);
                    selectTr.Q("[field=validity_days]").SetStyleAttr("background", "yellow").SetData("illegal_stockin_date", 1);
                }
                else
                {
                    selectTr.Q("[field=expire_date]").SetStyleAttr("background", "white").SetData("illegal_stockin_date", 0);
                    selectTr.Q("[field=validity_days]").SetStyleAttr("background", "white").SetData("illegal_stockin_date", 0);
                }
            }
        }

        /// <summary>
        /// Returns production date plus the given days as yyyy-MM-dd, or the empty marker when no
        /// production date is set.
        /// </summary>
        private string caculateExpireDate(Element selectTr,string productDate, int validate)
        {
            if (string.Equals(productDate, "0000-00-00"))
            {
                return "0000-00-00";
            }
            // Fallback that is returned when AddDays throws because the result would leave the
            // DateTime range.
            string expDate = "0001-01-01";
            DateTime dateStart = Convert.ToDateTime(productDate);
            try
            {
                expDate = dateStart.AddDays(validate).ToString("yyyy-MM-dd");
            }
            catch { }
            return expDate;
        }

        /// <summary>
        /// Mirror of caculateExpireDate, subtracting the days from the expiry date.
        /// </summary>
        private string caculateProducDate(Element selectTr, string expireDate, int validate)
        {
            if (string.Equals(expireDate, "0000-00-00"))
            {
                return "0000-00-00";
            }
            // Fallback that is returned when subtracting the days leaves the DateTime range.
            string proDate = "9999-12-31";
            DateTime dateStart = Convert.ToDateTime(expireDate);
            try
            {
                proDate = dateStart.AddDays(-validate).ToString("yyyy-MM-dd");
            }
            catch { }

            return proDate;
        }

        /// <summary>
        /// Same as positionChanged, but for rows whose data-defect is 1, using the defect position
        /// list.
        /// </summary>
        [SelectChanged("#defect_position_list")]
        private void defectPositionChanged(Element e)
        {
            defectPositionNo = Q("#defect_position_list").Children[0].StringValue;
            if (!string.IsNullOrEmpty(defectPositionNo))
            {
                List<Element> elements = FindAll(string.Format("#goods_list>tr[data-defect={0}]", 1));
                if (elements.Count > 0)
                {
                    foreach (Element element in elements)
                    {
                        element.Q("[field='position_no']").SetValue(defectPositionNo);
                        element.SetData("position_id", Q("#defect_position_list").GetValue().ToInteger());
                        element.SetAttr("changed", "1");
                    }
                }
            }
        }

        /// <summary>
        /// Opens the batch dialog for the row that holds the button. The dialog fills "batch_no" in
        /// the same args dictionary, which is read back only when the dialog returns 1.
        /// </summary>
        [Click("#btn_sel_batch")]
        private void batchchange(Element e)
        {
            Element element = e.SelectParent("tr", 0);
            // A click outside a table row does nothing.
            if (element == null)
            {
                return;
            }
            var args = new Dictionary<string, object>
            {
                {"ownerId",ownerId },
                {"show_all", 1},
            };
            if (this.DoModal<BatchSelectWindow, Dictionary<string, object>>(null, args) == 1)
            {
                element.Q("[field=batch_no]").SetValue(args["batch_no"]);
                element.SetAttr("changed", "1");
            }
        }

        /// <summary>
        /// Copies the defect checkbox into the row's data-defect, so the selectors in
        /// positionChanged, defectPositionChanged and OnClickAddSpec see the new kind. It then
        /// gives the row the position text and id of that kind.
        /// </summary>
        [ButtonStateChanged("[field='defect']")]
        private void isDefectChanged(Element element)
        {
            Element e = element.SelectParent("tr",0);
            int isDefect = e.Q("[field='defect']").IntegerValue;
            e.SetData("defect", isDefect);
            if (isDefect ==0)
            {
                e.Field("position_no").SetValue(positionNo);
                e.SetData("position_id", Q("#position_list").GetValue().ToInteger());
            }
            else
            {
                e.Field("position_no").SetValue(defectPositionNo);
                e.SetData("position_id", Q("#defect_position_list").GetValue().ToInteger());
            }
        }

        [Click("#btn_add_spec")]
        private void OnClickAddSpecGood()
        {
            OnClickAddSpec(0);
        }

        /// <summary>
        /// Adds the specs chosen in GoodsSpecSelectWindow as rows of the given defect kind; the add
        /// button passes 0. The dialog returns parallel lists "specids" and "nums", and the same
        /// index is used in both.
        /// </summary>
        private void OnClickAddSpec(int defect)
        {
            var args = new Dictionary<string, object>();
            args["owner_id"] = ownerId;
            args["warehouse_id"] = warehouseId;
            if (this.DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, args) != 1)
            {
                return;
            }
            var specIds = (List<object>)args["specids"];
            var nums = (List<object>)args["nums"];
            Element lastElement = null;
            Element target = Q("#goods_list");
            Element template = Q("#goods_list_temp > tr");
            // This first pass rejects the whole selection if any spec is SN-enabled, before any
            // row is added.
            for (int i = 0; i < specIds.Count; i++)
            {
                int specId = specIds[i].ToInteger();
                Row rowSn = DB.Row("get_spec_sn_enable", specId);
                if (rowSn["is_sn_enable"].ToInteger() == 1)
                {
                    Alert("禁止添加SN货品", false, "仓储管理系统");
                    return;
                }
            }
            for (int i = 0; i < specIds.Count; i++)
            {
                int specId = specIds[i].ToInteger();
                // An existing row is reused only when its spec, defect kind and a position_id of 0
                // all match; a row that already has a position gets a new row beside it.
                Element ele = Q(string.Format("#goods_list > tr[data-spec_id={0}][data-defect={1}][data-position_id=0]", specId, defect));
                if (ele == null)
                {
                    Row row = DB.Row("goods_spec_stockin_select",
                            new Dictionary<string, object>
                            {
                                {"spec_id", specId},
                                {"defect", defect},
                                {"position_id", 0},
                                {"expire_date", string.Empty},
                                {"production_date", string.Empty},
                                {"batch_no", string.Empty},
                                {"warehouse_id", warehouseId},
                                {"position_no", string.Empty},
                            });
                    // A missing spec stops the loop with an alert, but rows added earlier in the
                    // loop stay in the table.
                    if (row == null)
                    {
                        Alert("货品在该仓库不存在",false,"仓储管理系统");
                        return;
                    }
                    Element newTr = template.Clone();
                    // rec_id 0 marks the row as unsaved, and "changed" makes OrderSave send it.
                    newTr.AppendTo(target)
                        .Bind(row, string.Empty, "goods_spec_stockin_select")
                        .SetAttr("rec_id", 0)
                        .SetAttr("changed", "1")
                        .Field("num").SetValue(row["is_sn_enable"].ToInteger() == 1 ? 0:nums[i]);
                    // The row takes the position of its defect kind from the shared fields and
                    // lists.
                    if (row["defect"].ToInteger() == 0)
                    {
                        newTr.Field("position_no").SetValue(positionNo);
                        newTr.SetData("position_id", Q("#position_list").GetValue().ToInteger());
                    }
                    else
                    {
                        newTr.Field("position_no").SetValue(defectPositionNo);
                        newTr.SetData("position_id", Q("#defect_position_list").GetValue().ToInteger());  
                    }
                    // validate_flag records whether the spec has its own default validity days.
                    int validity_days = row["validity_days"].ToInteger();
                    if (validity_days != 0)
                    {
                        newTr.SetData("validate_flag", 1);
                        newTr.Field("validity_days").SetValue(validity_days.ToString());
                    }
                    else
                    {
                        newTr.SetData("validate_flag", 0);
                        newTr.Field("validity_days").SetValue(validity_days.ToString());
                    }
                    lastElement = newTr;
                }
                else
                {
                    // Re-adding a spec restores a deleted row. It adds the new quantity to the
                    // row's quantity, formatted to 4 decimals; for example, 2 plus 3 gives 5.
                    // SN-enabled rows keep their quantity.
                    ele.RemoveAttr("deleted");
                    decimal num = ele.Field("num").DecimalValue;
                    if (ele.GetData("is_sn_enable", 0) == 1)
                    {
                        ele.Field("num").SetValue(num);
                    }else
                        ele.Field("num").SetValue(CommonUtil.ExtensionMethods.ToString(num + nums[i].ToDecimal(), 4, false));

                    ele.SetAttr("changed", 1);
                    lastElement = ele;
                }
            }
            // The last added or updated row becomes the only selected row and is scrolled into
            // view.
            if (lastElement != null)
            {
                target.Xcall("unselect_all");
                lastElement.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
            }
            // Recolors every row so new rows get their date flags.
            OnLoadDate();
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            SaveOrder(false, true);
        }

        [Click("#btn_check")]
        private void OnClickCheck()
        {
            SaveOrder(true, true);
        }

        /// <summary>
        /// Validates every live row, then either alerts, asks for confirmation, or saves. isCheck
        /// also requires nonzero quantities and is passed to the update procedure as the approve
        /// flag. isEndDialog closes the window after a successful save.
        /// </summary>
        private void SaveOrder(bool isCheck, bool isEndDialog = false)
        {
            Element elements = Q("#goods_list");
            int count = 0;
            bool illegalFlag = false;
            bool illegalDateFlag = false;
            var ownerInfo = DB.Row("sys_goods_owner_get", ownerId);
            // The owner's validity management setting makes an expiry date required.
            bool isValidityManage = ownerInfo["is_validity_manange"].ToBool();
            // The batch setting is read per warehouse and owner and defaults to false.
            bool isBatchManage = DB.Cfg.Get("stockin_order_batch", warehouseId, ownerId, false);
            try
            {
                // An exception thrown inside the delegate ends the walk at the first failing row,
                // and its message is shown as one alert.
                elements.ForEach(delegate(Element element)
                {
                    if (element.Q("td[field='num'][invalid]") != null)
                    {
                        throw new Exception("入库数量不是有效数字");
                    }
                    // This looks up the position cell on the current row.
                    if (string.Empty.Equals(element.Q("td[field='position_no']").GetValue().ToString()))
                    {
                        // A row without a position text stops saving, whether it is saved or
                        // checked.
                        throw new Exception("入库货位不能为空");
                    }
                    if (isCheck)
                    {
                        // A zero quantity is rejected only when checking; a plain save allows it.
                        if (element.Q("td[field='num']").GetValue().ToDecimal().Equals(0))
                        {
                            throw new Exception("入库数量不能为0");
                        }
                    }
                    // Rows with uncheck_expire_date set are exempt from the required expiry.
                    if (isValidityManage && element.Field("expire_date").StringValue.Equals("0000-00-00")&& element.GetData("uncheck_expire_date",0) == 0)
                    {
                        throw new Exception("货主开启了有效期管理，货品" + element.Field("spec_no").StringValue + "必须输入有效期");
                    }
                    // Rows with is_use_batch set are exempt from the required batch.
                    if (isBatchManage && string.IsNullOrEmpty(element.Field("batch_no").StringValue) && element.GetData("is_use_batch",0) == 0)
                    {
                        throw new Exception("开启了批次管理，货品" + element.Field("spec_no").StringValue + "必须输入批次");
                    }
                    // Out-of-range production or expiry dates only lead to a confirmation later;
                    // they do not block saving.
                    if ( element.Q("[field=production_date]").GetData("illegal_date", 0) == 1 || element.Q("[field=expire_date]").GetData("illegal_date", 0) == 1)
                    {
                        illegalFlag = true;
                    }
                    // Both the validity and expiry cells must carry the stock-in flag for this to
                    // count.
                    if (element.Q("[field=validity_days]").GetData("illegal_stockin_date",0) == 1 && element.Q("[field=expire_date]").GetData("illegal_stockin_date",0) == 1)
                    {
                        illegalDateFlag = true;
                    }
                    ++count;
                }, "tr:not([deleted]):not(.header)");
            }
            catch (Exception e)
            {
                Alert(e.Message, false, "仓储管理系统");
                return;
            }
            // The order of the checks matters. No rows means nothing is saved. A stock-in date
            // error blocks saving when the setting is on. A plain date warning can still be
            // accepted by the user.
            if (count == 0)
            {
                Alert("请选择单品",false,"仓储管理系统");
            }
            else if (stockinDateCheck && illegalDateFlag)
            {
                Alert("黄色背景保质期和有效期不合法，货品有效期不允许大于入库日期加保质期天数", false, "仓储管理系统");
            }
            else if (illegalFlag && !Confirm("黄色背景的生产日期/有效期不合法，确定继续使用？", "仓储管理系统"))
            {
                return;
            }
            else if (OrderSave(isCheck))
            {
                Alert((isCheck ? "审核" : "保存") + "成功", false, "仓储管理系统");
                // The window closes with result 1 only when it was opened with arguments.
                if (base.args != null && isEndDialog)
                {
                    EndDialog(CommonUtil.ExtensionMethods.ToInteger(1));
                }
                
            }
            else
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Alert(errorMessage, false, "仓储管理系统");
                }
            }
        }

        /// <summary>
        /// Sends the detail changes, then updates the order with the header fields. It returns
        /// false and leaves a message when the procedure's code is nonzero or a database error
        /// occurs.
        /// </summary>
        private bool OrderSave(bool isCheck)
        {
            Element baseInfo = Q("#stockin_pre_order_info");
            // Header inputs marked not_update or not_insert are left out of the update parameters.
            var extraCond = Window.ToQueryParam(baseInfo.Inputs("[field]:not([not_update]):not([not_insert])"));

            Element goodElements = Q("#goods_list");
            List<object> detailParams = new List<object>();
            // Each deleted row is sent as its rec id, an empty parameter set and a trailing 1.
            goodElements.ForEach(delegate(Element element)
            {
                var row = new Dictionary<string, object>();
                detailParams.Add(new object[] { 
                    element.RecId(),
                    Window.ToQueryParam(row),
                    1
                });
            }, "tr[deleted]");
            // Each changed live row is sent with its inputs, spec id and stored position id, and a
            // trailing 0. Rows that were not changed are not sent.
            goodElements.ForEach(delegate(Element element)
            {
                var row = element.Inputs("[field]:not([not_used])");
                row["spec_id"] = element.AttrInt("data-spec_id");
                row["position_id"] = element.GetData("position_id", 0);
                detailParams.Add(new object[] { 
                    element.RecId(),
                    Window.ToQueryParam(row),
                    0
                });
            }, "tr[changed]:not([deleted]):not(.header)");
            try
            {
                // The detail list goes to sys_import_tmp as JSON before the order update is called
                // with the same order id.
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
                Row rowd = DB.Row("stockin_pre_order_update", preId, extraCond, isCheck);
                if (rowd["code"].ToInteger() != 0)
                {
                    errorMessage = "修改预入库单失败:" + rowd["message"];
                    return false;
                }
            }
            catch (DbException e)
            {
                // A database error is shown by ShowException, with the FK_stockin_pre_detail_spec
                // constraint mapped to the duplicate-goods message.
                ShowException(e, new Dictionary<string, string>{
                        {"FK_stockin_pre_detail_spec","预入库单存在重复的货品信息！"}
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// Double-clicking a row deletes all checked rows after a confirmation. This is not
        /// possible for an order opened with arguments whose status is 30 or more.
        /// </summary>
        [DblClickTR("#goods_list > tr")]
        private void OnDbClickTr()
        {
            Dictionary<string, object> arg = base.args;
            if (arg != null && orderStatus.ToInteger() >= 30)
            {
                return;
            }
            Element elements = Q("#goods_list");
            if (elements.Q("tr:checked") == null)
            {
                Alert("请选择单品", false, "仓储管理系统");
                return;
            }
            if (!Confirm("确定要删除所选单品吗?", "仓储管理系统"))
            {
                return;
            }
            elements.ForEach(delegate(Element element)
            {
                // An SN-enabled row alerts and returns from the delegate, which skips only that
                // row; the other checked rows are still handled.
                if (element.GetData("is_sn_enable", 0).ToInteger() == 1)
                {
                    Alert("禁止删除SN货品", false, "仓储管理系统");
                    return;
                }
                // Saved rows are kept but marked deleted, unchecked and set to a quantity of 0, so
                // OrderSave sends their deletion. Unsaved rows are tagged bDeleted and removed
                // outright below.
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty)
                        .SetState(0, ElementState.STATE_CHECKED)
                        .Field("num").SetValue(0);
                }
                else
                {
                    element.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");
            S("#goods_list tr[bDeleted]").Destroy();
        }
    }
}
