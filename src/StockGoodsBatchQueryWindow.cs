/*
 * Lists goods batches, manages each batch's certificate pictures, and disables, recovers, imports
 * or prints batches. Loading the window runs the search, which fills the paged #batch_list from
 * the filter bar. Clicking a row binds the bottom tabs to that batch's id, and the picture tab is
 * then drawn by LoadPicture. Upload and delete redraw the picture panel with LoadPicture. Actions
 * that change batches refresh the list afterwards.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_batch/stock_goods_batch_query.html", Title = "货品批次管理", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class StockGoodsBatchQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// Runs the search at once so the list is filled as soon as the window opens.
        /// </summary>
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the inputs marked [qp] inside .flat_bar into one query parameter, which the
            // paged bind hands to goods_batch_query.
            var q = ToQueryParam(".flat_bar", "[qp]");
            this.Q("#batch_list").DbPageBind("goods_batch_query", q);
        }
        [DblClickTR("#batch_list")]
        void OnClickNew()
        {
            
            // The double-clicked row is the checked one. Its record id is passed to the batch
            // window, and the list is refreshed only when that modal closes with IDOK.
            Element tr = this.Q("#batch_list>tr:checked");
            long batchId = tr.RecId();
            if (DoModal<StockGoodsBatchNewWindow, long>(null, batchId) == IDOK)
            {
                Q("#batch_list").Xcall("refresh");
            }
        }
        [ClickTR("#batch_list")]
        void clickTrBatchList()
        {

            Element tr = this.Q("#batch_list>tr:checked");
            long batchId = tr.RecId();
            // Hands the batch id to BindTab, which later calls OnBindTab with it.
            this.BindTab("#bottom_tabs", OnBindTab, batchId);
        }
        void OnBindTab(string name, Htmlayout.Element el, long recId)
        {
            // Only the picture_list tab has a loader. Any other tab name binds nothing.
            switch (name)
            {
                case "picture_list":
                    LoadPicture(recId);
                    break;
            }
        }
        private void LoadPicture(long batchId)
        {
            // Clearing first keeps pictures from a previously selected batch out of the panel.
            Htmlayout.Element panel = Q("#picture_panel"); panel.Clear(true);
            var rows = DB.Rows("stock_order_correlate_img_get", batchId, (int)StockOrderType.STO_ORDER_TYPE_BATCH);
            Element ul = new Element("ul").SetAttr("class", "imglist", true);
            foreach (Row row in rows)
            {
                Element element = new Element("picture");
                ImageService.SetElement(element, row["img_url"].ToString());
                // rec_id on the picture element is what OnDeletePicture reads back from the menu's
                // source element.
                element.SetAttr("rec_id", row["rec_id"], true);
                Element remark = null;
                Element li = new Element("li").Append(element,true);
                // An empty remark becomes a single space, so every picture still gets a caption
                // span.
                remark = new Htmlayout.Element("span", row["remark"].ToString() == string.Empty ? " " : row["remark"].ToString());
                li = li.Append(remark,true);
                ul = ul.Append(li,true);
            }
            panel.Append(ul,true);
        }
        [Command("#mnu_pic_delete")]
        void OnDeletePicture(Element e,BehaviorArguments evt)
        {
            Element tr = this.Q("#batch_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中批次");
                return;
            }
            long orderId = tr.RecId();
            // The context menu's source is a picture built in LoadPicture, so its rec_id is the
            // image record, while orderId is the batch used to redraw the panel.
            long recId = evt.Source.RecId();
            if (!Confirm("确定删除此批次合格证吗？"))
            {
                return;
            }
            DB.Exec("stock_order_correlate_img_delete", recId);
            LoadPicture(orderId);
            Alert("删除成功");
        }

        [Htmlayout.Click("#btn_upload_pic")]
        void OnClickUploadPic()
        {
            Element tr = this.Q("#batch_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中批次");
                return;
            }
            long orderId = tr.RecId();
            //获取批次关联图片
            RowSet rowSet = DB.Rows("stock_order_correlate_img_get", orderId, (int)StockOrderType.STO_ORDER_TYPE_BATCH);
            // The upload is refused once the batch already has 10 or more images. For example, 10
            // existing rows stop here, but 9 go on to the upload dialog.
            if (rowSet != null && rowSet.Count >= 10)
            {
                Alert("批次合格证数量已有10张，请先删除再上传");
                return;
            }

            bool successful = Utils.OrderImageUpload(Hwnd(), (int)StockOrderType.STO_ORDER_TYPE_BATCH, orderId);
            if (successful)
            {
                LoadPicture(orderId);
                Alert("上传成功");
            }

        }
        [Htmlayout.Click("#btn_print_batch")]
        void OnClickPrintBatch()
        {
            DoModal("StockGoodsBatchPrintWindow");
        }

        [Htmlayout.Click("#btn_disable"),Htmlayout.Command("#mnu_disable")]
        void OnClickDisable()
        {
            List<long> checkedRows = this.Q("#batch_list").SelectedRowsId();
            if (checkedRows.Count == 0)
            {
                Alert("请选择停用的批次");
                return;
            }
            // The selected ids are staged through sys_import_tmp first, because
            // goods_batch_disable takes no arguments. Reversing the two calls would run it without
            // the current selection.
            DB.Exec("sys_import_tmp", JSON.Stringify(checkedRows));
            DB.Exec("goods_batch_disable");
            Alert("停用成功");
            Q("#batch_list").Xcall("refresh");
        }

        [Click("#btn_recover"),Command("#mnu_recover")]
        void OnClickRecover()
        {
            List<long> checkedRows = this.Q("#batch_list").SelectedRowsId();
            if (checkedRows.Count == 0)
            {
                Alert("请选择恢复的批次");
                return;
            }
            // The same staging order as disabling applies: goods_batch_recover takes no arguments.
            DB.Exec("sys_import_tmp", JSON.Stringify(checkedRows));
            DB.Exec("goods_batch_recover");
            Alert("恢复成功");
            Q("#batch_list").Xcall("refresh");
        }

        [Click("[import_code='stock_goods_batch'] button")]
        void OnImport(Element btn)
        {
            // A dictionary result carries an "error" message to show. Otherwise the result is read
            // as an integer, and 0 means the import failed.
            object ret = Q("[import_code=stock_goods_batch]").Xcall("import", 0);
            if (ret is Dictionary<string, object>)
            {
                Alert((string)(((Dictionary<string, object>)ret)["error"]));
                return;
            }
            if (ret.ToInteger() == 0)
            {
                Alert("导入失败");
                return;
            }
            Q("#batch_list").Xcall("refresh");
        }
    }
}
