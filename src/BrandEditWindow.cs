/*
 * Edits one goods brand in a dialog: a positive args is the brand id to load and update, zero
 * creates a new brand, and closing with 1 tells the caller to refresh.
 */
namespace RaldeRix.Control
{
  using System.Collections.Generic;
  using Htmlayout;
  using Model;

  [Window(View = "goods/goods_brand/brand_edit.html", Style = (Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_MAXIMIZEBOX), Title = "品牌编辑", Width = 400, Height = 300)]
  class BrandEditWindow : BaseWindow<int>
  {
    public BrandEditWindow()
    {
    }

    protected override void OnLoad()
    {
      // goods_brand_get
      if(args > 0)
      {
        Q("#content").DbBind("goods_brand_get", args);
        // The owner field is disabled when editing, so only a new brand picks its owner.
        Q("#owner_id").SetState(ElementState.STATE_DISABLED, 0, true);
      }
    }

    [Htmlayout.Click("#btn_save")]
    void OnSave()
    {
      var id = args;
      try
      {
        if(id > 0)
        {
          Q("#content").DbUpdate("goods_brand_update", id);
        }
        else
        {
          Q("#content").DbInsert("goods_brand_insert");
        }
      }
      catch (DbException e)
      {
        // Unique-key violations become readable messages, and returning here keeps the dialog open
        // so the user can correct the input.
        ShowException(e, new Dictionary<string, string>
        {{"UK_goods_brand_name", "相同的货主和品牌已经存在！"}, {"UK_goods_brand_no", "相同的货主和品牌编码已存在"}});
        return;
      }
      Alert("保存成功！");
      EndDialog(1);
    }
  }
}
