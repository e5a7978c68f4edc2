/*
 * Moves font and border settings from a dynamic source object onto a layout element. Most keys go
 * through the LoadStyle helpers, some with a converter for the raw value, and a few keys are set
 * directly as element attributes.
 */
#define COPYTABLE
#define HTML_TABLE_FOR_PRINT

using System;
using System.ServiceProcess;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows;
using CommonUtil;
using System.IO.Ports;
using System.IO.Compression;
using System.Dynamic;
using Htmlayout;

namespace RaldeRix.Service
{
    public partial class PrintTemplate
    {
        private void LoadFont(Element e, dynamic o)
        {
            // The family value is wrapped in double quotes, so Arial becomes "Arial".
            LoadStyleRaw( e, o, "font_family", (Func<object, string>)( val => "\"" + val + "\"" ) );
            LoadStyle( e, o, "font_size" );
            LoadStyleRaw( e, o, "font_weight" );
            LoadStyleRaw( e, o, "color" );

            // Boolean flags become keywords: true gives underline here and italic below, otherwise
            // none.
            LoadStyleRaw( e, o, "text_decoration", (Func<object, string>)( val => val.ToBool() ? "underline" : "none" ) );
            LoadStyleRaw( e, o, "font_style", (Func<object, string>)( val => val.ToBool() ? "italic" : "none" ) );

            // text_align is set as an attribute, not through the style helpers, and only when the
            // key exists.
            if( "text_align".In( (object)o ) )
                e.SetAttr( "text_align", o["text_align"] );

            LoadStyleRaw( e, o, "vertical_align" );
        }

        private void LoadBorder(Element e, dynamic o)
        {
            // A bstyle of "none" leaves the attribute unset.
            if( "bstyle".In( (object)o ) && o["bstyle"] != "none" )
            {
                e.SetAttr( "bstyle", o["bstyle"] );
            } 
            LoadStyleRaw( e, o, "border_width" );
        }
    }
}
