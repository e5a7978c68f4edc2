/*
 * Collects a list of values for the caller, either typed into the #src_tids box or taken from one
 * column of a spreadsheet file. OnImportExcel drives a spreadsheet application through late-bound
 * COM, lets the user pick a header column in ExcelFieldSelectWindow, and writes that column's
 * values into the box, joined by the separator chosen in the tids_separator field. OnSave reads
 * the box back, stores the raw text, the separator index and a split list in the shared args
 * dictionary, and closes with result 1. Both methods treat the separator value as a 1-based index
 * into the same five-entry array.
 */
using CommonUtil;
using Htmlayout;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaldeRix.Control
{
    [Window(View = "common/import_excel_column.html", Title = "导入数据", Width = 800, Height = 600, Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class ExcelColumnImportWindow : BaseWindow<Dictionary<string, object>>
    {
        public ExcelColumnImportWindow() : base() { }
        protected override void OnLoad()
        {
            // An optional "title" argument replaces the caption set by the Window attribute.
            if (args.ContainsKey("title"))
            {
                SetTitle(args["title"].ToString());
            }
        }
        [Click("#btn_save")]
        void OnSave()
        {
            var group = this.Q("[field='tids_separator']").GetValue();
            var src_tids = this.Q("#src_tids").GetValue();
            // Nothing entered, or only blanks, is rejected.
            if (src_tids == null || src_tids.ToString().Trim() == "")
            {
                this.Alert("请输入数据", false, "仓储管理系统");
                return;
            }
            args["separator_index"] = group;
            args["src_tids"] = src_tids;
            // The callers that filter by the entered values read them as a list: split by the
            // chosen separator (as OnImportExcel joins them) and by line, blanks dropped.
            string[] separators = { string.Empty, "\n", " ", ",", ";" };
            // group is 1-based. With 4 the separators are ",", "\r" and "\n", so "a, b\r\nc" gives
            // a, b and c. With 1 the empty entry is filtered out and only line breaks split.
            args["params_list"] = src_tids.ToString().Split(new[] { separators[group.ToInteger() - 1], "\r", "\n" }.Where(x => x.Length > 0).ToArray(), StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).Cast<object>().ToList();
            this.EndDialog(1);
        }

        [Click("#btn_import_excel")]
        void OnImportExcel()
        {
            var filename = CommonUtil.Utils.GetOpenFile(this.Hwnd(true), "xls,xlsx,csv|XLS;*.xls;XLSX;*.xlsx;CSV;*.csv;|");
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }

            // ProgIDs are tried in order, and the first one that yields an object is used.
            var progids = new string[]{"new:Excel.Application","new:et.Application","new:ket.Application"};
            dynamic theapp = null;
            for (int i = 0; i < progids.Length; i++)
            {
                dynamic app =  CommonUtil.DynamicScriptObject.CreateObject(progids[i]);
                if (app != null)
                {
                    theapp = app;
                    break;
                }
            }
            if (theapp == null)
            {
                this.Alert("访问Excel失败,请检查Excel是否正确安装", false, "仓储管理系统");
                return;
            }
            // If setting DisplayAlerts throws, the failure is ignored and the import continues.
            try
            {
                theapp.DisplayAlerts = false;
            }
            catch (Exception)
            {
            }
            theapp.Visible = false;
            // The workbook is opened read-only, with UpdateLinks set to 0.
            theapp.Workbooks.Open(filename, 0, true);
            var rowCount = theapp.ActiveSheet.UsedRange.Rows.Count;
            var columnCount = theapp.ActiveSheet.UsedRange.Columns.Count;
            dynamic theshell = theapp.Cells;
            List<object> options = new List<object>();
            //import excel title
            int column=1;
            while (column <= columnCount)
            {
                // Row 1 is read as the header row. Each non-empty header becomes a [column number,
                // header text] pair, so the picked column's number comes back in arg["value"].
                var cell = theshell.Item[1, column];
                if (cell != null && cell.Value != null)
                {
                    options.Add(new object[]{column,cell.Value});
                }
                column++;
            }
            if (options.Count == 0)
            {
                this.Alert("表头为空，请检查EXCEL格式！", false, "仓储管理系统");
                theapp.Quit();
                return;
            }
            //select column
            Dictionary<string, object> arg = new Dictionary<string, object>() { { "field", args["column_name"] }, { "options", options } };
            // Any result other than 1 means the user cancelled, so the application is shut down
            // before returning.
            if (DoModal<ExcelFieldSelectWindow, Dictionary<string, object>>(null, arg) != 1)
            {
                theapp.Call("Quit");
                return;
            }
            var columnIndex = arg["value"].ToInteger();
            // import select colum
            List<string> vs = new List<string>();
            // Data starts on row 2, below the header row.
            var row = 2;
            while (row <= rowCount)
            {
                var de=theshell.Item[row, columnIndex];
                if (de != null && de.Value != null)
                {
                    string tidtxt = de.Value.ToString().Trim();
                    // A cell whose trimmed text is longer than 500 characters stops the scan, and
                    // that cell and every row below it are left out.
                    if (tidtxt.Length > 500)
                    {
                        this.Alert("单号超过500,超过部分忽略!", false, "仓储管理系统");
                        break;
                    }
                    vs.Add(tidtxt);
                }
                row++;
            }
            theapp.Quit();
            string[] splitChars = { string.Empty, "\n", " ", ",", ";" };
            // Index 1 maps to the empty string, so with it the values are joined with nothing
            // between them.
            var index = this.Q("[field='tids_separator']").IntegerValue;
            this.Q("#src_tids").SetValue(string.Join(splitChars[(index - 1)], vs), true);
        }
    }
}
