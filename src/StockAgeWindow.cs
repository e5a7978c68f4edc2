/*
 * Shows the stock age report: on load it reads six goods spec property labels from configuration,
 * attaches them to the list with the query name, then searches. Search checks the age range before
 * binding the paged list.
 */
using RaldeRix.Model;
using CommonUtil;
using System.Collections.Generic;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "statistic/sta_stock/stock_age.html", Title = "库龄分析表", Style = Style.WS_POPUP, Width = 900, Height = 700)]
    class StockAgeWindow : BaseWindow<object>
    {
        private Dictionary<string, string> specCustHeaders;

        protected override void OnLoad()
        {
            specCustHeaders = new Dictionary<string, string>();
            // Keys prop1 to prop6 map to the config entries goods_spec_prop1 to goods_spec_prop6.
            for (var i = 1; i <= 6; i++)
            {
                specCustHeaders["prop" + i] = Cache.GetCfg("goods_spec_prop" + i);
            }

            Q("#stock_age_list").Xcall("attach2", "stock_age_query", specCustHeaders);
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            specCustHeaders = null;
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            int ageFrom = Q("#age_from").IntegerValue;
            int ageTo = Q("#age_to").IntegerValue;
            // A from value above the to value, for example 30 to 10, is rejected; equal values
            // pass.
            if (ageFrom > ageTo)
            {
                Alert("库龄天数筛选条件输入有误！");
                return;
            }
            var filter = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_age_list").DbPageBind("stock_age_query", filter);
        }
    }
}
