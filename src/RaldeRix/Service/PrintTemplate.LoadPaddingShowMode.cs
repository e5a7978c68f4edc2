/*
 * Copies padding and show-mode settings from a dynamic settings object onto a layout element. A
 * combined padding key takes precedence over the four per-side keys. A nonzero show_mode adds a
 * picture child and marks the element as an image (-1) or a barcode with optional barcode
 * attributes.
 */
using Htmlayout;
using CommonUtil;

namespace RaldeRix.Service
{
    public partial class PrintTemplate
    {
        private void LoadPadding(Element e, dynamic o)
        {
            // When LoadOnePadding returns true for the combined key, the per-side keys are not
            // read at all.
            if (LoadOnePadding(e, o, "padding"))
                return;
            LoadOnePadding(e, o, "padding_left");
            LoadOnePadding(e, o, "padding_top");
            LoadOnePadding(e, o, "padding_right");
            LoadOnePadding(e, o, "padding_bottom");
        }

        private void LoadShowMode(Element e, dynamic o)
        {
            if (!"show_mode".In((object)o))
                return;
            int show_mode = (int)o["show_mode"];
            // A show_mode of 0 leaves the element unchanged and adds no picture child.
            if (show_mode == 0)
                return;

            Element pic = new Element("picture");
            // With an "nv" attribute, the picture is appended inside the element's last child
            // instead of the element itself.
            if (e.AttrExists("nv"))
            {
                int x = e.ChildrenCount;
                e.Child(x - 1).Append(pic);
            }
            else
            {
                e.Append(pic);
            }

            if (show_mode == -1)
            {//image
                e.SetAttr("image", string.Empty);
                return;
            }
            // Any value other than 0 and -1 is stored as the barcode attribute, for example
            // show_mode 3 gives barcode="3".
            e.SetAttr("barcode", show_mode);
            if ("bc_notext".In((object)o))
                e.SetAttr("bc-notext", o["bc_notext"]);
            if ("bc_height".In((object)o))
                e.SetAttr("bc-height", o["bc_height"]);
            if ("bc_scale".In((object)o))
                e.SetAttr("bc-scale", o["bc_scale"]);
            if ("bc_small".In((object)o))
                e.SetAttr("bc-small", o["bc_small"]);
            if ("bc_rotate".In((object)o))
                e.SetAttr("bc-rotate", o["bc_rotate"]);
            // Only the presence of the d2 key matters; its value is not read.
            if ("d2".In((object)o))
                e.SetAttr("d2", string.Empty);
        }
    }
}
