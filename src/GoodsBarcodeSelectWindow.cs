/*
 * Shows the goods variants that a scanned barcode matches and lets the user pick one by
 * double-click. Rows come either prebuilt from the caller's dictionary or from a database lookup
 * by owner and barcode. The pick is written back into that same dictionary as spec_id, and the
 * dialog ends with 1.
 */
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
      // The scanning screens hand over the goods rows that the barcode matched ("spec_info");
      // else "barcode" and "owner_id" are looked up. The chosen spec_id is written back into the
      // same dictionary.
      var goodsList = Q("#goods_barcode_list");
      if (!args.ContainsKey("spec_info"))
        goodsList.DbBind("goods_barcode_get_by_barcode", new object[] {args["owner_id"].ToInteger(), args["barcode"].ToString()});
      else foreach (Row row in (IEnumerable<Row>)args["spec_info"])
      {
        var tr = new Element("tr").SetData("spec_id", row["spec_id"]);
        foreach (var field in new[] { "barcode", "spec_no", "goods_name", "spec_name" })
        {
          object v;
          // A missing or null field renders as an empty cell, so every row has the same four
          // columns.
          tr.Append(new Element("td", row.TryGetValue(field, out v) && v != null ? v.ToString() : "").SetAttr("field", field));
        }
        goodsList.Append(tr);
      }
      // After a 10 ms delay, the list takes focus and the child at index 1, if present, becomes
      // current and checked, so a row is already selected when the dialog opens.
      Window.SetTimeout(()=>{
        goodsList.SetState(ElementState.STATE_FOCUS, 0, true);
        var firstRow = goodsList.Child(1);
        if(firstRow != null)
          firstRow.SetState(ElementState.STATE_CURRENT|ElementState.STATE_CHECKED, 0, true);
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
