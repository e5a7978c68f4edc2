/*
 * Lists the logistics fees payable for a date range, with a totals strip bound from a separate sum
 * query that uses the same query string. On load the range runs from the first of the current
 * month to the session date, and a search runs. Cancelling stages the selected ids, runs the
 * cancel procedure, refreshes the list and totals, and then lists any failed rows.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    #region 应付物流资费
	/// <summary>
	/// 应付物流资费
	/// </summary>
	[Window(View = "statistic/accounting/logistics_pay.html", Title = "应付物流资费", Style = Style.WS_OVERLAPPEDWINDOW, Width = 1024, Height = 768)]
	public class LogisticsPayWindow : BaseWindow<Object>
	{
		protected override void OnLoad()
		{
			DateTime now = DateTime.Now;
			// Subtracting Day minus 1 days gives the first of the month, e.g. on the 17th, 16 days
			// back is the 1st; the end date comes from Session.Now rather than the local clock.
			DateTime firstDay = now.AddDays(1 - now.Day);
			String start_date = firstDay.ToString("yyyy-MM-dd");
			String end_date = Session.Now.ToString("yyyy-MM-dd");
			Q("#start_date").SetValue(start_date, true).SetAttr("defval", start_date, true);
			Q("#end_date").SetValue(end_date, true).SetAttr("defval", end_date, true);
			OnClickSearch();

		}
		/// <summary>
		/// 点击查询
		/// </summary>
		[Click("#btn_search")]
		private void OnClickSearch()
		{
			String query_param = this.ToQueryParam(".flat_bar", "[qp]");
			Q("#logistics_list").DbPageBind("stockout_logistics_order_fee", query_param);
			// The totals use the same query string as the list, so they cover the same filtered
			// rows.
			Row row = DB.Row("stockout_logistics_order_fee_sum", query_param);
			Q("#total_info").Bind(row);
		}
		/// <summary>
		/// 右键菜单调用
		/// </summary>
		/// <param name="e"></param>
		[UpdatePopupUI("#ctx_postage_list")]
		void OnInitPopupMenu(Element e)
		{
			//先重置取消菜单的状态
			S("#mnu_postage_cancel").SetState(0, ElementState.STATE_DISABLED);
			// After the reset, the cancel item is disabled again only if the first checked row has
			// status 1, so the state from a previous popup does not carry over.
			Element row = Q("#logistics_list > tr:checked");
			if (row == null) return;
			Int32 status = row.GetData("status", 0).ToInteger();
			if (status == 1)
			{
				S("#mnu_postage_cancel").SetState(ElementState.STATE_DISABLED);
			}
		}
		/// <summary>
		/// 取消或删除物流单
		/// </summary>
		[Command("#mnu_postage_cancel")]
		[Click("#btn_cencal")]
		void OnClickCancelLogistics()
		{
			//判断是否选择
			List<Int64> recIds = Q("#logistics_list").SelectedRowsId();
			if (recIds.Count == 0)
			{
				Alert("请选择要处理的行");
				return;
			}
			if (!Confirm("确定取消该物流单吗?")) return;
			//选择的物流单
			DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(recIds));
			RowSet rs = DB.Rows("stockout_logistics_order_cancel");
			// Refreshing comes before the failure list, so the list and totals already reflect the
			// cancels that succeeded.
			RefreshSelectedLogisticsOrder();
			if (rs.Count > 0)
			{
				//如果失败的记录集大于0  调用列表弹框
				ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "取消物流单失败列表",
					Key = "rec_id",
					Head = new TupleList() { { "logistics_no", "物流单编号" }, { "title", "摘要" }, { "error", "错误原因" } },
					Rows = rs
				});
			}
		}
		/// <summary>
		/// 刷新列表
		/// </summary>
		void RefreshSelectedLogisticsOrder()
		{
			//刷新列表
			Q("#logistics_list").Xcall("refresh");
			//刷新总计信息
			String query_param = this.ToQueryParam(".flat_bar", "[qp]");
			Row row = DB.Row("stockout_logistics_order_fee_sum", query_param);
			Q("#total_info").Bind(row);
		}

	}
    #endregion
}
