/*
 * Shows a detail list whose source and layout depend on the type arg. The list is either paged
 * through one named query, bound in full from the sqls map for export, shown as paged stock
 * warnings, or summarised over imported stockout ids. In that last case the user picks the summary
 * query with a sum-type select. The chosen sum type is stored in local config, read back on the
 * next open and used as the key into the sqls map, so the map needs an entry for every option of
 * that select. With a type above 2 and no stockout_ids, nothing is bound.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
namespace RaldeRix.Control
{
    [Htmlayout.WindowAttribute(View = "common/common_detail.html", Title = "", Width = 1000, Height = 600, Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class CommonDetailWindow : BaseWindow<Dictionary<string,  object>>
    {
        private Dictionary<int,string> sqlDic;
        private string stockoutIds = string.Empty;
        public CommonDetailWindow()
            : base()
        { }
        protected override void OnLoad()
        {
            object ids = args["ids"];
            int type = args["type"].ToInteger();
            object title = args["title"];
            sqlDic = new Dictionary<int, string>();
            // The sqls map must come from the opener. Types 1 and 2 read its key 0.
            sqlDic = (Dictionary<int,string>)args["sqls"];
            //分页显示
            if(type==0)//销售单明细，备货单明细传过来的stockout_ids
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(args["stockout_ids"]));
                Q("#common_list").DbPageBind(args["sql"].ToString());
                Q("#div_sum_type").SetStyleAttr("display", "none");
            }
            else if (type==1) //导出申通、平安列表
            {
                Q("#btn_export").SetStyleAttr("display", "block");
                Q("#common_list").SetAttr("unexportable", string.Empty);
                Q("#common_list").DbBind(sqlDic[0], ids);
                Q("#div_page_show").SetStyleAttr("display", "none");
                Q("#div_sum_type").SetStyleAttr("display", "none");
            }
            else if(type==2)  //库存预警
            {
                Q("#common_list").DbPageBind(sqlDic[0], ids);
                Q("#div_sum_type").SetStyleAttr("display", "none");
            }
            else if (args.ContainsKey("stockout_ids")) //统计查询导出，导出的时候传递过来的stockout_ids
            {
                Q("#btn_export").SetStyleAttr("display", "block");
                Q("#common_list").SetAttr("unexportable", string.Empty);

                int type2 = LDB.Cfg.Get("stock_sales_sum_type", (int)0);
                Q("#sum_type").SetValue(type2);
                // The ids are imported on the server once. The returned string is kept in
                // stockoutIds so that a later sum-type switch can rebind against the same set.
                stockoutIds = DB.ImportArray((List<long>)args["stockout_ids"]);
                Q("#common_list").DbBind(sqlDic[type2], stockoutIds);
                Q("#div_page_show").SetStyleAttr("display", "none");
            }
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            ExportListView("#common_list", true);
        }

        //汇总类型切换
        [SelectChanged("#sum_type")]
        void OnSumTypeChange()
        {
            int type = Q("#sum_type").IntegerValue;
            Q("#common_list").DbBind(sqlDic[type],stockoutIds);
            LDB.Cfg["stock_sales_sum_type"] = type;
        }
    }
}
