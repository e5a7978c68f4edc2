/*
 * Lets the user pick a provider from a paged list, searched by the query-parameter fields of the
 * filter bar. Double-clicking a row writes the picked provider into the shared args under three
 * keys and closes with result 1. The all button also closes with 1 but writes nothing into args.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "common/select_provider.html", Title = "选择供应商", Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
        Width = 800, Height = 600)]
    class ProvidersSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        public ProvidersSelectWindow() : base() { }

        protected override void OnLoad()
        {
            // An opener that passes flag_all hides the all button.
            if(args.ContainsKey("flag_all"))
            {
                Q("#btn_all").SetStyleAttr("display", "none");
            }
            OnSearch();
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            string queryStr = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#provider_list").DbPageBind("purchase_provider_query", queryStr, 1);
        }

        [Click("#btn_all")]
        private void OnClickAll()
        {
            EndDialog(1);
        }

        [DblClickTR("#provider_list")]
        private void OnSave()
        {
            Element e = Q("#provider_list>tr:checked");
            args["provider_id"] = e.RecId();
            // The task form reads the picked object as the other pickers give it.
            args["objectId"] = e.RecId();
            args["objectName"] = e.Field("provider_name").GetValue();
            EndDialog(1);
        }
    }
}
