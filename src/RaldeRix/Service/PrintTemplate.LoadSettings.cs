/*
 * Looks up a print template's stored settings row by id, resets the table lists, and copies page
 * size, orientation, single-page flag, margins, padding and clip from its JSON into instance
 * fields, passing lengths through himetric, then returns the parsed object.
 */
using System.Collections.Generic;
using RaldeRix.Model;
using System.Runtime.InteropServices;
using Htmlayout;
using CommonUtil;
using HtmlAgilityPack;
using System.Xml.XPath;
using RaldeRix;

namespace RaldeRix.Service
{
    /// <summary>
    /// 打印模板
    /// </summary>
    public partial class PrintTemplate
    {
        /// <summary>
        /// 加载打印模板设置
        /// </summary>
        private dynamic LoadSettings(int id)
        {
            Row r = DB.Row("cfg_print_template_get", id);
            if (r == null)
            {
                throw new AlertException("模板不存在");
            }

            // Fresh lists on every load, so tables from an earlier template never carry over.
            tables = new List<TableInfo>();
            fgTables = new List<TableInfo>();

            dynamic o = JSON.Parse((string)r["json"]);
            docWidth = (short)himetric(o["width"]);
            docHeight = (short)himetric(o["height"]);
            // An absent key counts as false, because In is checked before the value is read.
            landscape = "orient".In((object)o) && ToBool(o["orient"]);
            isSinglePage = "single_page".In((object)o) && ToBool(o["single_page"]);
            // One "margin" key sets all four sides and ignores the per-side keys; otherwise only
            // the sides present change, and the rest keep their earlier values.
            if ("margin".In((object)o)) 
            {                
                docMargin.left = docMargin.top = docMargin.right = docMargin.bottom = himetric(o["margin"]); 
            }
            else
            {
                if ("margin_left".In((object)o)) docMargin.left = himetric(o["margin_left"]);
                if ("margin_top".In((object)o)) docMargin.top = himetric(o["margin_top"]);
                if ("margin_right".In((object)o)) docMargin.right = himetric(o["margin_right"]);
                if ("margin_bottom".In((object)o)) docMargin.bottom = himetric(o["margin_bottom"]);
            }

            // Padding follows the same rule as margin.
            if ("padding".In((object)o))
            {
                int v = himetric(o["padding"]);
                docPadding.left = docPadding.top = docPadding.right = docPadding.bottom = v;
            }
            else
            {
                if ("padding_left".In((object)o)) docPadding.left = himetric(o["padding_left"]);
                if ("padding_top".In((object)o)) docPadding.top = himetric(o["padding_top"]);
                if ("padding_right".In((object)o)) docPadding.right = himetric(o["padding_right"]);
                if ("padding_bottom".In((object)o)) docPadding.bottom = himetric(o["padding_bottom"]);
            }

            // Clip can only be switched on here; false or absent leaves an earlier true unchanged.
            if ("clip".In((object)o) && ToBool(o["clip"])) clip = true;

            templateId = id;
            return o;
        }
    }
}
