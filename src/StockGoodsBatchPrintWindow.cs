/*
 * Shows the batch certificate images of one outbound order and prints them. A search fills the
 * order header and stockoutId. DisplayBatchPrintPic then queries the certificate rows and builds
 * one list item per row, with optional label spans. It also records the order ids and image URLs
 * in stockoutIds and imgUrlList. The download, single-image print and batch print handlers read
 * those two lists, so they reflect the last display. The zoom buttons persist a scale factor to
 * local configuration and redraw the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// Popup window bound to the batch-print HTML view; the handlers below are wired to its
    /// elements by selector through their Click attributes.
    /// </summary>
    [Window(View = "stock/stock_batch/stock_goods_batch_print.html",
       Title = "打印批次合格证", Style = Style.WS_POPUPWINDOW,
       Width = 1366, Height = 768)]
    class StockGoodsBatchPrintWindow : BaseWindow<long>
    {
        //出库单IDS
        private List<long> stockoutIds;
        //要打印的批次合格证url的list
        private List<string> imgUrlList; 
        /// <summary>
        /// Zoom factor kept as text and shared with the #pic_size field and the local config key;
        /// DisplayBatchPrintPic multiplies it into each item's size.
        /// </summary>
        private string picSize = "2.0";
        /// <summary>
        /// Decide which label spans are added under each image; they are assigned only in
        /// LoadLocalConfiguration, called from OnLoad.
        /// </summary>
        private bool OpenSpecNo;
        private bool OpenSpecName;
        private bool OpenGoodsName;
        /// <summary>
        /// Id of the order found by the last successful search; while it is zero or less,
        /// DisplayBatchPrintPic returns without drawing.
        /// </summary>
        private long stockoutId = 0;

		protected override void OnLoad()
        {
            // The lists start empty so the handlers can read them before any search.
            this.stockoutIds = new List<long>();
            this.imgUrlList = new List<string>();
            this.LoadLocalConfiguration();
        }

        //从本地获取配置
        private void LoadLocalConfiguration()
        {
            // The saved zoom falls back to 2.0 when none is stored, and it is written to the field
            // because the zoom handlers read their starting value from there.
            this.picSize = LDB.Cfg.Get("stock_goods_batch_pic_size", "2.0");
            Q("#pic_size").SetValue(this.picSize);
            this.OpenSpecNo = LDB.Cfg.Get("stock_goods_batch_open_spec_no", false);
            this.OpenSpecName = LDB.Cfg.Get("stock_goods_batch_open_spec_name", false);
            OpenGoodsName = LDB.Cfg.Get("stock_goods_batch_open_goods_name", false);
        }

        [Click("#btn_pic_plus")]
        private void OnPlusPicSize()
        {
            // Steps by 0.1 within 1 to 3. For example, 2.9 gives 3.0, which is saved and shown,
            // and the plus button is then disabled. A further click computes 3.1, exceeds 3, and
            // only disables the button again.
            decimal count = Q("#pic_size").DecimalValue;
            count = count + 0.1M;
            if(count > 3)
            {
                Q("#btn_pic_plus").SetState(ElementState.STATE_DISABLED);
                return;
            }
            // The decimal keeps one decimal place here, so 2.0 plus 0.1 is stored as "2.1".
            picSize = count.ToString();
            Q("#pic_size").SetValue(picSize);
            LDB.Cfg["stock_goods_batch_pic_size"] = picSize;
            // Growing the size always leaves room to shrink, so the disabled state of the minus
            // button is cleared.
            Q("#btn_pic_minus").SetState(0, ElementState.STATE_DISABLED); 
            if (count >= 3)
            {
                Q("#btn_pic_plus").SetState(ElementState.STATE_DISABLED);
            }
            // Redraw so the new size is applied to every item.
            this.DisplayBatchPrintPic();
        }

        [Click("#btn_pic_minus")]
        private void OnMinusPicSize()
        {
            // Mirrors the plus handler: 1.1 gives 1.0, which is kept and disables minus, while a
            // result below 1 only disables the button.
            decimal count = Q("#pic_size").DecimalValue;
            count = count - 0.1M;
            if(count < 1)
            {
                Q("#btn_pic_minus").SetState(ElementState.STATE_DISABLED);
                return;
            }
            picSize = count.ToString();
            Q("#pic_size").SetValue(picSize.ToString());
            LDB.Cfg["stock_goods_batch_pic_size"] = picSize;
            Q("#btn_pic_plus").SetState(0, ElementState.STATE_DISABLED);
            if (count <= 1)
            {
                Q("#btn_pic_minus").SetState(ElementState.STATE_DISABLED);
            }
            this.DisplayBatchPrintPic();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The page is cleared before validation, so a search with neither number leaves an
            // empty panel.
            this.ResetPageInfo();
            //出库单号，物流编号至少要有一个有效
            bool valid = !String.IsNullOrEmpty(Q("[qp='stockout_no']").StringValue) || 
                !String.IsNullOrEmpty(Q("[qp='logistics_no']").StringValue);
            if (! valid)
                return ;
            // The query is built from every element with a qp attribute inside the .flat_bar
            // toolbar.
            string condition = this.ToQueryParam(".flat_bar", "[qp]");
            Row stockoutInfo = DB.Row("stockout_order_get2", condition);
            // When no order matches, the page stays in its reset state.
            if(null == stockoutInfo)
                return ;
            this.DisplayAndSaveStockoutInfo(stockoutInfo);
            // Must follow the call above, which sets the stockoutId this method needs.
            DisplayBatchPrintPic();
        }

        //重置页面顶部显示的出库单信息
        private void ResetPageInfo()
        {
            Q("#panel").Clear();
            // Fresh lists replace the old ones so later prints and downloads do not pick up images
            // from a previous order.
            this.stockoutIds = new List<long>();
            this.imgUrlList = new List<string>();
            Q("[field='owner_id']").SetValue(0);
            Q("[field='warehouse_id']").SetValue(0);
            Q("[field='src_order_no']").SetValue(string.Empty);
            Q("[field='goods_count']").SetValue(string.Empty);
        }

        //展示出库单详细信息
        private void DisplayAndSaveStockoutInfo(Row stockoutInfo)
        {
            // Saving the id is what lets DisplayBatchPrintPic draw; the other fields only fill the
            // header.
            this.stockoutId = stockoutInfo["stockout_id"].ToLong();
            Q("[field='owner_id']").SetValue(stockoutInfo["owner_id"].ToInteger());
            Q("[field='warehouse_id']").SetValue(stockoutInfo["warehouse_id"].ToInteger());
            Q("[field='src_order_no']").SetValue(stockoutInfo["src_order_no"].ToString());
            Q("[field='goods_count']").SetValue(stockoutInfo["goods_count"].ToString());
        }

        private void DisplayBatchPrintPic()
        {
            if (this.stockoutId <= 0)
                return ;
            // Rebuilds from scratch. imgUrlList is emptied here, but stockoutIds is not, so ids
            // recorded earlier stay until ResetPageInfo replaces the list.
            Q("#panel").Clear();
            this.imgUrlList.Clear();
            RowSet rowSet = DB.Rows("stockout_print_batch_certificate_detail", this.stockoutId);

            Element ul = new Element("ul").SetAttr("class", "imglist");
            Q("#panel").Append(ul);
            foreach (Row staff in rowSet)
            {
                //将批次合格证图片直接展示到页面中，供选择打印
                Element picture = new Element("picture");
                // ImageService sets the picture element's content from the row's image URL.
                ImageService.SetElement(picture, staff["img_url"].ToString());

                Element span = null;
                Element li = new Element("li")
                    .SetAttr("class", "pic_style")
                    .Append(picture);
                if (this.OpenSpecNo)
                {
                    span = new Element("span", staff["spec_no"].ToString());
                    span.SetAttr("class", "spec_no_span");
                    li = li.Append(span);
                }

                if (this.OpenSpecName)
                {
                    span = new Element("span", staff["spec_name"].ToString());
                    span.SetAttr("class", "spec_name_span");
                    li = li.Append(span);
                }
                if (this.OpenGoodsName)
                {
                    span = new Element("span", staff["goods_name"].ToString());
                    span.SetAttr("class", "goods_name_span");
                    li = li.Append(span);
                }
                // Print button carrying the URL and spec code as attributes; clicks on it reach
                // OnClickPrintImgUrl through the [img_url] selector.
                Element btn = new Element("btn")
                                 .SetAttr("value", "打印")
                                 .SetAttr("img_url", staff["img_url"].ToString())
                                 .SetAttr("spec_no", staff["spec_no"].ToString());
                li.Append(btn);
                ul = ul.Append(li);

                //获取商品规格编码，用于强制换行处理
                string specNo = staff["spec_no"].ToString();
                string specName = staff["spec_name"].ToString();

                // When all three labels are shown, the per-label height is skipped. The order id
                // and the image URL are still recorded.
                if(this.OpenSpecNo && this.OpenSpecName && this.OpenGoodsName)
                {
                    if (!this.stockoutIds.Contains(staff["stockout_id"].ToLong()))
                        this.stockoutIds.Add(staff["stockout_id"].ToLong());
                    // Recorded before continue so download and print still include this item.
                    this.imgUrlList.Add(staff["img_url"].ToString());
                    continue;
                }
                
                //规格编码长度处理
                if (this.OpenSpecNo && Utils.GetStrLength(specNo) > 16)
                {
                    // Only one span per item gets the fixed 2em height, tried in the order spec
                    // code, spec name, goods name. Example with spec code and goods name shown: a
                    // 20-character spec code takes this branch. A 10-character one skips it, the
                    // next branch fails because spec name is hidden, and the goods name span gets
                    // 2em.
                    li.Q(".spec_no_span").SetStyleAttr("min-height", "2em");
                    li.Q(".spec_no_span").SetStyleAttr("max-height", "2em");
                } else if (this.OpenSpecName && Utils.GetStrLength(specName) > 16 || 
                    (this.OpenSpecNo && this.OpenSpecName && ! this.OpenGoodsName))
                {
                    // Because && binds before ||, this branch is taken for a long spec name, or
                    // whenever spec code and spec name are shown without goods name.
                    li.Q(".spec_name_span").SetStyleAttr("min-height", "2em");
                    li.Q(".spec_name_span").SetStyleAttr("max-height", "2em");
                } else if (this.OpenGoodsName)
                {
                    li.Q(".goods_name_span").SetStyleAttr("min-height", "2em");
                    li.Q(".goods_name_span").SetStyleAttr("max-height", "2em");
                }
                
                //添加出库单ID
                if (! this.stockoutIds.Contains(staff["stockout_id"].ToLong()))
                    this.stockoutIds.Add(staff["stockout_id"].ToLong());

                //批次合格证图片路径List存储
                this.imgUrlList.Add(staff["img_url"].ToString());
            }
            // With exactly one label shown, that label gets 3em on every item. Set after the loop,
            // it replaces any 2em from above, so a long spec code with only spec code shown ends
            // at 3em.
            if(!OpenGoodsName && !OpenSpecName && OpenSpecNo)
            {
                S(".spec_no_span").SetStyleAttr("min-height", "3em");
                S(".spec_no_span").SetStyleAttr("max-height", "3em");
            }
            if (!OpenGoodsName && OpenSpecName && !OpenSpecNo)
            {
                S(".spec_name_span").SetStyleAttr("min-height", "3em");
                S(".spec_name_span").SetStyleAttr("max-height", "3em");
            }
            if (OpenGoodsName && !OpenSpecName && !OpenSpecNo)
            {
                S(".goods_name_span").SetStyleAttr("min-height", "3em");
                S(".goods_name_span").SetStyleAttr("max-height", "3em");
            }
            // Update redraws the styled elements so the new heights take effect.
            S(".spec_no_span").Update();
            S(".spec_name_span").Update();
            S(".goods_name_span").Update();
            // The item box scales with the zoom: at 2.0 the font is 22.0px, the width 100.0px and
            // the height 120.0px.
            S(".pic_style").SetStyleAttr("font-size", 11 * this.picSize.ToDecimal() + "px");
            S(".pic_style").SetStyleAttr("width", 50 * this.picSize.ToDecimal() + "px");
            S(".pic_style").SetStyleAttr("height", 60 * this.picSize.ToDecimal() + "px");
            S(".pic_style").Update();
        }

        [Click("#btn_download_pic")]
        private void OnDownloadPic()
        {
            // Downloads each image from the last display, one call per URL in display order; with
            // nothing shown, the alert still appears.
            foreach(string url in this.imgUrlList)
            {
                ImageService.DownloadPic(url);
            }
            Alert("下载完成");
        }

        [Click("[img_url]")]
        private void OnClickPrintImgUrl(Element e)
        {
            // Both values come from the attributes set on the button in DisplayBatchPrintPic.
            string imgUrl = e.Attr("img_url").ToString();
            string specNo = e.Attr("spec_no").ToString();
            // A null result ends the handler with nothing printed.
            var result = CommonPrintSettingWindow.Get(this, RuleType.BatchCertificate, true);
            if (null == result)
            {
                return;
            }
            switch (result["action"].ToString())
            {
                case "preview":
                    Alert("打印一张图片时暂不支持预览打印");
                    break;
                case "print":
                    //强制打印批次合格证，
                    PrintTemplate temp = PrintTemplate.Load(result["template"].ToInteger(),
                        result["printer"].ToString());
                    // The template gets a one-row goods_orders table holding this image, and the
                    // header stockout_id is the first recorded order id.
                    IList<IDictionary<string, object>> goodsorders = new List<IDictionary<string, object>>();
                    goodsorders.Add(new Dictionary<string, object> {
                        { "certificate", imgUrl},
                        { "spec_no",specNo}
                    });
                    var tables = new Dictionary<string, IList<IDictionary<string, object>>> 
                    {
                        { "goods_orders", goodsorders}
                    };
                    PrintTemplate.SimplePrint(temp, "批次合格证", new Dictionary<string, object> {
                        { "stockout_id",this.stockoutIds[0].ToLong()}
                    }, tables);
                    // Template resources are released after the print call.
                    temp.releaseResource();
                    Alert("打印成功");
                    break;
            }
        }

        [Click("#btn_print_batch_certificate,#btn_print_batch_certificate_more")]
        private void OnClickPrintBatchCertificate(Element btn)
        {
            // stockoutIds is filled only by DisplayBatchPrintPic, so a search that finds
            // certificates must come first.
            if(stockoutIds.Count == 0)
            {
                this.Alert("请选择要搜索出要打印的出库单");
                return;
            }
            // The last argument is false for the "more" button and true for the other one.
            var result = CommonPrintSettingWindow.Get(this, RuleType.BatchCertificate, btn.Test("#btn_print_batch_certificate_more") ? false : true);
            if (null == result)
            {
                return;
            }
            switch (result["action"].ToString())
            {
                case "preview":
                    // Preview receives a callback that builds print data with the same method used
                    // for printing. A dialog result of 1 continues into the print case, and any
                    // other value stops.
                    var res = this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams
                    {
                        Template = result["template"].ToInteger(),
                        Orders = this.stockoutIds,
                        More = true,
                        GetPrintData = (doc, orders, sort) =>
                        {
                            return this.GetStockoutBatchCertificateData(orders, doc);
                        }
                    });
                    if (res != 1)
                        break;
                    goto case "print";
                case "print":
                    //强制打印批次合格证，
                    PrintTemplate temp = PrintTemplate.Load(result["template"].ToInteger(),
                        result["printer"].ToString());
                    List<PrintData> datas = GetStockoutBatchCertificateData(this.stockoutIds, temp);
                    // A null result means a database error that has already been shown, so only
                    // the template is released.
                    if (datas == null)
                    {
                        temp.releaseResource();
                        break;
                    }
                    // Each certificate row is printed as its own job with a one-row goods_orders
                    // table, so an order with three certificates yields three SimplePrint calls
                    // sharing its header.
                    foreach (var pData in datas)
                    {
                        var batchCertificates = pData.Tables["goods_orders"];
                        foreach (var batchCertificate in batchCertificates)
                        {
                            IList<IDictionary<string, object>> goodsorders = new List<IDictionary<string, object>>();
                            goodsorders.Add(batchCertificate);
                            var tables = new Dictionary<string, IList<IDictionary<string, object>>> 
                            {
                                { "goods_orders", goodsorders}
                            };
                            PrintTemplate.SimplePrint(temp, "批次合格证", pData.Order, tables);
                        }
                    }
                    temp.releaseResource();
                    Alert("批次合格证打印完成");
                    break;
            }
        }

        //获取出库单批次合格证数据
        private List<PrintData> GetStockoutBatchCertificateData(List<long> ids, PrintTemplate doc)
        {
            // The ids reach the query as the single value returned by DB.ImportArray.
            string idstr = DB.ImportArray(ids);
            // A null template counts as containing the table. A template without goods_orders
            // skips the query, leaves goodsMap null and yields an empty list.
            bool containGoodsTable = doc == null || doc.ContainTable("goods_orders");
            Dictionary<long, IList<IDictionary<string, object>>> goodsMap = null;
            if (containGoodsTable)
            {
                try
                {
                    RowSet batchCertificates = DB.Rows("stockout_print_batch_certificate", idstr);
                    goodsMap = RowsToGoodsMap(batchCertificates);
                }
                catch (DbException ex)
                {
                    this.ShowException(ex);
                    return null;
                }
            }
            List<PrintData> ds = new List<PrintData>();
            // Output follows the order of ids, and ids with no certificate rows produce no entry.
            foreach (var key in ids)
            {
                if (goodsMap != null && goodsMap.ContainsKey(key))
                {
                    IList<IDictionary<string, object>> goodsSet = goodsMap[key];

                    ds.Add(new PrintData
                    {
                        Order = new Dictionary<string, object> {
                            {"stockout_id", key}
                        },
                        Tables = new Dictionary<string, IList<IDictionary<string, object>>>{
                        {"goods_orders", goodsSet}
                    }
                    });
                }
            }
            return ds;
        }

        //查询结果转换为打印订单模型
        private Dictionary<long, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
        {
            IList<IDictionary<string, object>> goodsList;
            var map = new Dictionary<long, IList<IDictionary<string, object>>>();
            foreach (var goods in rows)
            {
                // Rows are grouped by stockout_id, and query order is kept within each group.
                int id = goods["stockout_id"].ToInteger();
                if (!map.ContainsKey(id))
                {
                    goodsList = new List<IDictionary<string, object>>();
                    map[id] = goodsList;
                }
                else
                {
                    goodsList = map[id];
                }
                //补齐其它字段
                var masterGood = new Dictionary<string, object> 
                {
                    { "certificate", goods["certificate"]},
                    { "spec_no",goods["spec_no"]}
                };
                goodsList.Add(masterGood);
            }
            return map;
        }
    }
}
