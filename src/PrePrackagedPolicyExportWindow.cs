/*
 * Export dialog that lists pre-packaged policies from pre_packaged_policy_export_query, filtered
 * by the flat bar's [qp] inputs, and exports that list view on request. After each bind, every
 * data row's height is set to fit the larger of its goods and position counts.
 */
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;


namespace RaldeRix.Control
{
    [Window(Title = "导出",
        View = "setting/strategy/prepackaged/export_prepackaged.html",
        Style = Style.WS_POPUPWINDOW | Style.WS_DLGFRAME,
        Width = 900, Height = 600)]
    public class PrePrackagedPolicyExportWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#pre_packaged_list").Xcall("attach", "pre_packaged_policy_export_query");
            this.OnClickSearch();
        }

        /// <summary>
        /// 导出明细
        /// </summary>
        [Click("#btn_export")]
        void OnExportSpec()
        {
            this.ExportListView("#pre_packaged_list", false);
        }

        //查询
        [Click("#btn_search")]
        void OnClickSearch()
        {
            string para = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#pre_packaged_list").DbBind("pre_packaged_policy_export_query", para);
            Q("#pre_packaged_list").ForEach(element =>
            {
                // The height is 20px per line of the larger count, and a count of 0 still gives
                // 20px. For example, goodscount 3 and positioncount 5 give 100px.
                var rowCount = element.GetData("goodscount", 0) > element.GetData("positioncount", 0) ? element.GetData("goodscount", 0) : element.GetData("positioncount", 0);
                string height = rowCount == 0 ? "20px" : (20 * rowCount) + "px";
                element.SetStyleAttr("height", height);
            }, "tr:not(.header)");
        }
    }
}
