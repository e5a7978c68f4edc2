/*
 * Turns a record's show_mode setting into barcode or image attributes on an element and redraws it
 * when a barcode is chosen.
 */
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;
using ZedGraph;

namespace RaldeRix.Control
{
    partial class PrintTemplateWindow : BaseWindow<Dictionary<string, object>>
    {
        void LoadShowMode(Element e, dynamic o)
        {
            if ("show_mode".In((object)o))
            {
                // A show_mode of 0 leaves the element untouched.
                if ((int)o["show_mode"] != 0) 
                {
                    // Value -1 clears the image attribute and returns early, so no barcode
                    // attributes are set and RefreshBarcode is not called.
                    if ((int)o["show_mode"] == -1)
                    {

                        e.SetAttr("image", "");
                        return;
                    }
                    e.SetAttr("barcode", o["show_mode"]);
                  
                    // Each optional bc_ setting is copied only when its `In` check passes;
                    // otherwise the element keeps its current attribute.
                    if ("bc_notext".In((object)o))
                        e.SetAttr("bc-notext", o["bc_notext"]);
                    if ("bc_height".In((object)o))
                        e.SetAttr("bc-height", o["bc_height"]);
                    if ("bc_scale".In((object)o))
                        e.SetAttr("bc-scale", o["bc_scale"]);
                    if ("bc_small".In((object)o))
                        e.SetAttr("bc-small", o["bc_small"]);
                    
                    
                    if("bc_rotate".In((object)o))
                        e.SetAttr("bc-rotate", o["bc_rotate"]);
                    


                    // Value 58 also adds an empty d2 attribute.
                    if ((int)o["show_mode"] == 58)
                        e.SetAttr("d2", "");
                    // Runs after every attribute is set, so the redraw sees the final values.
                    RefreshBarcode(e);
                }
            }
        }

    }
}
