/*
 * Lists the goods of the stockout whose id arrives as `args`, lets the user set how many tags to
 * print for each row, and prints them through a running BarTender instance reached by COM. Loading
 * fills the template dropdown from BarTender's formats before the goods rows are read, so if
 * BarTender cannot be reached, no goods are loaded. Editing, deleting and bulk-apply actions each
 * end by recomputing the total in `#total_num`. Printing sends each row's cell texts to the chosen
 * format's named substrings, using the header texts as names, then prints that row's count of
 * copies.
 */
using Htmlayout;
using CommonUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stock_sales_shop_tag_barcode_print.html", Title = "吊牌条码打印", Style = Style.WS_OVERLAPPEDWINDOW, Width = 700, Height = 500)]
    class ShopTagBarcodePrintWindow : BaseWindow<long>
    {
        protected override void OnLoad()
        {
            // Fills labels `goods_prop1`..`goods_prop6` and `goods_spec_prop1`..`goods_spec_prop6`
            // from configuration, falling back to the given default when a key is unset.
            for (var i = 1; i <= 6; i++)
            {
                Q("#goods_prop" + i).SetText(Cache.GetCfg("goods_prop" + i, string.Empty, false), true);
                Q("#goods_spec_prop" + i).SetText(Cache.GetCfg("goods_spec_prop" + i, string.Empty, false), true);
            }
            // Stops before loading goods when BarTender is unavailable, leaving the list empty.
            if (!OnLoadPrintTemplate())
            {
                return;
            }
            
            GetGoodsInfo(args);
        }
        private void GetGoodsInfo(long stockoutId)
        {
            // Each returned row becomes a clone of the template `tr`, and its `print_count` starts
            // at the row's `num`; for example, num 5 gives print_count 5.
            var rows = DB.Rows("stock_sales_hand_tag_print_get_goods", stockoutId);
            var goodsList = Q("#goods_list");
            var goodsListTemplate = Q("#goods_list_template > tr");
            foreach (var row in rows)
            {
                var tr = goodsListTemplate.Clone();
                goodsList.Append(tr, true);
                tr.Bind(row, "rec_id", "stock_sales_hand_tag_print_get_goods").Field("print_count").SetValue(row["num"].ToInteger(), true);
            }
            RefreshTotalPrintCount();
        }
        /// <summary>
        /// return true when success
        /// </summary>
        private bool OnLoadPrintTemplate()
        {
            // A null result means no BarTender application object could be obtained, so the popup
            // is left unchanged.
            dynamic btApp = CommonUtil.DynamicScriptObject.GetObject("BarTender.Application");
            if (btApp == null)
            {
                Alert("无法连接到BarTender!");
                return false;
            }

            var printTemplate = Q("#print_template");
            var popup = printTemplate.Q("popup");
            // Clearing first keeps a refresh from stacking duplicate options.
            popup.Clear(true);

            dynamic formats = btApp.Formats;
            var formatsCount = formats.Count;

            // Each option's value is its index `i`, which `OnClickPrint` passes back to
            // `GetFormat` to pick the same format.
            for (var i = 1; i <= formatsCount; i++)
            {
                var format = formats.GetFormat(i);
                var title = format.Title;
                Element option = new Element("option", title);
                option.SetAttr("value", i, true);
                popup.Append(option, true);
            }

            var count = popup.ChildrenCount;
            // Selects the first format only when BarTender reported at least one.
            if (count != 0)
            {
                printTemplate.SetValue(1, true);
            }

            return true;
        }
        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            // Child 0 of `#goods_list` is the header row, so only checked data rows match; null
            // means none are checked.
            var goods = Q("#goods_list > tr:not(.header):checked");
            if (goods == null)
            {
                Alert("请选择需要删除的货品！");
                return;
            }
            Q("#goods_list > tr:not(.header):checked").Destroy(true);
            RefreshTotalPrintCount();
        }
        private void RefreshTotalPrintCount()
        {
            int totalCount = 0;
            var goodsList = Q("#goods_list");
            // A count of 1 means only the header is present, so the total stays 0.
            if (goodsList.ChildrenCount > 1)
            {
                goodsList.ForEach((Element element) =>
                {
                    totalCount += element.Q("[field='print_count']").IntegerValue;
                }, " tr:not(.header)");
            }
            
            Q("#total_num").SetValue(totalCount, true);
        }
        [Click("#btn_apply_to_all")]
        private void OnClickApplyToAll()
        {
            var printNum = Q("#print_num").GetValue();
            // Rejects an empty or zero quantity before overwriting every row.
            if (printNum == null || printNum.ToInteger() == 0)
            {
                Alert("填写正确的打印数量");
                return;
            }
            S("#goods_list edit[field='print_count']").SetValue(printNum.ToDecimal());
            RefreshTotalPrintCount();
        }
        [Click("#btn_refresh")]
        private void OnClickRefresh()
        {
            OnLoadPrintTemplate();
        }

        [Click("#btn_apply_out_num_to_all")]
        private void OnClickApplyOutNumToAll()
        {
            var printNum = 0;
            // Copies each data row's `num` into its `print_count`; for example, a row with num 3
            // gets print_count 3.
            Q("#goods_list").ForEach((Element element) =>
            {
                printNum = element.Field("num").IntegerValue;
                element.Q("[field='print_count']").SetValue(printNum, true);
            }, " tr:not(.header)");
            RefreshTotalPrintCount();
            Alert("修改成功！");
        }
        [Click("#btn_print")]
        private void OnClickPrint()
        {
            var printer = Q("#printer_list").GetValue();
            if (printer == null)
            {
                Alert("请选择打印机！");
                return;
            }
            var templateFile = Q("#print_template").GetValue();
            if (templateFile == null)
            {
                Alert("请选择打印模板！");
                return;
            }
            var printList = Q("#goods_list");
            int count = printList.ChildrenCount;
            // Fewer than 2 children means only the header row remains.
            if (count < 2)
            {
                Alert("请添加一条需要打印的货品！");
                return;
            }

            dynamic btApp = CommonUtil.DynamicScriptObject.GetObject("BarTender.Application");
            if (btApp == null)
            {
                Alert("请打开BarTender条码打印软件！");
                return;
            }
            dynamic btFormat;
            try
            {
                dynamic formats = btApp.Formats;
                btFormat = formats.GetFormat(templateFile.ToInteger());
                dynamic printSetup = btFormat.PrintSetup;
                printSetup.Printer = printer.ToString();
                // Turns off the format's database source, so labels take the substring values set
                // per row below.
                btFormat.UseDatabase = 0;
            }
            catch (Exception)
            {
                Alert("BarTender调用失败！");
                return;
            }
            // Asked only after BarTender has accepted the printer and format.
            if (!Confirm("确认打印吊牌？"))
            {
                return;
            }
            var listHeader = printList.Child(0);

            var systemTagStr = new List<string>();
            // Starts at column 1, skipping the first cell; header cell `i` is stored at index `i -
            // 1`, so row cell `j` reads `systemTagStr[j - 1]`. For example, header cell 3 is at
            // index 2 and names the value of row cell 3.
            for (var i = 1; i < listHeader.ChildrenCount; ++i)
            {
                systemTagStr.Add(listHeader.Child(i).GetText());
            }

            for (var i = 1; i < count; ++i)
            {
                
                Element tr = printList.Child(i);
                var printCount = tr.Q("[field='print_count']").IntegerValue;
                // Rows whose count is 0 or negative print nothing.
                if (printCount < 1)
                {
                    continue;
                }
                for (var j = 1; j < tr.ChildrenCount; ++j)
                {
                    var text = tr.Child(j).GetText();
                    // A failed substring write, such as a column with no matching name in the
                    // format, is ignored so the rest of the label still prints.
                    try
                    {
                        btFormat.SetNamedSubStringValue(systemTagStr[j - 1], text);
                    }
                    catch (Exception)
                    {

                    }
                }
                try
                {
                    // A count of 4 prints four identical labels; a failure alerts but does not
                    // stop the loop from printing later rows.
                    btFormat.IdenticalCopiesOfLabel = printCount;
                    btFormat.PrintOut(0, 0);
                }
                catch(Exception)
                {
                    Alert("BarTender调用失败");
                }
            }
        }
    }
}
