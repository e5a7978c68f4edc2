/*
 * Builds a print template's page from a parsed JSON template object. LoadDoc empties the body and
 * the #template holder, applies fonts and an optional background image, then lays out each node
 * through LoadSprite. LoadTemplate fetches a template's JSON by id from the database, or takes an
 * already parsed object, and lays its nodes into a named block under #template.
 */
using System;
using System.Runtime.CompilerServices;
using RaldeRix.Model;
using CommonUtil;
using RaldeRix.Control;

namespace RaldeRix.Service
{
    public partial class PrintTemplate
    {
        void LoadDoc(dynamic obj, bool showBgImg)
        {
            body.Clear(true);

            dom.Q("#template").Clear(true);

            body.SetAttr("single", isSinglePage ? String.Empty : null, true);

            LoadFont(body, obj);

            // The background is used only when the object has an image key whose value converts to
            // true; bgImg keeps the result whether or not showBgImg applies it now.
            if ("image".In((object)obj) && ToBool(obj["image"]))
            {
                string path = Session.GetAppDir() + @"images\express\" + obj["image"];
                                
                bgImg = "url(file://" + Uri.EscapeDataString(path) + ")";
            }
            else
                bgImg = null;

            if (showBgImg && bgImg != null)
                body.SetStyleAttr("background-image", bgImg, true);


            foreach (dynamic node in obj["nodes"])
            {
                // PageBlock nodes go to the document from GetFgDoc with fgTables when one is
                // returned, and fall back to body and tables otherwise.
                if (node["field"] == "PageBlock")
                {
                    Htmlayout.Element fg = GetFgDoc();

                    if (fg != null)
                        LoadSprite(fg, node, fg, fgTables);
                    else
                        LoadSprite(body, node, body, tables);
                }
                else
                    LoadSprite(body, node, body, tables);
            }
        }

        void LoadTemplate(string name, int templateId)
        {
            var row = DB.Row("cfg_print_template_get", templateId);

            // A missing row stops loading with an alert exception before any JSON is parsed.
            if (row == null)
                throw new Htmlayout.AlertException("模板不存在");

            dynamic obj = JSON.Parse((string)row["json"]);

            LoadTemplate(name, obj);
        }

        /// <summary>
        /// Lays the template's nodes out in a block named name under #template rather than in the
        /// page body; LoadDoc clears #template, so these blocks last until the next LoadDoc.
        /// </summary>
        void LoadTemplate(string name, dynamic obj)
        {
            Htmlayout.Element tpl = new Htmlayout.Element("div").SetAttr("name", name);
            dom.Q("#template").Append(tpl);

            LoadFont(tpl, obj);

            foreach (dynamic node in obj["nodes"])
                LoadSprite(tpl, node, tpl, tables);
        }
    }
}
