/*
 * Rebuilds the print panel from a template row's JSON settings. It clears the content element,
 * then sets page size, orientation, single-page and clip attributes on the panel, applies margin,
 * padding and font, sets the background picture, and adds one sprite for each entry in "nodes".
 * The content element then becomes the current object, and its style and the scrollbar are
 * refreshed.
 */
#region

using System.Collections.Generic;
using CommonUtil;
using fastJSON;
using Htmlayout;
using RaldeRix;
using Point = System.Drawing.Point;
using RaldeRix.Model;
using RaldeRix.Service;


#endregion

namespace RaldeRix.Control
{
    internal partial class PrintTemplateWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// 加载打印模板
        /// </summary>
        /// <param name="row"></param>
        private void LoadDoc(RaldeRix.Model.Row row)
        {
            Q("#middle .flat_bar").Bind(row, null, null, null);
            dynamic json = CommonUtil.JSON.Parse((string) row["json"]);

            Element content = panel.Q("#content");
            content.Clear(true);
            content.SetStyleAttr(null, null, true);

            // A missing "page" key defaults to 256. Orient and single_page become 1 only when the
            // key is present and ToBool returns true; otherwise they are 0.
            int page = CommonUtil.ExtensionMethods.In("page", (object) json) ? json["page"] : 256;
            int direc = CommonUtil.ExtensionMethods.In("orient", (object) json) && ToBool(json["orient"]) ? 1 : 0;
            int single_page = CommonUtil.ExtensionMethods.In("single_page", (object) json) && ToBool(json["single_page"]) ? 1 : 0;
            int show_clip = (int) json["clip"];
            panel.SetAttr("page", page, true);
            // When orient is 1, width and height swap, so width 210 and height 297 give a panel
            // 297mm wide and 210mm high.
            panel.SetStyleAttr("width", direc != 0 ? json["height"] + "mm" : json["width"] + "mm");
            panel.SetStyleAttr("height", direc != 0 ? json["width"] + "mm" : json["height"] + "mm");
            panel.SetAttr("orient", direc, true);
            panel.SetAttr("single_page", single_page, true);
            panel.SetAttr("clip", show_clip, true);

            Element viewport = panel.Q("#viewport");
            viewport.SetStyleAttr("margin", "0mm", true);
            LoadMargin(viewport, json);

            content.SetStyleAttr("margin", "0mm", true);
            LoadDocPadding(content, json);
            LoadFont(content, json);

            //加载背景图片
            string sprite = "";
            // The image name from the JSON is appended to the images\express folder under the
            // application directory.
            if (CommonUtil.ExtensionMethods.In("image", (object) json) && ToBool(json["image"]))
                sprite = "file://" + Session.GetAppDir() + @"images\express\" + json["image"];
            panel.Q("picture.bg").SetAttr("src", sprite, true);

            //加载节点对象
            foreach (dynamic n in json["nodes"])
                LoadSprite(content, n);

            SetCurObject(content);
            SyncStyle(content);
            UpdateScrollbar();
        }
    }
}
