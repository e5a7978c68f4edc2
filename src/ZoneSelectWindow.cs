/*
 * Dialog for picking a zone from a paged list searched from the .flat_bar [qp] fields. Optional
 * type and warehouse_id args pre-fill the filters, and a given warehouse filter is locked. When
 * single is set, the menu command or a double-click writes the checked zone's id, warehouse,
 * number and name back into args and ends with 1.
 */
using System.Collections.Generic;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/zone_alarm/zone_select.html", Title = "选择货区", Width = 900, Height = 600, Style = Style.WS_THICKFRAME)]
    class ZoneSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            if (args.ContainsKey("type"))
            {
                Q("[qp='type']").SetValue(args["type"]);
            }

            if (args.ContainsKey("warehouse_id"))
            {
                // The warehouse filter is disabled so the user cannot change it, and keep_qp is
                // set on it as well.
                Q("[qp='warehouse_id']").SetValue(args["warehouse_id"]).SetState(ElementState.STATE_DISABLED).SetAttr("keep_qp", string.Empty);
            }
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#zone_list").DbPageBind("cfg_warehouse_zone_query", qp);
        }

        [Command("#mnu_select"), DblClickTR("#zone_list")]
        void OnSave()
        {
            // Without single, the command does nothing and the dialog stays open.
            if (args.ContainsKey("single"))
            {
                // The double-click path always has a row, but the menu command may not.
                Element e = Q("#zone_list>tr:checked");
                if (e == null)
                {
                    return;
                }
                args["zone_id"] = e.RecId();
                args["warehouse_id"] = e.GetData("warehouse_id",0);
                args["zone_no"] = e.GetData("zone_no",string.Empty);
                args["zone_name"] = e.Field("name").StringValue;
                EndDialog(1);
            }
        }

    }
}
