/*
 * Lists goods barcodes with paged search and lets the user add, edit and delete them. Add and edit
 * open GoodsBarCodeNewWindow modally and update the view only when it returns 1. Adding refreshes
 * the whole list, while editing rebinds just the checked row. Deleting several rows at once also
 * requires a password that must match a configured value.
 */
namespace RaldeRix.Control
{
  using System;
  using System.Linq;
  using Htmlayout;
  using Model;
  using Row = System.Collections.Generic.Dictionary<string, object>;
  
  [Window(View = "goods/goods_barcode/goods_barcode.html", Title = "货品条码", Style = (Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN), Width = 700, Height = 350)]
  class GoodsBarCodeWindow : BaseWindow<Object>
  {
    public GoodsBarCodeWindow()
    {
    }

    protected override void OnLoad()
    {
      OnClickSearch();
    }

    [Htmlayout.Click("#btn_search")]
    void OnClickSearch()
    {
      var queryKeyword = ToQueryParam(".flat_bar", "[qp]");
      // This also runs on load, so the list starts filled using the current filter values.
      Q("#goods_barcode_info").DbPageBind("goods_barcode_query", new object[] {queryKeyword});
    }
    
    [Htmlayout.Click("#btn_new_goods_barcode")]
    void OnClickNewGoodsBarCode()
    {
      var ret = DoModal<GoodsBarCodeNewWindow, int>(null, 0);
      if(ret == 1)
      {
        // 刷新当前列表
        Q("#goods_barcode_info").Xcall("refresh", new object[]{});
      }
    }

    [Htmlayout.Click("#btn_chg_goods_barcode")]
    [Htmlayout.DblClickTR("#goods_barcode_info")]
    void OnClickChgGoodsBarCode()
    {
      var tr = Q("#goods_barcode_info >tr:checked");
      if(tr == null)
      {
        Alert("请选择要修改的条码！");
        return;
      }
      int recId = (int)tr.RecId();

      var ret = DoModal<GoodsBarCodeNewWindow, int>(null, recId);
      if (ret == 1)
      {
        tr.Bind("goods_barcode_get_by_recid", recId);
      }
    }

    [Htmlayout.Click("#btn_del_goods_barcode")]
    void OnClickDelete()
    {
      var selectedRows = Q("#goods_barcode_info").SelectedRowsId(false);
      var rowsCount = selectedRows.Count;
      if (rowsCount == 0)
      {
        Alert("请选择要删除的条码");
        return;
      }
      
      if (!Confirm("确定要删除此条码？"))
      {
        return;
      }
      
      // One row is deleted after the confirm alone; more than one also asks for the batch-delete
      // password, and a cancelled prompt aborts.
      if(rowsCount > 1)
      {
        var args = new Row{
          {"title", "请输入批量删除条码密码"},
          {"password1", true}
        };
        var ret = DoModal<TextInputWindow, Row>(null, args);
        if (ret==1)
        {
          var invalid = args["body"];
        
          var exsit = DB.Cfg.Get("goods_barcode_batch_delete", String.Empty);
          if(exsit != (string)invalid)
          {
            Alert("批量删除条码密码不正确");
            return;
          }

        }
        else
        {
          return;
        }
        
      }

      // Selected ids go as one comma-separated string, e.g. ids 4 and 9 become "4,9"; the checked
      // rows are then removed from the view without a reload.
      DB.Exec("goods_barcode_delete", String.Join(",", selectedRows));

      // 清除表现
      S("#goods_barcode_info > tr:checked").Destroy();
    }
  }
}
