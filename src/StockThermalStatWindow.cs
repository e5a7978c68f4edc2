/*
 * Shows a paged list of logistics counts filtered by the inputs under .flat_bar that carry the qp
 * attribute. On load, the cfg_logistics_num_query query is attached to the list and a first search
 * runs. The search button then rebinds the list with the current filter values.
 */
using Htmlayout;
using RaldeRix.Model;
using System.Windows.Forms;
using System.Windows;

namespace RaldeRix.Control
{    
    /// <summary>
    /// 热敏统计弹窗
    /// </summary>
    [Window(View = "stock_out/stockout_sales/stockout_eorder/stock_thermal_stat.html",
          Title = "热敏单量统计", Style = Style.WS_SIZABLE_DLG, Width = 1024, Height = 768)]
    public class StockThermalStatWindow : BaseWindow<object>
    {
        public StockThermalStatWindow() 
        {
        }
        protected override void OnLoad()
        {
            // The query is attached before the first search below binds the list.
            Q("#thermal_logistics_list").Xcall("attach", "cfg_logistics_num_query");
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            string qp = this.ToQueryParam(".flat_bar", "[qp]");          
            Q("#thermal_logistics_list").DbPageBind("cfg_logistics_num_query", qp);
        }        
    }
}
