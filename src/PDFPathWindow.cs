/*
 * Stores the default PDF directory under the pdf_dir config key, falling back to the user's
 * application data folder when unset. GetPdfSaveFilePath is static, so other code can get the
 * output folder without opening this window.
 */
using System;

using RaldeRix.Model;
using Htmlayout;
using System.IO;

namespace RaldeRix.Control
{
    //PDF 文件默认路径设置窗口
    [Window(View = "setting/local/pdf_path.html", Title = "PDF 文件默认路径设置", Style = Style.WS_DLGFRAME, Width = 450, Height = 150)]
    class PDFPathWindow : BaseWindow<object>
    {
        //构造方法
        public PDFPathWindow()
        {
        }

        protected override void OnLoad()
        {
            string pdfDir = LDB.Cfg.Get("pdf_dir", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            Q("#path").SetValue(pdfDir);
        }

        //保存
        [Click("#btn_save")]
        private void OnClickSave()
        {
            string pdfDir = (string)(Q("#path").GetValue());
            // Rejects a null or empty path before it is saved.
            if(pdfDir == null || pdfDir == "")
            {
                Alert("请选择正确的文件路径！");
                return ;
            }
            LDB.Cfg.Set("pdf_dir", pdfDir);
            this.EndDialog(IDOK);
        }
        public static string GetPdfSaveFilePath()
        {
            string _filePath = LDB.Cfg.Get("pdf_dir", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // PDFs go into a WmsPdfPrint subfolder created on demand, so a configured C:\Out
            // yields C:\Out\WmsPdfPrint.
            _filePath = _filePath + "\\WmsPdfPrint";
            if (!Directory.Exists(_filePath))
            {
                Directory.CreateDirectory(_filePath);
            }
            return _filePath;
        }

    }
}
