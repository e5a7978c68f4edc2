/*
 * Lets the user print stock-in barcode labels. It takes spec ids with the quantities to print,
 * plus a running map of quantities already printed, from its args. It writes them to a staging
 * call with already-printed specs first, then binds the goods grid from the database. On load and
 * on refresh it fills the template dropdown with the label formats of a COM label application.
 * Printing walks the grid rows, fills each label's named fields from the cells and prints the row
 * quantity as copies. It then records the print and adds the quantity into the shared printed map,
 * which is written back to args.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using System.Windows.Forms;
using static RaldeRix.Model.LDB;

namespace RaldeRix.Control
{
  //入库条码打印
  [Window(Title = "入库条码打印", View = "stock_in/stockin_barcode_print.html", Style = Style.WS_THICKFRAME | Style.WS_OVERLAPPEDWINDOW | Style.WS_CAPTION | Style.WS_SYSMENU, Width = 1000, Height = 600)]
  class StockinBarcodePrintWindow : BaseWindow<Dictionary<string,object>>
  {
    /// <summary>
    /// Read once from config in OnLoad; while false, PlayAudio stays silent.
    /// </summary>
    private bool openVoicePrompt;                               //是否打开语言提示
    /// <summary>
    /// Null when opening the wave files failed or after unload; every use checks for null first.
    /// </summary>
    private WaveOut audio = null;                               //音效
    private int warehouseId;                                    //仓库ID
    private int ownerId;                                        //货主ID
    /// <summary>
    /// Spec id to quantity printed so far; the same object is shared through args["printed_num"]
    /// and updated by OnPrint.
    /// </summary>
    private Dictionary<int, decimal> barcodePrintedNum;         //spec_id 已打印数量

    public StockinBarcodePrintWindow()
    {

    }
    //加载条码整包  
    protected override void OnLoad()
    {
      openVoicePrompt = Cfg.Get("scanf_stockinbarcode_open_voice_prompt", false);
      try
      {
        // The keys 's', 'f' and 'n' loaded here are the names that PlayAudio later passes to Play.
        audio = new WaveOut();
        audio.Load('s', "/wav/success.wav");
        audio.Load('f', "/wav/fail.wav");
        audio.Load('n', "/wav/normal.wav");
        audio.Open();
      }
      catch (Exception)
      {
        // Leaving the player null turns later playback into a no-op instead of a repeated failure.
        audio = null;
        Alert("打开WAV文件失败", false, "旺店通WMS");
      }
      OnReLoadPrintTemplate();

      List<object> printedList = new List<object>();
      // args must hold these four keys with exactly these types, or the casts throw; spec_ids maps
      // spec id to the quantity to print.
      Dictionary<int, decimal> specIds = (Dictionary<int, decimal>)args["spec_ids"];
      barcodePrintedNum = (Dictionary<int, decimal>)args["printed_num"];
      warehouseId = (int)args["warehouse_id"];
      ownerId = (int)args["owner_id"];
      //已打印过的商品
      foreach (KeyValuePair<int, decimal> printed in barcodePrintedNum)
      {
        if (specIds.ContainsKey(printed.Key))
        {
          // Each staged row is spec id, quantity to print, quantity already printed; printed
          // entries whose spec is not in specIds are dropped.
          printedList.Add(new object[] { printed.Key, specIds[printed.Key], printed.Value });
        }
      }
      // Each group is reversed on its own and the printed group goes first. For example, printed
      // specs enumerated as 5, 7 and an unprinted 3 stage as 7, 5, 3.
      printedList.Reverse();
      //未打印过的商品
      List<object> unprintedList = new List<object>();
      foreach (KeyValuePair<int, decimal> spec in specIds)
      {
        if (barcodePrintedNum.ContainsKey(spec.Key))
        {
          continue;
        }
        // Specs never printed carry 0 as their printed count.
        unprintedList.Add(new object[] { spec.Key, spec.Value, 0 });
      }
      unprintedList.Reverse();
      printedList.AddRange(unprintedList);
      // Staging runs before the grid bind below, so the bind happens after these rows are written.
      DB.Exec("sys_import_tmp", JSON.Stringify(printedList));

      Q("#goods_list").DbBind("stockin_barcode_print_spec_get");
    }

    //窗口关闭时关闭资源
    protected override void OnUnload()
    {
      if (audio != null)
      {
        // Nulling after Close makes any later PlayAudio call do nothing.
        audio.Close();
        audio = null;
      }
    }

    private void PlayAudio(string name)
    {
      if (openVoicePrompt && audio != null)
      {
        try
        {
          audio.Play(name, true);
        }
        catch (Exception)
        {
          Alert("打开WAV文件失败，请检查声卡驱动", false, "旺店通WMS");
        }
      }
    }

    /// <summary>
    /// Maps an outcome to the success or fail sound.
    /// </summary>
    private void audioPlay(bool status)
    {
      if (status)
      {
        PlayAudio("s");
      }
      else
      {
        PlayAudio("f");
      }

    }
    //刷新
    [Click("#btn_refresh")]
    private void OnRefresh()
    {
      OnReLoadPrintTemplate();
    }


    //连接打印机 只获取模板名，等待打印的时候再加载单据

    private void OnReLoadPrintTemplate()
    {
      // Looked up by name on every call; when it is not reachable, the dropdown keeps its previous
      // contents.
      dynamic Printer = DynamicScriptObject.GetObject("BarTender.Application");
      if (Printer == null)
      {
        audioPlay(false);
        Alert("无法连接到BarTender!", false, "旺店通WMS");
        return;
      }
      //清空打印模板
      Element printTemplate = Q("#print_template");
      var popup = printTemplate.Q("popup");
      // Cleared before refilling so a refresh does not duplicate options.
      popup.Clear(true);
      var Formats = Printer.Formats;
      var Count = Formats.Count;
      // Format indexes run from 1; each option's value i is what OnPrint later hands to GetFormat.
      for (int i = 1; i <= Count; i++)
      {
        dynamic Format = Formats.GetFormat(i);
        var FormatTitle = Format.Title;
        Element option = new Element("option", FormatTitle);
        option.SetAttr("value", i);
        popup.Append(option);
      }
      if (popup.ChildrenCount != 0)
      {
        // Selects the first format, whose option value is 1.
        printTemplate.SetValue(1);//设置默认打印模板
      }
    }

    //手动改数量之后，触发合计改变
    [EditValueChanged("[field='num']")]
    private void OnEditPrintCount()
    {
      // Errors are swallowed so a bad value in one cell does not interrupt editing.
      try
      {
        DisplayTotalCount();
      }
      catch (Exception) { }
    }
    //计算数量
    private void DisplayTotalCount()
    {
      Element goodsList = Q("#goods_list");
      int totalCount = 0;

      // Starts after the header child; values that fail to parse or are below 1 add nothing. For
      // example, 3, "abc" and -2 give a total of 3.
      for (int i = 1; i < goodsList.ChildrenCount; i++)
      {
        Element tr = goodsList.Child(i);
        int num = 0;
        try
        {
          num = tr.Q("[field='num']").GetValue().ToInteger();
        }
        catch (Exception)
        {
          num = 0;
        }
        if (num < 1)
        {
          continue;
        }
        totalCount += num;
      }
      Q("#goods_count").SetValue(totalCount);

    }

    //开始打印

    [Click("#btn_print")]
    private void OnPrint()
    {

      object printerObj = Q("#printer_list").GetValue();
      if (printerObj == null)
      {
        Alert("请选择打印机!", false, "旺店通WMS");
        return;
      }

      object printTemplateObj = Q("#print_template").GetValue();
      if (printTemplateObj == null)
      {
        audioPlay(false);
        Alert("请选择打印模板！", false, "旺店通WMS");
        return;
      }
      //检测是否有打印记录 列表第1行是表头
      Element goodsList = Q("#goods_list");
      int rowCount = goodsList.ChildrenCount;
      // The grid always has a header and one further non-data row, so two children means no goods;
      // data rows start at index 2.
      if (rowCount == 2)
      {
        audioPlay(false);
        Alert("没有要打印的数据，请添加!", false, "旺店通WMS");
        return;
      }

      dynamic Printer = DynamicScriptObject.GetObject("BarTender.Application");
      if (Printer == null)
      {
        audioPlay(false);
        Alert("无法连接到BarTender!", false, "旺店通WMS");
        return;
      }
      dynamic Format;
      try
      {
        // The selected value is the 1-based format index set by OnReLoadPrintTemplate.
        Format = Printer.Formats.GetFormat(printTemplateObj.ToInteger());
        Format.PrintSetup.Printer = printerObj.ToString();//打印机
        // Database use is off; label fields are filled row by row below.
        Format.UseDatabase = 0;
      }
      catch (Exception)
      {
        audioPlay(false);
        Alert("BarTender调用失败！", false, "旺店通WMS");
        return;
      }
      if (!Confirm("确认打印条码？", "提示")) { return; }
      Element headerTr = goodsList.Child(0);
      List<string> headerTdArr = new List<string>();
      // Header texts are taken from child 1 onward so that headerTdArr[j - 1] lines up with row
      // cell j; a header must match a label field name to be printed.
      for (int i = 1; i < headerTr.ChildrenCount; i++)
      {
        String tdVal = headerTr.Child(i).GetText();
        headerTdArr.Add(tdVal);
      }
      for (int i = 2; i < rowCount; i++)
      {
        Element row = goodsList.Child(i);

        // Rows below 1 are neither printed nor recorded.
        int printNum = row.Q("[field='num']").GetValue().ToInteger();
        if (printNum < 1)
        {
          continue;
        }
        //商品ID
        int specId = row.GetData("spec_id", 0);
        for (int j = 1; j < row.ChildrenCount; j++)
        {
          String td = row.Child(j).GetText();
          try
          {
            // Setting a name the format lacks throws and is ignored, so only columns matching a
            // label field take effect.
            Format.SetNamedSubStringValue(headerTdArr[j - 1], td);
          }
          catch (Exception) { }
        }
        //设置打印份数
        try
        {
          // Each row prints once, with its quantity as identical copies.
          Format.IdenticalCopiesOfLabel = printNum;
          Format.PrintOut(0, 0);
        }
        catch (Exception)
        {
          audioPlay(false);
          Alert("BarTender调用失败", false, "旺店通WMS");
          continue;
        }
        // The record is inserted only when PrintOut succeeded, since the catch above skips the row.
        // A failed print does not add to the printed totals.
        DB.Exec("barcode_print_record_insert", warehouseId, ownerId, specId, printNum);
        //更新已打印数量
        if (barcodePrintedNum.ContainsKey(specId))
        {
          // For example, 10 printed earlier plus 4 now gives 14.
          barcodePrintedNum[specId] = barcodePrintedNum[specId] + printNum;
        }
        else
        {
          barcodePrintedNum[specId] = printNum;
        }
      }
      // Stores the updated map back so the caller's args carry the new totals.
      args["printed_num"] = barcodePrintedNum;
      OnUpdateTotal("all");
    }
    //计算总数
    private void OnUpdateTotal(string type)
    {
      switch (type)
      {
        case "reset":
          //重置计算
          Q("#goods_count").SetValue(0);
          break;
        case "all":
          //全计算
          decimal total = 0;
          // The selector skips the header and filter rows, leaving only goods rows.
          ForEach
          (
            (element) =>
            {
              total += element.Q("[field=num]").GetValue().ToDecimal();
            },
            "#goods_list >tr:not(.header):not(.lv_filter)"
          );
          Q("#goods_count").SetValue(total);
          break;
        case "delete":
          //计算删除明细
          decimal count = Q("#goods_count").GetValue().ToDecimal(0);
          decimal deleteCount = 0;
          ForEach
          (
            (element) =>
            {
              deleteCount += element.Q("[field=num]").GetValue().ToDecimal();
            },
            "#goods_list > tr:checked"
          );
          Q("#goods_count").SetValue(count - deleteCount);
          break;
      }
    }
  }
}
