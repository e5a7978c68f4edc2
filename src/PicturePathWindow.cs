/*
 * Sets the default folder for goods images. OnLoad shows the folder currently held by
 * ImageService. Save rejects an empty path and passes the path to ImageService.SetImageDir; if
 * that returns false, the folder is reported as unwritable and the dialog stays open.
 */
using System;
using Htmlayout;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// 图片路径设置
    /// </summary>
    [Window(View = "setting/local/picture_path.html", Title = "货品图片默认路径设置", Width = 450, Height = 150)]
    class PicturePathWindow : BaseWindow<Object>
    {
        public PicturePathWindow()
        {

        }

        protected override void OnLoad()
        {
            this.Q("#path").SetValue(ImageService.GetImageDir(),true);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            string path = (String)this.Q("#path").GetValue();
            if (String.IsNullOrEmpty(path))
            {
                this.Alert("请选择正确的图片路径！",false,"旺店通WMS");
                return;
            }

            if (!ImageService.SetImageDir(path))
            {
                this.Alert("该目录不可写，请选择其它目录",false,"旺店通WMS");
                return;
            }

            this.EndDialog(IDOK);
        }

        
    }
}
