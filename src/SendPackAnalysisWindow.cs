/*
 * Shipped-package analysis in which the user picks grouping fields and data fields, and the window
 * reshapes the result table to match. On load it shows the origin-owner filter only when
 * virtual_owner_manage is on and presets the consign range to today from 00:00:00 to 23:59:59. The
 * search builds a bitmask of the chosen fields from their sqlid attributes. It rebuilds the header
 * and template rows, binds sta_send_packager_analysis with the mask and the filter conditions,
 * then appends a totals row summing each data column. Export writes #trade_list out.
 */
using System;
using System.Collections.Generic;//提供泛型集合定义
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 发货包裹分析窗口
    /// </summary>
    [Window(View = "statistic/sta_advance/send_package.html",
    Title = "发货包裹分析", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN,
    Width = 1024, Height = 768)]
    public class SendPackAnalysisWindow : BaseWindow<object>
    {
        public SendPackAnalysisWindow()
        {

        }

        /// <summary>
        /// 窗口加载事件方法
        /// </summary>

        protected override void OnLoad()
        {
            //如果开启虚拟平台授权 显示货主专属仓
            bool virtualOwner = DB.Cfg.Get("virtual_owner_manage", false);
            // The owner filter's parent is made visible only here; the query handler skips any
            // group field whose parent is hidden, so with this setting off that field never enters
            // the grouping.
            if (virtualOwner)
                Q("[qp='origin_owner_id']").Parent.SetStyleAttr("display", "block", true);

            //设置弹框的默认发货时间为当天00：00：00 ~ 23：59：59
            var nowDate = DateTime.Now;
            var begintime = new DateTime(nowDate.Year, nowDate.Month, nowDate.Day, 0, 0, 0);
            // The format string fixes the time part, so the text is always that day at 00:00:00
            // whatever the DateTime holds; it is also stored as defval.
            Q("#consign_from").SetValue(begintime.ToString("yyyy-MM-dd 00:00:00"), true);
            Q("#consign_from").SetAttr("defval", begintime.ToString("yyyy-MM-dd 00:00:00"), true);
            var endtime = new DateTime(nowDate.Year, nowDate.Month, nowDate.Day, 23, 59, 59);
            Q("#consign_to").SetValue(endtime.ToString("yyyy-MM-dd 23:59:59"), true);
            Q("#consign_to").SetAttr("defval", endtime.ToString("yyyy-MM-dd 23:59:59"), true);
        }

        /// <summary>
        /// 查询事件方法
        /// </summary>
        [Click("#btn_search")]
        private void OnClickQuery()
        {
            // Each selected field sets one bit: sqlid n sets bit n-1, so sqlids 1 and 3 give
            // binary 101, which is 5.
            var mask = 0;
            List<Element> arrGroup = new List<Element>();
            List<Element> arrData = new List<Element>();
            var numberSelGroup = 0;
            var numberSelData = 0;

            ForEach((element) =>
            {
                // Group fields inside a hidden container are left out of both the mask and the
                // columns.
                if (element.Parent.StyleAttr("display") == "none")
                    return;
                int idx = element.AttrInt("sqlid", 0).ToInteger();
                mask |= 1 << (idx - 1);
                arrGroup.Add(element);
                numberSelGroup++;
            }, "#field_search_group [qp]");

            ForEach((element) =>
            {
                int idx = element.AttrInt("sqlid", 0).ToInteger();
                mask |= 1 << (idx - 1);
                arrData.Add(element);
                numberSelData++;
            }, "#field_search_data [qp]");

            // At least one group field and at least one data field are required; otherwise the
            // query is not run.
            if (numberSelGroup <= 0 || numberSelData <= 0)
            {
                Alert("请选择要查询的字段", false, "旺店通WMS");
                return;
            }
            //构造表头和选择表
            var eleTr = Q("table.temp > tr");
            // The template row in table.temp and the header of #trade_list are rebuilt in the same
            // column order, group fields first and then data fields; the totals loop depends on
            // this order.
            eleTr.Clear();
            var eleTrT = Q("#trade_list>tr.header");
            eleTrT.Clear();
            foreach (var element in arrGroup)
            {
                string qp = element.Attr("qp");
                string text = element.GetText();
                Element eleTd3 = new Element("td", text);
                eleTd3.SetAttr("hf", qp);
                eleTrT.Append(eleTd3);

                Element eleTd2 = new Element("td", text);
                eleTd2.SetAttr("field", qp);
                // Only group columns carry group_by in the template row; data columns get just
                // field.
                eleTd2.SetAttr("group_by", string.Empty);
                eleTr.Append(eleTd2);
            }

            foreach (var element in arrData)
            {
                string qp = element.Attr("qp");
                string text = element.GetText();
                Element eleTd3 = new Element("td", text);
                eleTd3.SetAttr("hf", qp);
                eleTrT.Append(eleTd3);

                Element eleTd2 = new Element("td", text);
                eleTd2.SetAttr("field", qp);
                eleTr.Append(eleTd2);
            }
            string condition = ToQueryParam(".flat_bar", "[qp]");
            using (DB.Protect(false, 180000))
            {
                Q("#trade_list").DbBind("sta_send_packager_analysis",mask, condition);
            }

            Element node = Q("#trade_list");

            // cc counts the children of #trade_list, including the header row at index 0, which is
            // why the totals loop starts at 1.
            var cc = node.ChildrenCount;
            var qq = numberSelGroup + numberSelData;
            //构造最后一行合计
            Element tr_count = eleTr.Clone();
            tr_count.Q("td:first-child").SetText("合计");
            decimal[] array = new decimal[numberSelData];
            for (int i = 1; i < cc; i++)
            {
                var tr = node.Child(i);
                // With 2 group fields and 3 data fields, qq is 5, and cells 2, 3 and 4 of each row
                // add into array[0], array[1] and array[2].
                for (int j = numberSelGroup; j < qq; j++)
                {
                    // A cell showing 无权限 overwrites the running total with its own parsed value
                    // instead of adding to it.
                    if (tr.Child(j).GetText() != "无权限")
                    {
                        array[j - numberSelGroup] += tr.Child(j).GetValue().ToDecimal();
                    }
                    else
                    {
                        array[j - numberSelGroup] = tr.Child(j).GetValue().ToDecimal();
                    }
                }
            }
            for (int i = numberSelGroup; i < qq; i++)
                tr_count.Child(i).SetText(array[i - numberSelGroup].ToString());
            // Group cells from index 1 on are blanked, while index 0 keeps the 合计 label; with a
            // single group field nothing is blanked.
            for (int i = 1; i < numberSelGroup; i++)
                tr_count.Child(i).SetText(string.Empty);

            // The totals row is appended after binding, so it becomes the last row of the list.
            Q("#trade_list").Append(tr_count);
        }

        /// <summary>
        /// 点击执行函数
        /// </summary>
        [Click("#btn_export")]
        private void OnClickBtnExport()
        {
            ExportListView("#trade_list", true);
        }
    }
}
