/*
 * Builds a stock relocation order from the rows passed in as args. The list is written through
 * sys_import_tmp, and the grid is then bound from stock_zone_query_new_query. Each row holds a
 * source position, batch, movable stock and a move quantity kept both as units and as boxes
 * through unit_ratio. A row turns red when its quantity exceeds the room at the target position or
 * the movable stock. The last edited field is remembered so Apply All can copy its value to every
 * row. Save repeats the checks, imports the details through sys_import_tmp and then calls
 * stock_zone_query_new_order.
 */
using System;
using System.Windows.Forms;
using RaldeRix.Model;
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "stock/stock_zone/stock_zone_query_new_order.html", Title = "货区库存管理-新建移位单", Style = (Style.WS_THICKFRAME | Style.WS_SYSMENU), Width = 1500, Height = 768)]
    class StockZoneQueryNewOrderWindow : BaseWindow<List<object>>
    {
        /// <summary>
        /// UID of the last row field that lost focus, which OnClickApplyAll looks up. It stays 0
        /// until some field has lost focus.
        /// </summary>
        uint lastChangeUid;
        protected override void OnLoad()
        {
            // The import runs first, so the list is in place before the bind that follows; the
            // bind itself is given no parameters.
            DB.Exec("sys_import_tmp", JSON.Stringify(args));
            Q("#goods_list").DbBind("stock_zone_query_new_query");
            Element tr = Q("#goods_list >tr:not(.header)");
            // Owner and warehouse in the header are copied from the data row Q returns. With no
            // rows they keep their defaults.
            if (tr != null)
            {
                Q("#owner_id").SetValue(tr.GetData("owner_id", 0), true);
                Q("#warehouse_id").SetValue(tr.GetData("warehouse_id", 0), true);
            }
        }
        [Click("#btn_sel_pos")]
        private void OnClickPositionSelect(Element e)
        {
            // The button sits inside a grid row; a click with no enclosing row is ignored.
            Element tr = e.SelectParent("tr", 0);
            if (tr == null)
            {
                return;
            }
            Dictionary<string, object> modalParams = new Dictionary<string, object>();
            modalParams["owner_id"] = tr.GetData("owner_id", 0);
            modalParams["warehouse_id"] = tr.GetData("warehouse_id", 0);
            modalParams["spec_id"] = tr.GetData("spec_id", 0);
            modalParams["defect"] = tr.GetData("defect", 0);
            modalParams["mode"] = 3;
            string batch_no = tr.Field("batch_id").GetText();
            // Batch and expiry filters are sent only when the row has them. An empty batch text,
            // or the zero date text, means the filter is not sent.
            if (!string.IsNullOrEmpty(batch_no))
            {
                modalParams["batch_no"] = batch_no;
            }
            string expire_date = tr.Field("expire_date").StringValue;
            if (expire_date != "0000-00-00 00:00:00")
            {
                modalParams["expire_date"] = expire_date;
            }
            // When the dialog returns 1, position, batch, expiry and stock figures are read back
            // from this same modalParams dictionary.
            if (this.DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, modalParams) != 1)
            {
                return;
            }
            tr.SetData("from_position",modalParams["position_id"]);
            tr.Field("from_position_no").SetValue(modalParams["position_no"],true);
            tr.Field("batch_id").SetValue(modalParams["batch_id"],true);
            tr.Field("expire_date").SetValue(modalParams["expire_date"],true);
            // Movable stock is stock_num minus reserve_num. For example, 10 in stock with 3
            // reserved shows 7.
            tr.Field("stock_num").SetValue((modalParams["stock_num"].ToDecimal(0) - modalParams["reserve_num"].ToDecimal(0)).ToString(4, false), true);
        }
        [Click("#btn_use_box")]
        private void onClickUseBox()
        { 
            // Fills each data row with the largest whole number of boxes that fits both the
            // movable stock and the room left at the target position.
            ForEach(element=>
                {
                    decimal ratio = element.GetData("unit_ratio","0").ToDecimal();
                    // Rows without a box ratio are left unchanged.
                    if (ratio == 0)
                    {
                        return;
                    }
                    decimal max_stock = element.Field("max_stock").DecimalValue;
                    decimal from_stock = element.Field("from_stock_num").DecimalValue;
                    decimal from_pre_num = element.Field("from_pre_num").DecimalValue;
                    decimal stockNum = element.Field("stock_num").DecimalValue;
                    // A max_stock of 0 or less means there is no cap. With a cap, a row is skipped
                    // when its room (max_stock minus from_stock_num minus from_pre_num) is used
                    // up.
                    if (max_stock > 0 && max_stock - from_stock - from_pre_num <= 0)
                    {
                        return;
                    }
                    // Example: max 100, from stock 60 and pre 10 leave room 30. With 50 movable,
                    // validNum is 30; at ratio 10 that gives 3 boxes and num 30.
                    decimal validNum = (max_stock > 0 && max_stock - from_stock - from_pre_num <= stockNum) ? (max_stock - from_stock - from_pre_num) : stockNum;
                    int validBox = (validNum / ratio).ToInteger();
                    element.Field("box_num").SetValue(validBox.ToString(),true);
                    element.Field("num").SetValue((((decimal)validBox)*ratio).ToString(),true);
                },"#goods_list>tr:not(.header)");
        }
        [LostFocus("#goods_list > tr [field]")]
        private void OnLostFocus(Element el)
        {
            // Only focus loss inside grid rows is recorded, so Apply All acts on a grid field.
            this.lastChangeUid = el.UID;
        }
        [EditValueChanged("[field=num]")]
        private void OnNumChange(Element e)
        {
            Element el = e.SelectParent("tr",0);
            // An invalid cell resets both num and box_num to 0, unless its text already reads 0.
            if (el.Q("td[field='num'][invalid]") != null && (!el.Field("num").StringValue.Equals("0")))
            {
                el.Field("num").SetValue(0, true);
                el.Field("box_num").SetValue(0, true);
                Alert("数量不合法，请重新输入！");
                return;
            }
            CheckStockAvalable(el);
            // The box count is num divided by unit_ratio; for example, 30 units at ratio 12 gives
            // 2.5. A zero ratio leaves box_num as it is.
            decimal ratio = el.GetData("unit_ratio", String.Empty).ToDecimal();
            if (ratio != 0)
            {
                el.Field("box_num").SetValue((el.Field("num").GetValue().ToDecimal() / ratio).ToString(4, false), true);
            }
        }
        [EditValueChanged("[field=box_num]")]
        private void OnBoxNumChange(Element e)
        {
            Element el = e.SelectParent("tr",0);
            if (el.Q("td[field='box_num'][invalid]") != null && (!el.Field("box_num").StringValue.Equals("0")))
            {
                el.Field("num").SetValue(0, true);
                el.Field("box_num").SetValue(0, true);
                Alert("箱数不合法，请重新输入！");
                return;
            }
            decimal ratio = el.GetData("unit_ratio", String.Empty).ToDecimal();
            if (el.GetData("unit_ratio", String.Empty).ToDecimal() == 0)
            {
                return;
            }
            // num becomes the box count times the ratio, and the row colour is then re-checked
            // against the new quantity.
            el.Field("num").SetValue((el.Field("box_num").GetValue().ToDecimal() * ratio).ToString(4, false), true);
            CheckStockAvalable(el);
        }
        [Click("#btn_apply_all")]
        private void OnClickApplyAll()
        {
            // Looks up the field remembered by OnLostFocus; if no element is found, nothing
            // happens.
            Element el = Element.ElementByUID(Hwnd(true), this.lastChangeUid);
            if (el == null)
            {
                return;
            }
            // Only num and box_num are copied to all rows; any other remembered field does
            // nothing.
            switch (el.Attr("field"))
            {
                case "num":
                    decimal tmpNum = el.GetValue().ToDecimal();
                    // Every row gets the same num and has its colour re-checked. box_num is
                    // derived from that row's own ratio when the ratio is nonzero.
                    ForEach(element =>
                    {
                        element.Q("[field=num]").SetValue(tmpNum, true);
                        decimal ratio = element.GetData("unit_ratio","0").ToDecimal();
                        this.CheckStockAvalable(element);
                        if (element.GetData("unit_ratio", String.Empty).ToDecimal() == 0)
                        {
                            return;
                        }
                        element.Field("box_num").SetValue((tmpNum / ratio).ToString(4, false), true);
                    }, "#goods_list>tr:not(.header)");
                    break;
                case "box_num":
                    decimal tmpBoxNum = el.GetValue().ToDecimal();
                    // Every row gets the same box count, and num becomes that count times the
                    // row's ratio. Rows with a zero ratio keep their num.
                    ForEach(element =>
                    {
                        element.Q("[field=box_num]").SetValue(tmpBoxNum, true);
                        decimal ratio = element.GetData("unit_ratio","0").ToDecimal();
                        if (element.GetData("unit_ratio", String.Empty).ToDecimal() == 0)
                        {
                            return;
                        }
                        element.Field("num").SetValue((tmpBoxNum * ratio).ToString(4, false), true);
                    }, "#goods_list>tr:not(.header)");
                    break;
            }
        }
        /// <summary>
        /// Colours a row red when num exceeds the room at the target position (only when max_stock
        /// is above 0) or exceeds the movable stock_num, and white otherwise. For example, room 30
        /// with num 35 is red, while num 20 with stock 25 is white.
        /// </summary>
        private void CheckStockAvalable(Element tr)
        {
            if (tr == null)
            {
                return;
            }
            decimal num = tr.Field("num").GetValue().ToDecimal(0);
            decimal max_stock = tr.Field("max_stock").DecimalValue;
            decimal from_stock = tr.Field("from_stock_num").DecimalValue;
            decimal from_pre_num = tr.Field("from_pre_num").DecimalValue;
            decimal stockNum = tr.Field("stock_num").DecimalValue;
            if ((max_stock > 0 && num > max_stock - from_stock - from_pre_num) || num > stockNum)
            {
                tr.SetStyleAttr("background", "red", true);
            }
            else
            {
                tr.SetStyleAttr("background", "white", true);
            }
        }
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // A failed Validate stops the save before anything is sent.
            if( !Validate())
            {
                return;
            }
            string errorMessage = string.Empty;
            List<object> detailParams = new List<object>();
            // A return inside the lambda skips only the current row. Scanning continues, so a
            // later row's error message replaces an earlier one.
            Q("#goods_list").ForEach(element =>
            {
                decimal num = element.Field("num").GetValue().ToDecimal(0);
                // Rows without a positive quantity are left out of the order.
                if (num <= 0)
                {
                    return;
                }
                int from_position = element.GetData("from_position", 0);
                if (from_position == 0)
                {
                    errorMessage = "请选择移出货位";
                    return;
                }
                decimal max_stock = element.Field("max_stock").DecimalValue;
                decimal from_stock = element.Field("from_stock_num").DecimalValue;
                decimal from_pre_num = element.Field("from_pre_num").DecimalValue;
                decimal stockNum = element.Field("stock_num").DecimalValue;
                // These are the same limits as CheckStockAvalable, but here they block the save
                // instead of colouring the row.
                if (max_stock > 0 && num > max_stock - from_stock - from_pre_num)
                {
                    errorMessage = "移位量不能多于移入货位的最大库存-货位库存-预入量";
                    return;
                }
                if (num > stockNum)
                {
                    errorMessage = "移位量不能多于可移库存";
                    return;
                }
                Dictionary<string, object> detailValues = element.Inputs("[field]:not([not_update]):not([not_insert])");
                detailValues["warehouse_id"] = element.GetData("warehouse_id", 0);
                detailValues["owner_id"] = element.GetData("owner_id", 0);
                detailValues["to_position"] = element.GetData("to_position", 0);
                detailValues["from_position"] = from_position;
                detailValues["defect"] = element.GetData("defect",0);
                // Each detail holds spec_id, the row fields plus ids as a query string, and 0.
                detailParams.Add(new object[]{  
                    element.GetData("spec_id",0), 
                    Window.ToQueryParam(detailValues),
                    0});
            }, "tr:not(.header)");
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Alert(errorMessage);
                return;
            }
            if (detailParams.Count == 0)
            {
                Alert("没有要移位的货品");
                return;
            }
            Row row = null;
            // Details are imported before the order call, which itself receives only the header
            // fields from #adjust_info.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            string orderParams = Window.ToQueryParam(Q("#adjust_info").Inputs("[field]:not([not_update]):not([not_insert])"));
            row = DB.Row("stock_zone_query_new_order", orderParams);
            // A nonzero code shows the returned message and keeps the dialog open. A null row
            // takes the success branch.
            if (row != null && row["code"].ToInteger() != 0)
            {
                Alert(row["message"].ToString());
            }
            else
            {
                Alert("新建成功");
                this.EndDialog(1);
            }
        }
    }
}
