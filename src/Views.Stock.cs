/*
 * A scanning screen that gathers sales orders found by logistics or order number into a list,
 * while totalling goods quantities per spec in a second list. Each scan looks up the matching
 * orders and checks each one separately. An order is rejected if its logistics type differs from
 * the reference, it is already listed or cancelled, or sync_status is 0; a sync_status of 1 or 2
 * passes only when forced scanning is configured. Each accepted order adds its stockout detail
 * quantities to the per-spec totals. Deleting and clearing must keep sum in step with the order
 * list.
 */
using System;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
	#region 扫描物流单WIN
	[Window(View = "stock_out/stockout_sales/scan_logistics.html", Title = "扫描物流单", Style = Style.WS_OVERLAPPEDWINDOW, Width = 1024, Height = 768)]
	public class ScanLogisticsWindow : BaseWindow<Object>
	{
		/// <summary>
		/// Counts the orders accepted so far; while it is 0, each scanned row resets
		/// logistics_type, so it must return to 0 whenever the list is emptied.
		/// </summary>
		private int sum = 0;//扫描物流的总个数  和实货总数  都包括在此次订单里面
		private int isForced = 0;//配置项的值
		/// <summary>
		/// Logistics type of the first accepted order; later orders must match it.
		/// </summary>
		private String logistics_type = String.Empty;  

		protected override void OnLoad()
		{
			// Read only here, so a changed setting takes effect when the window is next loaded.
			isForced = DB.Cfg.Get("allow_force_scan_logistics", 0);
			if (LDB.Cfg.Get("scan_logistics_show_goods", 0).ToBool())
			{
				showGoodsList();
			}
			//设置文本焦点   延时10毫秒执行
			Window.SetTimeout(() =>
			{
				Q("#logistics_no").SetState(ElementState.STATE_FOCUS, 0, true);
			}, 10);

		}

		/// <summary>
		/// 点击录入完成
		/// </summary>
		[Click("#btn_input_logistics_no")]
		void OnInputCompleteEnter()
		{
			String logistics_no = Q("#logistics_no").GetText();
			if (String.IsNullOrEmpty(logistics_no))
			{
				Alert("物流单号或者订单号不能为空!");
				Q("#logistics_no").SetState(ElementState.STATE_FOCUS, 0, true);
				return;
			}
			RowSet rows = DB.Rows("sales_trade_scan_logistics", logistics_no);
			var ct = rows.Count;
			if (ct == 0)
			{
				Alert("输入的物流单号或者订单号不存在!");
				Q("#logistics_no").SetValue(String.Empty, true);
				Q("#logistics_no").SetState(ElementState.STATE_FOCUS, 0, true);
				return;
			} 
			if (ct > 1)
			{
				Alert("扫描结果有多条订单请注意确认!");
			}
			// The input is cleared and refocused before the rows are checked, so the next scan can
			// start even if every row is rejected.
			Q("#logistics_no").SetValue(String.Empty, true);
			Q("#logistics_no").SetState(ElementState.STATE_FOCUS, 0, true);

			foreach (Row r in rows)
			{
				// Until an order is accepted, each row sets the reference type, so the first
				// accepted row fixes it for the session.
				if (sum == 0)
				{
					logistics_type = r["logistics_type"].ToString();
				}
				String row_logistics_type = r["logistics_type"].ToString();

				if (logistics_type != row_logistics_type)
				{
					Alert("订单: " + r["trade_no"] + " 与列表中订单物流类别不一致!");
					continue;
				}

				Object trade_id = r["trade_id"];
				int countFlag = 0;
				//判断 列表里面是否已经存在订单
				Q("#logistics_order_list").ForEach((Element element) =>
				{
					if (trade_id.ToInteger() == element.GetData("trade_id", 0).ToInteger())
					{
						countFlag++;
					}

				}, "tr:not(.header)");

				//如果已经存在 给出提示  结束本次循环   如果不存在 插入到列表中
				if (countFlag > 0)
				{
					Alert("订单: " + r["trade_no"] + " 已在列表中!");
					continue;
				}

				//取消的订单不长插入
				if (r["trade_status"].ToInteger() == 5)
				{
					Alert("订单: " + r["trade_no"] + " 已经取消!");
					continue;
				}

				//如果订单未回传  不允许插入
				if (r["sync_status"].ToInteger() == 0)
				{
					// sync_status 0 is always rejected; 1 and 2 are rejected only when
					// allow_force_scan_logistics is 0.
					Alert("订单: " + r["trade_no"] + " 未回传!");
					continue;
				}
				//如果 回传未成功  只能强制回传之后才能被允许
				if (r["sync_status"].ToInteger() == 1 && isForced == 0)
				{
					Alert("订单: " + r["trade_no"] + " 等待回传!");
					continue;
				}
				if (r["sync_status"].ToInteger() == 2 && isForced == 0)
				{
					Alert("订单: " + r["trade_no"] + " 回传失败!");
					continue;
				}
				//插入到列表中
				Element newRow = Q(".template > tr").Clone();
				newRow.AppendTo(Q("#logistics_order_list"), true);
				newRow.Bind(r, "", "sales_trade_scan_logistics");

				sum++;
				//累计总数
				Q("#logistics_order_count").SetValue(sum, true);

				Object stockout_id = r["stockout_id"];

				// Each detail line either adds a goods row tagged data-spec_id or adds to an
				// existing row's num, e.g. 2 plus 3.5 gives 5.5, written to four decimals.
				RowSet rowset = DB.Rows("stockout_order_detail_getinfo", stockout_id);
				Element template_spec_info = Q("#goods_info_temp > tr");
				Element spec_list = Q("#goods_info");
				foreach (Row item_r in rowset)
				{
					Int32 spec_id = (int) item_r["spec_id"];
					Element spec_num_list_ele = Q(String.Format("#goods_info > tr[data-spec_id={0}]",spec_id));
					if (spec_num_list_ele == null)
					{
						//插入
						Element newRow1 = template_spec_info.Clone();
						newRow1.AppendTo(spec_list, true).Bind(item_r).SetAttr("data-spec_id", item_r["spec_id"]);
					}
					else
					{
						//总数累加
						Element num = spec_num_list_ele.Field("num");
						decimal spec_num = num.GetValue().ToDecimal() + item_r["num"].ToDecimal();
						//保留4位小数，去零
						num.SetValue(spec_num.ToString(4),true);
					}

				}
			}

		}
		/// <summary>
		/// 清空重置  物流单明细和货品统计列表
		/// </summary>
		[Click("#btn_cleanup")]
		void OnClickCleanUp()
		{
			//提示是否清空
			if (!Confirm("确定要清空此次的物流统计信息？"))
			{
				return;
			}

			// The lists and sum are reset together; a non-zero sum would keep the old logistics
			// type as the reference.
			Q("#logistics_order_list").ListViewClear();
			sum = 0;
			Q("#logistics_order_count").SetValue(0, true);
			Q("#goods_info").ListViewClear();
		}

		/// <summary>
		/// 切换是否显示货品统计按钮 
		/// </summary>
		//复选框状态发生了改变
		[ButtonStateChanged("#chk_show_goods")]
		void OnShowGoodsListChange(Element e)
		{
			// The stored setting is the negation of the checkbox value at the time of the change.
			LDB.Cfg["scan_logistics_show_goods"] = !e.GetValue().ToBool();
		}
		//显示货品统计
		void showGoodsList()
		{
			// Called only from OnLoad: if the checkbox reads true, it is set to false and the
			// goods panel is displayed.
			if (Q("#chk_show_goods").GetValue().ToBool())
			{
				Q("#chk_show_goods").SetValue(false, true);
				Q("#div_goods_info").SetStyleAttr("display", "block", true);
			}
		}

		/// <summary>
		/// 删除物流
		/// </summary>
		[Click("#btn_delete")]
		void OnClickDelete()
		{
			Element list = Q("#logistics_order_list");
			Element elementCheck = list.Q("tr:checked");
			if (elementCheck == null)
			{
				Alert("请选择要删除的物流信息");
				return;
			}

			if (!Confirm("确定要删除选定的物流信息吗？"))
			{
				return;
			}
			// For each checked order, its detail quantities are subtracted from the per-spec
			// totals, and a spec whose total reaches exactly 0 loses its row, e.g. 5 minus 5.
			// Orders are only marked with a deleting attribute during the pass and destroyed
			// afterwards, so the pass does not remove rows from the list it is walking.
			int count = 0;
			//遍历要删除的列表信息
			list.ForEach(element =>
			{
				//订单id
				int stockoutId = element.GetData("stockout_id", 0);
				RowSet rowset = DB.Rows("stockout_order_detail_getinfo", stockoutId);
				foreach (Row item_r in rowset)
				{
					Int32 spec_id = (int)item_r["spec_id"];
					Element spec_num_list_ele = Q(String.Format("#goods_info > tr[data-spec_id={0}]", spec_id));
					if (spec_num_list_ele != null)
					{
						//总数扣减
						Element num = spec_num_list_ele.Field("num");
						decimal spec_num = num.GetValue().ToDecimal() - item_r["num"].ToDecimal();

						//如果当前货品的统计总数不为0 继续保存更新
						if (!spec_num.Equals(0))
							//保留4位小数，去零
							num.SetValue(spec_num.ToString(4), true);
						else
						{
							//当前货品的统计总数s为0 删除该行
							spec_num_list_ele.Destroy();
						}
					}
				}

				element.SetAttr("deleting", String.Empty, true);
				count++;

			}, "tr:not(.header):checked");
			//扫描物流个数
			sum -= count;
			// sum drops by the number of removed orders, so the count matches the rows left.
			Q("#logistics_order_count").SetValue(sum, true);
			list.S("tr[deleting]").Destroy();
			//刷新列表
			list.Xcall("refresh");
		}



		/// <summary>
		/// 导出物流信息列表
		/// </summary>
		[Click("#btn_export")]
		void OnClickExport()
		{
			ExportListView("#logistics_order_list", true);

		}

		/// <summary>
		/// 导出货品统计列表
		/// </summary>
		[Click("#btn_export_goods")]
		void OnClickExportGoods()
		{
			ExportListView("#goods_info", true);

		}
	}
	#endregion
}
