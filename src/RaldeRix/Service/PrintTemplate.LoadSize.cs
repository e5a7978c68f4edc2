/*
 * Copies optional width and height entries from a dynamic template object onto an Htmlayout
 * element's style, passing the "max-intrinsic" and "min-intrinsic" keywords through unchanged and
 * treating any other value as millimetres.
 */
using Htmlayout;
using fastJSON;
using CommonUtil;

namespace RaldeRix.Service
{
    public partial class PrintTemplate
    {
         private void LoadSize(Htmlayout.Element e, dynamic o)
         {
             // When In returns false for "width", no width style is set here.
             if(ExtensionMethods.In("width", (object)o)) 
                 {
                     if (o["width"] == "max-intrinsic")
                     {
                         e.SetStyleAttr("width", o["width"]);
                     }
                     else if (o["width"] == "min-intrinsic")
                     {
                         e.SetStyleAttr("width", o["width"]);
                     }
                     else
                     {
                         // Any non-keyword value gets a millimetre suffix, so a width of 50
                         // becomes "50mm".
                         e.SetStyleAttr("width", o["width"] + "mm");
                     }
                 }
             if(ExtensionMethods.In("height", (object)o)) 
                 {
                     if (o["height"] == "max-intrinsic")
                     {
                         e.SetStyleAttr("height", o["height"]);
                     }
                     else if (o["height"] == "min-intrinsic")
                     {
                         e.SetStyleAttr("height", o["height"]);
                     }
                     else
                     {
                         // Height follows the same rule as width, so a height of 20 becomes
                         // "20mm".
                         e.SetStyleAttr("height", o["height"] + "mm");
                     }
                 }
         }
    }
}
