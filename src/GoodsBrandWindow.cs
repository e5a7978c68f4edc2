/*
 * Manages the goods brand list: it loads all brands, opens BrandEditWindow for a new brand or the
 * checked row, deletes the checked brand and runs an import through the import element. A new
 * brand refreshes the whole list, while an edit rebinds only the edited row. Both happen only when
 * the editor returns 1.
 */
namespace RaldeRix.Control
{
  using System.Collections.Generic;
  using Htmlayout;
  using Model;
  using CommonUtil;

  [Window(View = "goods/goods_brand/goods_brand.html", Title = "货品品牌", Style = (Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_MAXIMIZEBOX), Width = 900, Height = 600)]
  class GoodsBrandWindow : BaseWindow<object>
  {
    public GoodsBrandWindow()
    {
    }

    protected override void OnLoad()
    {
      Q("#goods_brand").DbBind("goods_brand_all");
    }

    [Htmlayout.Click("#btn_new")]
    void OnNew()
    {
      var ret = DoModal<BrandEditWindow, int>(null, 0);
      if(ret == 1)
      {
        Q("#goods_brand").Xcall("refresh", new object[] {});
      }
    }
    
    [Htmlayout.Click("#btn_modify")]
    [Htmlayout.DblClickTR("#goods_brand")]
    void OnModify()
    {
      var tr = Q("#goods_brand > tr:checked");
      if(tr == null)
      {
        Alert("请选择要编辑的品牌！");
        return;
      }

      var rec_id = (int)tr.RecId();
      var ret = DoModal<BrandEditWindow, int>(null, rec_id);
      if (ret == 1)
      {
        // The row is rebound from the database and its rec_id attribute is set again, so later
        // actions still find the same brand.
        tr.Bind("goods_brand_get", rec_id).SetAttr("rec_id", rec_id, true);
      }
    }

    [Htmlayout.Click("#btn_del")]
    [Htmlayout.Command("#mnu_delete")]
    void OnDel()
    {
      var tr = Q("#goods_brand > tr:checked");
      if(tr == null)
      {
        Alert("请选择要删除的品牌！");
        return;
      }

      if (!Confirm("确认删除选定的品牌！"))
      {
        return;
      }

      int rec_id = (int)tr.RecId();
      try
      {
        // The row leaves the view only after the delete succeeds; on a database error it stays and
        // a message is shown.
        DB.Exec("goods_brand_delete", rec_id);
        tr.Destroy(true);
      }
      catch (DbException e)
      {
        ShowException(e, "使用中，无法删除！");
      }
    }
    
    [Htmlayout.Click("[import_code='goods_brand'] button")]
    void OnImport(Htmlayout.Element btn)
    {
      // The import call returns a dictionary holding an error message on error; otherwise it
      // returns a value read as an integer, where 0 means failure.
      var _ret = Q("[import_code=goods_brand]").Xcall("import", new object[]{0});
      if(_ret is Dictionary<string, object>)
      {
        var _ret2 = (Dictionary<string, object>)_ret;
        Alert( (string)_ret2 ["error"] );
        return;
      }

      if(_ret.ToInteger() == 0)
      {
        Alert("导入失败");
        return;
      }
      Alert("导入成功");
      Q("#goods_brand").Xcall("refresh", new object[]{});
    }
  }
}
