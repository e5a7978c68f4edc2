namespace RaldeRix.Control
{
  using System.Collections.Generic;
  using Htmlayout;
  using Model;
  using CommonUtil;
  
  [Window(View = "goods/goods_barcode/goods_barcode_select.html", Title = "条码选择货品", Width = 700, Height = 450)]
  class GoodsBarcodeSelectWindow : BaseWindow<Dictionary<string, object>>
  {
    public GoodsBarcodeSelectWindow()
    {
    }

    protected override void OnLoad()
    {
      // The caller must supply "barcode" and "owner_id"; the chosen spec_id is written back into
      // the same dictionary.
      var barcode = args["barcode"].ToString();
      var ownerID = args["owner_id"].ToInteger();
      var goodsList = Q("#goods_barcode_list");
      goodsList.DbBind("goods_barcode_get_by_barcode", new object[] {ownerID, barcode});
      // The focus and check are set after a short delay, once the bound rows exist; Child(1) skips
      // the header row.
      Window.SetTimeout(()=>{
        goodsList.SetState(ElementState.STATE_FOCUS, 0, true);
        goodsList.Child(1).SetState(ElementState.STATE_CURRENT|ElementState.STATE_CHECKED, 0, true);
      }, 10);
    }

    [Htmlayout.DblClickTR("#goods_barcode_list>tr:not(.header)")]
    void OnDoubleClick()
    {
      var tr = Q("#goods_barcode_list>tr:checked");
      if(tr == null)
      {
        return;
      }

      var args = this.args;
      args["spec_id"] = tr.GetData("spec_id", 0);
      EndDialog(1);
    }
  }
}
