/*
 * Main goods variant list, with bottom tabs for the selected variant's barcodes and change log.
 * Checking a row rebinds the open tab through BindTab and OnBindTab and syncs the flag selector.
 * Barcodes are edited inline and saved row by row, and each barcode change rebinds the checked
 * variant row through RefreshSpecList. A partial variant delete lists its failures in an
 * ErrorListWindow held in errorWin, and a flag change stages the selected ids before applying the
 * flag.
 */
namespace RaldeRix.Control
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using CommonUtil;
  using Htmlayout;
  using Model;

  [Window(View = "goods/goods_spec/goods_spec.html", Style = (Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN), Title = "单品列表", Width = 900, Height = 600)]
  class GoodsSpecWindow : BaseWindow<object>
  {
    /// <summary>
    /// Error list opened by a partial delete; UnLoad ends it.
    /// </summary>
    Window errorWin;
    /// <summary>
    /// Custom property names keyed prop1 to prop6, filled in OnLoad and passed to every
    /// goods_spec_query search.
    /// </summary>
    Dictionary<string, string> specCustHeaders;

    public GoodsSpecWindow()
    {
    }

    protected override void OnLoad()
    {
      specCustHeaders = new Dictionary<string, string>();
      for (int i = 1; i <= 6; i++)
      {
        Q("#prop" + i).SetText(Cache.GetCfg("goods_spec_prop" + i, String.Empty, false) + ":", true);
        specCustHeaders["prop" + i] = Cache.GetCfg("goods_spec_prop" + i, String.Empty, false);
      }
      
      var goods_barcode_list = Q("#goods_barcode_list");
      // Each tab list is attached to its query name up front; its data is bound later by OnBindTab
      // for the selected variant.
      goods_barcode_list.Xcall("attach", new object[] {"goods_barcode_query_byspecid"});
      var spec_log_list = Q("#spec_log_list");
      spec_log_list.Xcall("attach", new object[] {"goods_log_by_specid"});
      
      OnClickSearch();
    }

    [Htmlayout.GotFocus(".more_search [delay_fill]")]
    void OnLoadSpecProp(Htmlayout.Element e)
    {
      e.FillDelay(new object[] {20 + e.AttrInt("src")});
    }

    void UnLoad()
    {
      try
      {
        if(errorWin != null)
        {
          errorWin.EndDialog(1);
        }
      }
      catch (DbException e)
      {
      }
      errorWin = null;
      specCustHeaders = null;
    }
    
    [Htmlayout.Click("#btn_search")]
    void OnClickSearch()
    {
      var qp = ToQueryParam(".flat_bar", "[qp]");
      Q("#spec_list").DbPageBind2("goods_spec_query", new object[] {specCustHeaders, qp});
    }

    [Htmlayout.Click("#btn_deleted")]
    void OnClickDeleted()
    {
      var ret = DoModal<GoodsSpecDeletedWindow, bool>(null, false);
      if( ret == 1 )
      {
        Q("#spec_list").Xcall("refresh", new object[]{});
      }
    }
    
    [Htmlayout.Click("#btn_export")]
    void OnExportSpec()
    {
      ExportListView("#spec_list");
    }

    [Htmlayout.ClickTR("#spec_list")]
    void OnSelectSpecList()
    {
      var tr = Q("#spec_list > tr:checked");
      if(tr == null)
      {
        return;
      }
      var spec_id = tr.RecId();
      // Only the expanded tab is bound; switching tabs runs this again through OnBottomTabsSwitch,
      // so the newly opened tab loads for the same variant.
      BindTab("#bottom_tabs", OnBindTab, spec_id);
      var flag_id = tr.GetData("flag_id", 0);
      Q("#spec_flag").SetValue(flag_id, true);
    }

    [Htmlayout.Expanded("#bottom_tabs")]
    void OnBottomTabsSwitch()
    {
      OnSelectSpecList();
    }


    /// <summary>
    /// A tab named other than goods_barcode or spec_log binds nothing.
    /// </summary>
    void OnBindTab(string name, Element el, long specID)
    {
      switch (name)
      {
        case "goods_barcode" :
        {
          var goodsBarcodeList = Q("#goods_barcode_list");
          goodsBarcodeList.DbBind("goods_barcode_query_byspecid", specID);
          break;
        }
        case  "spec_log" :
        {
          var goodsSpecLogList = Q("#spec_log_list");
          goodsSpecLogList.DbBind("goods_log_by_specid", specID);
          break;
        }
      }
    }
    
    [Htmlayout.Click("#btn_del_spec")]
    void OnClickDelSpec()
    {
      var recvIdList = Q("#spec_list").SelectedRowsId(false);
      if (recvIdList.Count == 0)
      {
        Alert("请选择要删除的单品");
        return;
      }

      if (!Confirm("确定要删除所选择的单品吗？"))
      {
        return;
      }

      var recIds = DB.ImportArray(recvIdList);
      // The procedure returns one row per failure, each carrying the rec_id of a variant that was
      // not deleted; no rows means every selected variant was deleted.
      var errors = DB.Rows("goods_spec_delete", new object[] {recIds});
      
      // 都没有错误返回，全部删除成功
      if(errors.Count == 0)
      {
        S("#spec_list > tr:checked").Destroy();
      }
      else
      {
        // Builds the distinct failed ids by skipping repeats of the previous id, e.g. failures 5,
        // 5, 8 give [5, 8].
        var error_spec_li = new List<int>(){ (int)((IDictionary<string, object>)errors[0])["rec_id"] };
        
        int j = 0;
        int k = 0;
        for(j = 1; j < errors.Count; j++)
        {
          if (error_spec_li[k] == (int)((IDictionary<string, object>)errors[j])["rec_id"]) 
          {
            continue;
          }
          k++;
          error_spec_li.Add((int)((IDictionary<string, object>)errors[j])["rec_id"]);
        }
        
        j = 0;
        k = 0;
        // Walks the selected ids with k pointing at the next failed id, so both lists are expected
        // in the same order; e.g. selected [3, 5, 8] with failed [5]: 3 is removed, 5 matches and
        // stays, then k reaches the end and 8 is removed.
        for(; j < recvIdList.Count; j++)
        {
          var rec_id = recvIdList[j];
          if (k == error_spec_li.Count && j < recvIdList.Count)
          {
            // delete tr
            Q($"#spec_list > tr[rec_id={rec_id}]").Destroy(true);
            continue;
          }

          if (recvIdList[j] != error_spec_li[k])
          {
            // delete tr
            Q($"#spec_list > tr[rec_id={rec_id}]").Destroy(true);
          }
          else
          {
            k++;
          }
        }
        errorWin = ErrorListWindow.Show(this, new ErrorListParams(){
        	Title="单品删除失败原因",
        	Key = "rec_id",
        	Head = new CommonUtil.TupleList
        	{
        		{"spec_no", "商家编码"},
        		{"error", "失败原因"},
        	},
        	Rows = errors
        });
      }
    }

    [Htmlayout.Click("#btn_barcode_new")]
    [Htmlayout.Command("#mnu_barcode_new")]
    void OnNewBarcode()
    {
      var tr = Q("#spec_list > tr:checked");
      if(tr == null)
      {
        Alert("请选择货品");
        return;
      }

      // Adds an unsaved row from the template with rec_id 0, so save inserts it; it gets dcurrent,
      // the same mark OnChgBarcode gives a row chosen for editing.
      Q("#barcode_template > tr").Clone().AppendTo(Q("#goods_barcode_list"), true).SetAttr("dcurrent", String.Empty, true);
    }

    [Command("#mnu_chg")]
    [Htmlayout.Click("#btn_barcode_chg")]
    [Htmlayout.DblClickTR("#goods_barcode_list")]
    void OnChgBarcode()
    {
      var tr = Q("#goods_barcode_list > tr:checked");
      if(tr == null)
      {
        Alert("请选择要修改的条码");
        return;
      }
      tr.SetAttr("dcurrent", String.Empty, true);
    }

    [Command("#mnu_del")]
    [Htmlayout.Click("#btn_barcode_del")]
    void OnDelBarcode()
    {
      var tr = Q("#goods_barcode_list > tr:checked");
      if(tr == null)
      {
        Alert("请选择要删除的货品条码");
        return;
      }
      
      if (!Confirm("确定要删除此条码吗？"))
      {
        return;
      }
      
      var rec_id = tr.RecId();
      if (rec_id == 0) // 未保存的条码列，直接删除此行
      {
        tr.Destroy(true);
        return;
      }
      // The saved barcode is deleted in the database, then both the barcode tab and the checked
      // variant row are reloaded.
      DB.Exec("goods_barcode_delete", new object[] {rec_id});
      Q("#goods_barcode_list").Xcall("refresh", new object[] {});
      RefreshSpecList();
    }

    [Htmlayout.Click("#btn_barcode_save")]
    void OnClickBarcodeSave()
    {
      var changed = false;

      // A variant row must be checked; with none checked, Q returns null and nothing is saved.
      var spec_tr = Q("#spec_list > tr:checked");
      if(spec_tr == null)
      {
        Alert("请选择货品");
        return;
      }
      int spec_id = (int)spec_tr.RecId();
      
      // Only rows with a changed attribute are visited; rows with rec_id 0 are inserted under the
      // checked variant and the rest are updated.
      ForEach(delegate(Element element)
      {
        try
        {
          Object barcode = element.Field("barcode").GetValue();
          var rec_id = (int) element.RecId();
          
          if (rec_id == 0) // 未保存的条码列，
          {
            DB.Exec("goods_barcode_insert", new object[] {spec_id, barcode});
          }
          else
          {
            DB.Exec("goods_barcode_update", new object[] {rec_id, barcode});
          }
        }
        catch (DbException e)
        {
          ShowException(e, new Dictionary<string, string>
            {{"UK_goods_barcode", "同一货主条码不能重复"}, {"UK_goods_barcode_spec_id", "同一件货品条码不能重复"}});
          // changed is set per row, so after the loop it holds the outcome of the last row
          // visited, and that decides the alert and refresh below.
          changed = false;
          return;
        }
        changed = true;
      }, "#goods_barcode_list > tr[changed]");

      if (changed)
      {
        Alert("保存成功!");
        RefreshSpecList();
        Q("#goods_barcode_list").Xcall("refresh", new object[] {});
      }
    }

    [Htmlayout.Command("#mnu_made_master")]
    void OnCommandMadeMaster()
    {
      var tr = Q("#goods_barcode_list > tr:checked");
      if(tr == null)
      {
        Alert("请选择要设为主条码的条码");
        return;
      }
      
      // An unsaved row has rec_id 0 and no record to mark as master.
      if(tr.RecId() == 0L)
      {
        Alert("请先保存再设置主条码");
        return;
      }
      
      DB.Exec("goods_barcode_made_master", new object[]{tr.RecId()});
      RefreshSpecList();
      Q("#goods_barcode_list").Xcall("refresh", new object[] {});
      Alert("设置成功");
    }

    void RefreshSpecList()
    {
      // Rebinds the checked variant row from goods_spec_get, so the values shown in the list
      // follow barcode changes.
      var currSpecId = (int)Q("#spec_list > tr:checked").RecId();
      // 刷新此行
      var spec = DB.Row("goods_spec_get", currSpecId);

      var tr = Q($"#spec_list > tr[rec_id={currSpecId}]");
      tr.Bind(spec, "spec_id", "goods_spec_query");
    }
    
    [Htmlayout.SelectChanged("#spec_flag")]
    [Htmlayout.Command("#mnu_chg_flag > li")]
    void OnChgSpecFlag(Element e)
    {
      // 不是菜单时，还原
      if(e.TagName != "li")
      {
        // Choosing an option marked unuse in the selector resets it to 0 and changes nothing.
        if(e.Q("option:checked").AttrExists("unuse"))
        {
          e.SetValue(0, true);
          return;
        }
      } 

      // A menu item carries the flag in its value attribute; the selector supplies its current
      // value.
      var flagID = e.TagName == "li" ? e.AttrInt("value") : e.GetValue();
      var selectedRows = Q("#spec_list").SelectedRowsId(false);
      if(selectedRows.Count == 0)
      {
        Alert("请选择货品");
        return;
      }

      if(!Confirm("确定要修改所选单品标记吗？"))
      {
        return;
      }
      
      // goods_spec_chg_flag receives only the flag, so the selected ids are first staged as JSON
      // through sys_import_tmp; the affected rows are then rebound from goods_spec_cur_select.
      DB.Exec("sys_import_tmp", JSON.Stringify(selectedRows));
      DB.Exec("goods_spec_chg_flag", flagID);

      RebindSelected("#spec_list", "goods_spec_cur_select", "spec_id", "goods_spec_query", true);
    }

    [Htmlayout.Click("#btn_flag")]
    void OnClickFlag()
    {
      // The flag editor's result is ignored, and the flag selector is refreshed in every case.
      DoModal<FlagWindow, int>(null, 3);
      
      Q("#spec_flag").Xcall("refresh", new object[]{});
    }
  }
}
