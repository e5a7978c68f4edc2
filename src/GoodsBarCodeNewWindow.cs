/*
 * Creates or edits one goods barcode in a dialog keyed by args, where zero means new and a
 * positive value is the barcode record to edit. The user picks a variant through the spec
 * selector. Its spec_id is stored as data on the detail block and checked before saving. Saving
 * inserts or updates and ends the dialog with 1, while an unchanged barcode in edit mode ends it
 * with 2.
 */
namespace RaldeRix.Control
{
  using System;
  using System.Collections.Generic;
  using Htmlayout;
  using Model;
  
  [Window(View = "goods/goods_barcode/goods_barcode_modify.html", Title = "新建条码", Width = 460, Height = 335)]
  class GoodsBarCodeNewWindow : BaseWindow<int>
  {
    
    /// <summary>
    /// Barcode as loaded in edit mode, compared on save to detect that nothing changed.
    /// </summary>
    string barcodeOld;

    public GoodsBarCodeNewWindow()
    {
    }

    protected override void OnLoad()
    {
      if(args > 0)//modify
      {
        SetTitle("编辑条码");
        var goodsBarcodeRow = DB.Row("goods_barcode_get_by_recid", args);

        Q("#goods_barcode_detail_info").Bind(goodsBarcodeRow).SetData("spec_id", goodsBarcodeRow["spec_id"]);
        Field("barcode").SetValue(goodsBarcodeRow["barcode"], true);
        barcodeOld = (string)Field("barcode").GetValue();
        Q("#owner").SetState(ElementState.STATE_DISABLED, 0, true);
      }
      else
      {
        Q("body").SetAttr("addbtn", true, true);
      }
    }

    protected override void OnUnload()
    {
    }

    [Htmlayout.Click("#btn_add_spec")]
    void OnClickAddSpec()
    {
      var owner = Q("#owner").GetValue();
      var args = new Dictionary<string, object> {{"owner_id", owner}, {"single", 1}};
      // The local args hides the window's args; after the selector returns 1, the chosen spec_id
      // is read back from this dictionary.
      var ret = DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, args);

      if (ret == 1)
      {
        Q("#goods_barcode_detail_info").SetData("spec_id", args["spec_id"]).DbBind("goods_spec_get", args["spec_id"]);
      }
    }
    
    [Htmlayout.SelectChanged("#owner")]
    void OnChangedOwner()
    {
      S("[field='goods_name'],[field='goods_no'],[field='spec_no'],[field='spec_code'],[field='spec_name'],[field='barcode']").SetValue(string.Empty);
      // Resetting spec_id to 0 makes save refuse until a variant is chosen again for the new
      // owner.
      Q("#goods_barcode_detail_info").SetData("spec_id", 0);
    }

    [Htmlayout.Click("#btn_save")]
    void OnClickSave()
    {
      Object barcodeVal = Field("barcode").GetValue();
      var specId = Q("#goods_barcode_detail_info").GetData("spec_id", 0);
      if(specId == 0)
      {
        Alert("请选择货品");
        return;
      }
      if(args > 0 && (string)barcodeVal == barcodeOld)
      {
        // Ending with 2 rather than 1 means callers that rebind only on 1 leave the row as it is.
        EndDialog(2);
        return;
      }

      if (barcodeVal == null)
      {
        Alert("条码不能为空!");
        return;
      }

      try
      {
        if (args == 0)
        {
          Q("#goods_barcode_detail_info").DbInsert("goods_barcode_insert", specId);
          Alert("新建成功");
        }
        else 
        {
          Q("#goods_barcode_detail_info").DbUpdate("goods_barcode_update", args);
          Alert("修改成功");
        }
      }
      catch (DbException e)
      {
        ShowException(e, new Dictionary<string, string>
        {
          {"UK_goods_barcode_owner_id", "同一货主条码不能重复"},
        });
        return;
      }

      EndDialog(1);
    }

    [Htmlayout.Click("#btn_auto_barcode")]
    void OnClickAutoBarcode()
    {
      // Concatenates goods number and spec code, e.g. "A100" and "01" give "A10001".
      string barcode = (string)Field("goods_no").GetValue() + (string)Field("spec_code").GetValue();
      Field("barcode").SetValue(barcode, true);
    }
  }
}
