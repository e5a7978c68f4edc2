/*
 * Copies width and height from a dynamic template object onto an element's style, passing
 * intrinsic sizing keywords through unchanged and treating any other value as millimetres.
 */
using Htmlayout;
using System.CodeDom;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Runtime.CompilerServices;
using CommonUtil;
using Microsoft.CSharp.RuntimeBinder;

namespace RaldeRix.Control
{
    partial class PrintTemplateWindow:BaseWindow<Dictionary<string,object>>
    {
        //加载高度及宽度
        private void LoadSize(Element e, dynamic o)
        {
            if ("width".In((object)o))
            {
                // Only the two intrinsic keywords skip the unit; a value of 50 becomes "50mm".
                if ((string)o["width"] == "max-intrinsic" || (string)o["width"] == "min-intrinsic")
                    e.SetStyleAttr("width", o["width"]);
                else e.SetStyleAttr("width", o["width"] + "mm");
            }
            // Height follows the same rule independently, so either size may be set alone.
            if ("height".In((object)o))
            {
                if ((string)o["height"] == "max-intrinsic" || (string)o["height"] == "min-intrinsic")
                    e.SetStyleAttr("height", o["height"]);
                else e.SetStyleAttr("height", o["height"] + "mm");
            }
        }
    }
}
