/*
 * Lists the image files in the directory passed as args["dir"] and hands the chosen file name back
 * through args["name"] in the same dictionary. OnLoad shows the directory in the tip and adds an
 * option to #image_list for each file whose lowercased name ends in .jpg, .gif or .png. The OK
 * button or a double-click on an option stores the checked name and closes with IDOK. Clicking the
 * tip opens the directory in the shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// 选择背景图
    /// </summary>
    [Window(View = "setting/print/bg_img_select.html", Title = "选择背景图", Width = 800, Height = 600)]
    class BgImageSelectWindow : BaseWindow<Dictionary<string, string>>
    {
        public BgImageSelectWindow()
        {

        }

        protected override void OnLoad()
        {
            this.Q("#tip span").SetText(this.args["dir"]);
            Element list = this.Q("#image_list");
            DirectoryInfo root = new DirectoryInfo(this.args["dir"]);
            // DirectoryNotFoundException derives from IOException, so a missing directory leaves
            // the list empty and raises no error.
            try
            {
                foreach (FileInfo file in root.GetFiles())
                {
                    // Only the last four characters of the lowercased name are compared, so a name
                    // like "a.PNG" matches but a four-letter extension does not.
                    switch (file.Name.ToLower().Right(4))
                    {

                        case ".jpg":
                        case ".gif":
                        case ".png":
                            list.Append(new Element("option",file.Name), true);
                            break;
                    }
                }
            }
            catch (IOException )
            {
                
                
            }   
        }

        [Click("#btn_ok"), Event(Code = 1, Cmd = (uint)MouseEvents.MOUSE_DCLICK, Target = "#image_list > option")]
        void OnClickSave()
        {
            Element selection = this.Q("#image_list > option:checked");
            if (selection == null)
            {
                this.Alert("请选择图片",false,"旺店通WMS");
                return;
            }
            // The caller reads the result from the same dictionary it passed in, under the "name"
            // key.
            this.args["name"] = selection.GetText();
            this.EndDialog(IDOK);
        }

        [Click("#tip span")]
        void OnOpenDir()
        {
            try
            {
                // Any failure to open the directory is ignored.
                Utils.ShellExec(this.args["dir"]);
            }
            catch (Exception)
            {
            }            
        }

    }
}
