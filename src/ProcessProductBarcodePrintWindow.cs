/*
 * Prints finished-product barcode labels through BarTender automation. On load it opens the
 * voice-prompt sounds and fills the template dropdown from BarTender's label formats. It then
 * restores the saved printer and template and, when a list of ids is passed, loads the matching
 * goods rows from the database into a table cloned from a template row. Editing counts, deleting
 * rows or applying a count to all rows each recompute the total. Printing uses the header cell
 * texts as named substring names and, for each row with a positive print count, copies that row's
 * cell texts into those substrings and prints that many copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Htmlayout;
using Object = System.Object;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
[Window(View = "goods/goods_process/process_product_barcode_print.html",
        Title = "成品条码打印", Width = 1024, Height = 768,
        Style = Style.WS_MINIMIZEBOX|Style.WS_MAXIMIZEBOX|
                Style.WS_THICKFRAME|
                Style.WS_OVERLAPPED |
                Style.WS_SYSMENU |
                Style.WS_VISIBLE)]
public class ProcessProductBarcodePrintWindow : BaseWindow<List<long>>
{
    /// <summary>
    /// Null when loading the WAV files failed, and PlayAudio checks for that before playing.
    /// </summary>
    private WaveOut audio;
    /// <summary>
    /// Sounds play only while this is true; it is read from and saved to the local config.
    /// </summary>
    private bool openVoicePrompt;

    protected override void OnLoad()
    {
        LoadVoice();
        openVoicePrompt = LDB.Cfg.Get("process_barcode_print_open_voice", false);
        // The template options are filled before the saved template value is applied, so that
        // value can select an option that now exists.
        OnLoadPrintTemplate();
        Q("#printer_list").SetValue(LDB.Cfg.Get("cfg_process_barcode_print_printer", string.Empty), true);
        Q("#print_template").SetValue(LDB.Cfg.Get("cfg_process_barcode_print_template", string.Empty), true);

        // args holds the goods ids whose rows are loaded into the table.
        if (args != null) GetGoodsInfo(args);
    }

    private void LoadVoice()
    {
        try
        {
            audio = new WaveOut();
            // Sounds are loaded under the single-character keys 's', 'f' and 'n', and are played
            // later by the matching string name.
            audio.Load('s', "/wav/success.wav");
            audio.Load('f', "/wav/fail.wav");
            audio.Load('n', "/wav/normal.wav");
            audio.Open();
        }
        catch (Exception)
        {
            // With audio cleared, later PlayAudio calls do nothing instead of touching a failed
            // player.
            audio = null;
            Alert("打开WAV文件失败", false, "仓储助手");
        }
    }

    protected override void OnUnload()
    {
        if (audio != null) audio.Close();
        openVoicePrompt = false;
    }

    private void audioPlay(bool status)
    {
        if (status) PlayAudio("s");
        else PlayAudio("f");
    }

    private void PlayAudio(string name)
    {
        // Plays nothing while prompts are off or the sounds failed to load, and a playback error
        // only raises an alert.
        if (openVoicePrompt && audio != null)
        {
            try
            {
                audio.Play(name, true);
            }
            catch (Exception)
            {
                Alert("打开WAV文件失败，请检查声卡驱动", false, "仓储助手");
            }
        }
    }



    private void OnLoadPrintTemplate()
    {
        dynamic app=DynamicScriptObject.GetObject("BarTender.Application");
        // Returning here happens before Clear, so the dropdown keeps whatever options it already
        // had.
        if (app == null)
        {
            audioPlay(false);
            Alert("无法连接到BarTender!", false, "仓储助手");
            return;
        }
        var template = Q("#print_template");
        var templateOption = template.Q("popup");
        templateOption.Clear();

        dynamic formats = app.Formats;
        dynamic count = formats.Count;
        // The loop is 1-based and each option's value is that index, which OnClickPrint later
        // passes back to GetFormat.
        for (int n = 1; n <= count; n++)
        {
            dynamic LFormat = formats.GetFormat(n);
            // Add the names of all existing label formats to the
            // dropdown list
            Element option = new Element("option", LFormat.Title);
            option.SetAttr("value",n);
            templateOption.Append(option);
        }

        // Selects the first format by default when any exist, and OnLoad then overrides it with
        // the saved template.
        if(templateOption.ChildrenCount!=0)  template.SetValue(1, true);
    }


    private void ShowErrMsg(string message, bool status)
    {
        // A true status plays the success sound only, while a false status plays the fail sound
        // and shows the message as an alert.
        bool success = true;
        if (!status) PlayAudio("f");
        else if (status == success)  PlayAudio("s");
        if (!status) Alert(message, false, "仓储助手");

    }



    private void GetGoodsInfo(List<long> ids)
    {
        // The ids are packed by DB.ImportArray and passed as the single parameter of the named
        // query.
        var idsStr = DB.ImportArray(ids);
        var tbl = DB.Rows(@"process_barcode_print_get_goods_info", idsStr);

        var tbody = Q("#product_list");
        var template = Q("#product_list_template > tr");
        foreach (var row in tbl)
        {
            var newTr = template.Clone();
            tbody.Append(newTr);

            // Each cloned row is bound to its data row by rec_id, and its print_count edit is set
            // from the row's print_count as an integer.
            newTr.Bind(row, "rec_id", "process_barcode_print_get_goods_info").
                Field("print_count").SetValue(row["print_count"].ToInteger(), true);
        }


        RefreshTotalPrintCount();
    }


    [SelectChanged("#printer_list")]
    void OnPrinterChange(Element e)
    {
        LDB.Cfg["cfg_process_barcode_print_printer"] = e.GetValue();
    }

    [SelectChanged("#print_template")]
    void OnTemplateChange(Element e)
    {
        LDB.Cfg["cfg_process_barcode_print_template"] = e.GetValue();
    }

    [Click("#btn_refresh")]
    void OnClickRefreshPrintTemplate()
    {
        OnLoadPrintTemplate();
    }

    [Click("#open_voice")]
    void OnClickChgVoicePrompt()
    {
        openVoicePrompt = Q("#open_voice_prompt").BoolValue;
        LDB.Cfg["process_barcode_print_open_voice"] = openVoicePrompt;
    }

    [Click("#btn_delete")]
    [DblClickTR("#product_list")]
    void OnDeleteGoods()
    {
        // Only checked data rows are targets, because the header row is excluded from the
        // selector.
        var rowSelected = Q("#product_list > tr:not(.header):checked");
        if (rowSelected == null)
        {
            ShowErrMsg("请选择需要删除的货品！", false);
            return;
        }

        Q("#product_list > tr:not(.header):checked").Destroy();
        RefreshTotalPrintCount();
    }

    [EditValueChanged("[field='print_count']")]
    private void OnEditPrintCountChange()
    {
        RefreshTotalPrintCount();
    }

    private void RefreshTotalPrintCount()
    {
        var totalCount = 0;
        var tbody = Q("#product_list");
        // Child 0 is the header row, so more than one child means there are data rows. For
        // example, rows with counts 2, 0 and 5 give a total of 7.
        if (tbody.ChildrenCount > 1)
            tbody.ForEach(element =>
            {
                totalCount += element.Q("[field='print_count']").IntegerValue;
            }, " tr:not(.header)");

        Q("#total_num").SetValue(totalCount,true);
    }

    [Click("#btn_apply_to_all")]
    void OnApplyToAll()
    {
        var printNum = Q("#print_num").GetValue();
        // An empty or zero count is rejected, while a value such as "3" sets every row's count
        // edit to 3.
        if ((printNum == null) || printNum.ToInteger() == 0)
        {
            ShowErrMsg("填写正确的打印数量", false);
            return;
        }
        S("#product_list edit[field='print_count']").SetValue(printNum.ToDecimal(), true);
        RefreshTotalPrintCount();
    }

    [Click("#btn_apply_total_num_to_all")]
    void OnClickBatchChgPrintCount()
    {
        var printNum = 0; 
        Q("#product_list").ForEach(element =>
            {
                // Each row's print count becomes that row's num field.
                printNum = element.Field("num").IntegerValue;
                element.Q("[field='print_count']").SetValue(printNum, true);
            }, " tr:not(.header)");
    
        RefreshTotalPrintCount();

        ShowErrMsg("修改成功！", true);
    }


    [Click("#btn_print")]
    void OnClickPrint(Element e)
    {
        var printer = Q("#printer_list").GetValue();
        if (printer == null)
        {
            ShowErrMsg("请选择打印机！", false);
            return;
        }

        var templateId = Q("#print_template").GetValue();
        if (templateId == null)
        {
            ShowErrMsg("请选择打印模板！", false);
            return;
        }

        var tbody = Q("#product_list");
        var tcount = tbody.ChildrenCount;
        // Fewer than two children means only the header row is present.
        if (tcount < 2)
        {
            ShowErrMsg("请添加一条需要打印的货品！", false);
            return;
        }

        dynamic app = DynamicScriptObject.GetObject("BarTender.Application");
        if (app == null)
        {
            ShowErrMsg("请打开BarTender条码打印软件！", false);
            return;
        }

        // bFormat is assigned only inside the try, and the catch returns, so it is set for the
        // rest of the method.
        dynamic bFormat;
        try
        {
            dynamic formats = app.Formats;
            bFormat = formats.GetFormat(templateId.ToInteger());
            dynamic printSetup = bFormat.PrintSetup;
            printSetup.Printer = printer.ToString();
            bFormat.UseDatabase = 0;
        }
        catch (Exception)
        {
            ShowErrMsg("BarTender调用失败！", false);
            return;
        }
        if (!Confirm("确认打印条码？","提示"))
            return;

        // Cell 0 is skipped in both the header and the data rows, so columnNameList[j-1] is the
        // header text of cell j. For example, header cells [check, code, name] give [code, name],
        // and a row's cell 2 text goes to substring "name".
        var column = tbody.Child(0);
        var columnNameList = new List<string>();
        for (int j = 1; j < column.ChildrenCount; j++)
        {
            columnNameList.Add(column.Child(j).GetText());
        }

        for (var i = 1; i < tcount; i++)
        {
            var tr = tbody.Child(i);
            var printNum = tr.Q("[field='print_count']").IntegerValue;
            if (printNum < 1)
                continue;

            for (int j = 1; j < tr.ChildrenCount; j++)
            {
                var value = tr.Child(j).GetText();
                try
                {
                    // A cell whose substring cannot be set is skipped, and the remaining cells are
                    // still tried.
                    bFormat.SetNamedSubStringValue(columnNameList[j-1],value);
                }
                catch (Exception)
                {
                    continue;
                }
            }

            try
            {
                // Each row prints with printNum identical copies, and a failure shows an alert but
                // the loop continues with later rows.
                bFormat.IdenticalCopiesOfLabel = printNum;   //打印份数
                bFormat.PrintOut(0, 0);                    //立即打印
            }
            catch (Exception)
            {
                ShowErrMsg("BarTender调用失败", false);
            }
        }
    }



}
}
