/*
 * Acts as a recycle bin for deleted goods variants, listing them with paged search and restoring
 * the checked one. On load it reads six custom property names from config. It uses them to label
 * the filter fields and passes them to the query as column headers, so the map must be filled
 * before the first search runs.
 */
namespace RaldeRix.Control
{
  using System;
  using System.Collections.Generic;
  using Htmlayout;
  using Model;
  using CommonUtil;
  
  [Window(View = "goods/goods_spec/goods_spec_deleted.html", Title = "单品回收站", Style = (Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_MAXIMIZEBOX), Width = 1000, Height = 600)]
  class GoodsSpecDeletedWindow : BaseWindow<bool>
  {
    Dictionary<string, string> specCustHeaders;
    public GoodsSpecDeletedWindow()
    {
    }

    protected override void OnLoad()
    {
      specCustHeaders = new Dictionary<string, string>();
      // Props 1 to 6 take their labels and header names from the config keys goods_spec_prop1
      // through goods_spec_prop6.
      for (int i = 1; i <= 6; i++)
      {
        Q("#prop" + i).SetText(Cache.GetCfg("goods_spec_prop" + i, String.Empty, false) + ":", true);
        specCustHeaders["prop" + i] = Cache.GetCfg("goods_spec_prop" + i, String.Empty, false);
      }

      OnClickSearch();
    }

    [Htmlayout.Click("#btn_search")]
    void OnClickSearch()
    {
      var queryParam = ToQueryParam(".flat_bar", "[qp]");
      Q("#spec_list").DbPageBind2("goods_spec_query", new object[] {specCustHeaders, queryParam});
    }

    [Htmlayout.GotFocus(".more_search [delay_fill]")]
    void OnLoadDelSpecProp(Htmlayout.Element e)
    {
      // The delayed fill for the extra filters passes the element's src attribute offset by 20.
      e.FillDelay(new object[] {20 + e.AttrInt("src")});
    }

    [Htmlayout.Click("#btn_restore")]
    void OnClickRestore()
    {
      var tr = Q("#spec_list > tr:checked");
      if(tr == null)
      {
        Alert("请选择单品");
        return;
      }

      if (!Confirm("确定要恢复该单品吗？"))
      {
        return;
      }
      var specID = tr.RecId();

      try
      {
        DB.Exec("goods_spec_restore", new Dictionary<string, object>{{"spec_id", specID}});
        Alert("恢复成功!");
      }
      catch (DbException e)
      {
        // A restore fails when the variant's code or barcode is now used by another record; the
        // row then stays in the list.
        ShowException(e, new Dictionary<string, string>
          {{"UX_goods_spec_no", "商家编码已被占用"},{"UK_goods_barcode_spec_id", "条码已被占用"}, {"UK_goods_barcode", "条码已被占用"}});
        return;
      }
      
      tr.Destroy(true);
    }
  }
}
