/*
 * A quality-check screen: after an owner is chosen and a barcode scanned, it shows a picture card
 * for each goods spec that matches the barcode. OnLoad reads three config flags once. GetSpecInfo
 * then uses those flags to decide which text lines go under each picture. A confirm click checks
 * its inputs and calls ShowPictureData. ShowPictureData rebuilds the shared tmpUl list from the
 * lookup rows and attaches it to the panel. The barcode box is cleared and refocused after each
 * scan so the next one can be read.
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
    [Window(View = "stock_in/goods_quality_check.html", Title = "货品质检", Style = Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    class GoodsQualityCheckWindow : BaseWindow<object>
    {
        /// <summary>
        /// Each of these flags adds one span under every picture, and each defaults to true when
        /// its config key is missing.
        /// </summary>
        private bool OpenSpecNo;
        private bool OpenSpecName;
        private bool OpenGoodsName;
        /// <summary>
        /// One list element is reused for every scan, so ShowPictureData must clear it before
        /// GetSpecInfo adds new items.
        /// </summary>
        private Element tmpUl = new Element("ul").SetAttr("class", "imglist");
        public GoodsQualityCheckWindow()
        {
        }
        protected override void OnLoad()
        {
            // The focus is set after a 10 ms delay instead of at once, so it is applied after the
            // view has finished loading.
            Window.SetTimeout(() => Q("#barcode").SetState(ElementState.STATE_FOCUS, 0, true), 10);
            OpenSpecNo = LDB.Cfg.Get("goods_quality_check_open_spec_no", true);
            OpenSpecName = LDB.Cfg.Get("goods_quality_check_open_spec_name", true);
            OpenGoodsName = LDB.Cfg.Get("goods_quality_check_open_goods_name", true);
        }
        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            string barcode = Q("#barcode").GetValue().ToString();
            int ownerId = Q("#zalnoza_ownerid").IntegerValue;
            var bardithis = Q("#barcode");
            // The owner is checked before the error text is cleared, so a missing owner leaves any
            // earlier error message showing.
            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }
            Q("#txt_error").SetValue(string.Empty);
            if (string.IsNullOrEmpty(barcode))
            {
                Alert("请扫描条码");
                Q("#barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // A lookup that finds nothing still clears and refocuses the barcode box below; only
            // the error text marks the miss.
            ShowPictureData(barcode, ownerId);
            bardithis.Clear();
            bardithis.SetState(ElementState.STATE_FOCUS, 0, true);
        }
        //获取要展示的商品信息
        void ShowPictureData(string barcode, int ownerId)
        {
            var element = Q("#panel");
            // Both the panel and the list are emptied first, so an unknown barcode leaves an empty
            // panel, not the previous result.
            element.Clear();
            tmpUl.Clear();
            RowSet specIdTable = UtilsFunction.GetGoodsByBarcode(this, barcode, ownerId, 63);
            // A null result means no goods for this barcode and owner; the list is not attached in
            // that case.
            if (specIdTable == null)
            {
                Q("#txt_error").SetValue("不存在该条码的货品");
                return;
            }
            List<int> specIdList = new List<int>();
            foreach (Row dr in specIdTable)
            {
                int specId = dr["spec_id"].ToInteger();
                // Several rows can share a spec_id, and only the first row for each spec becomes a
                // card; for example, rows with specs 5, 5, 7 give two cards.
                if (specIdList.Contains(specId))
                {
                    continue;
                }
                specIdList.Add(specId);
                GetSpecInfo(dr);
            }
            element.Append(tmpUl);
        }
        //获取信息到界面
        void GetSpecInfo(Row row)
        {
            Element node = null;
            var picture = new Element("picture");
            ImageService.SetElement(picture, row["img_url"].ToString());
            var li = new Element("li").Append(picture);//图片
            // The li goes into the list before its spans are built, so the spans below are added
            // to an item that is already listed.
            tmpUl = tmpUl.Append(li);
            // Spans always appear in this fixed order: spec number, spec name, goods name.
            if (OpenSpecNo)
            {
                node = new Element("span", row["spec_no"].ToString());
                li = li.Append(node);
            }
            if (OpenSpecName)
            {
                node = new Element("span", row["spec_name"].ToString());
                li = li.Append(node);
            }
            if (OpenGoodsName)
            {
                node = new Element("span", row["goods_name"].ToString());
                li = li.Append(node);
            }
        }
    }
}
