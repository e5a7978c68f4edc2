/*
 * Runs the bill-of-materials list window. It fills the paged #bom_list from the filter bar, and
 * when a row is checked it fills the material or product detail tab. Edit, disable, enable and
 * produce actions all act on the checked row and then rebind that row or refresh the whole list.
 * Batch production takes every checked row, but only if they share one owner and none is disabled.
 * Import and export go through a list control and a separate window.
 */
using System;
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using Cache = RaldeRix.Model.Cache;

namespace RaldeRix.Control
{
	[Window(View = "goods/goods_process/bom_process.html", Title = "物料清单",
		Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME,
		Width = 1024, Height = 768)]
	public class BomProcessWindow : BaseWindow<Object>
	{

		protected override void OnLoad()
		{
			// Both detail lists are attached to the same detail procedure that OnBindTab later
			// binds, with a 0 or 1 type argument.
			Q("#material_list").Xcall("attach", "goods_bom_get_detail");
			Q("#product_list").Xcall("attach", "goods_bom_get_detail");
			// Runs the query once on open so the list is not empty before the first search click.
			OnClickSearch();
		}


		[Click("#btn_search")]
		private void OnClickSearch()
		{
			// Gathers the [qp]-marked inputs inside .flat_bar into the query parameter string for
			// the paged query.
			string qp = ToQueryParam(".flat_bar", "[qp]");
			Q("#bom_list").DbPageBind("goods_bom_query", qp);
		}

		/// <summary>
		/// 按名称搜索
		/// </summary>
		[MouseClick("#btn_search_by_bom_names")]
		private void OnSearchByMore(Element e)
		{
			// Both values stay empty unless the clicking element is the bom-names button, so any
			// other id would send an empty column name and an empty flag key.
			string columnName = String.Empty;
			string more = String.Empty;
			string id = e.Attr("id");
			if (id.Equals("btn_search_by_bom_names"))
			{
				columnName = "清单名称";
				more = "more_bom_names";
			}
			var param = new Dictionary<string, object>();
			param["column_name"] = columnName;
			string qp;
			// The list picked in the import dialog comes back in param under params_list. It is
			// staged with sys_import_tmp before the query, which runs with the extra flag
			// more_bom_names = 1.
			if (DoModal<ExcelColumnImportWindow, Dictionary<string, object>>(null, param) == 1)
			{
				DB.Exec("sys_import_tmp", JSON.Stringify(param["params_list"]));
				qp = ToQueryParam(".flat_bar", new Dictionary<string, object> { { more, 1 } }, "[qp]");
				Q("#bom_list").DbPageBind("goods_bom_query", qp);
				return;
			}
		}

		/// <summary>
		/// 新建
		/// </summary>
		[Click("#btn_new")]
		private void OnClickNew()
		{
			var param = new Dictionary<string, Object>();
			// type 0 tells the edit window to create. OnMidify passes 1 along with the row's
			// fields.
			param["type"] = 0;
			if (DoModal<BomDetailEditWindow, Dictionary<string, Object>>(null, param) == 1)
			{
				Q("#bom_list").Xcall("refresh");
				return;
			}
		}

		/// <summary>
		/// 修改
		/// </summary>
		[Click("#btn_modify")]
		[Command("#mnu_modify")]
		[DblClickTR("#bom_list")]
		private void OnMidify()
		{
			Element cur = Q("#bom_list > tr:checked");
			if (cur == null)
			{
				Alert("请选择您要修改的物料单！");
				return;
			}
			long bomId = cur.RecId();
			// Starts from the row's own field inputs, leaving out those marked not_update or
			// not_insert, then adds the mode, id, disabled flag and owner.
			var param = cur.Inputs("[field]:not([not_update]):not([not_insert])");
			param["type"] = 1;
			param["bom_id"] = bomId;
			param["is_disabled"] = cur.GetData("is_disabled");
			param["bind_owner_id"] = cur.GetData("owner_id");
			if (DoModal<BomDetailEditWindow, Dictionary<string, Object>>(null, param) == 1)
			{
				// After a successful edit only this row is rebound from goods_bom_get, and rec_id
				// is set again so later RecId calls still find it.
				cur.Bind("goods_bom_get", bomId).SetAttr("rec_id", bomId);
				return;
			}
		}

		/// <summary>
		/// 停用 
		/// </summary>
		[Click("#btn_disable")]
		[Command("#mnu_disabled")]
		private void OnDisabled()
		{
			Element cur = Q("#bom_list > tr:checked");
			if (cur == null)
			{
				Alert("请选择您要停用的物料单！");
				return;
			}
			long bomId = cur.RecId();
			// The first argument picks the action: 1 disables here and 0 enables in OnEnsable.
			// Disable rebinds just the row, while enable refreshes the whole list.
			DB.Exec("goods_bom_disable_or_enable", 1, bomId);
			Alert("停用成功");
			cur.Bind("goods_bom_get", bomId).SetAttr("rec_id", bomId);
		}

		/// <summary>
		/// 恢复 
		/// </summary>
		[Click("#btn_enable")]
		[Command("#mnu_enabled")]
		private void OnEnsable()
		{
			Element cur = Q("#bom_list > tr:checked");
			if (cur == null)
			{
				Alert("请选择您要恢复的物料单！");
				return;
			}
			long bomId = cur.RecId();
			DB.Exec("goods_bom_disable_or_enable", 0, bomId);
			Alert("恢复成功");
			Q("#bom_list").Xcall("refresh");
			return;
		}

		/// <summary>
		/// 生产
		/// </summary>
		[Click("#btn_process")]
		private void OnProcess()
		{
			Element cur = Q("#bom_list > tr:checked");
            if (cur == null)
			{
				Alert("请选择您要生产的物料单！");
				return;
			}
			var param = new Dictionary<string, Object>();

			//物料清单已停用
			if (cur.GetData("is_disabled") == 1)
			{
				Alert("物料单已停用！");
				return;
			}

			param["bomID"] = cur.RecId();
			// processID 0 is passed with the row's id, owner, name, fee and remark to open a new
			// production window.
			param["processID"] = 0;
			param["ownerId"] = cur.GetData("owner_id");
            param["bomName"] = cur.Field("bom_name").StringValue;
            param["bomFee"] = cur.Field("bom_fee").DecimalValue;
            param["bomRemark"] = cur.Field("bom_remark").StringValue;
			DoModal<ProcessNewWindow, Dictionary<string, Object>>(null, param);

		}
		/// <summary>
		/// 批量生产
		/// </summary>
		[MouseClick("#btn_process_more")]
		private void OnClickProcessMore()
		{
			List<long> ids = Q("#bom_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择物料清单！");
				return;
			}
			int ownerId = 0;
			bool ownerFlag = false;
            bool isDisabled = false;
			// Walks only the checked rows. The first nonzero owner becomes the reference, and a
			// different owner sets ownerFlag. The lambda's return skips only that row's disabled
			// check. For example, owners 3, 3, 5 set the flag and the batch is refused.
			Q("#bom_list").ForEach((Element element) =>
			{
				if (ownerId == 0) ownerId = element.GetData("owner_id");
				if (ownerId != element.GetData("owner_id"))
				{
					ownerFlag = true;
					return;
				}
                if (!isDisabled && element.GetData("is_disabled").ToBool())
                {
                    isDisabled = true;
                }
			}, "tr:checked");

			if (ownerFlag)
			{
				Alert("选择的物料清单的货主不一致，不能使用批量生产");
				return;
			}
            if (isDisabled)
            {
                Alert("选择的物料清单中存在停用的清单，不能生产");
                return;
            }

			Dictionary<string, object> para = new Dictionary<string, object>();
			para["owner_id"] = ownerId;
			para["ids"] = ids;
			DoModal<BomMassProductionWindow, Dictionary<string, object>>(null, para);
		}

		[Command("#mnu_producing")]//命令定位生产
		private void OnClickMnuProcess()
		{

			List<long> ids = Q("#bom_list").SelectedRowsId();
			// One selected row uses the single-production path and several use the batch path.
			// With none selected the command does nothing.
			if (ids.Count == 1)
			{
				OnProcess();
				return;
			}
			else if (ids.Count > 1)
			{
				OnClickProcessMore();
				return;
			}
			return;
		}


		/// <summary>
		/// 物料单选择事件
		/// </summary>
		[ClickTR("#bom_list>tr:not(.header)")]
		private void OnClickBomList()
		{
			Element singleSelect = Q("#bom_list > tr:checked");
			if (singleSelect == null)
			{
				return;
			}
			long bomId = singleSelect.RecId();


			// BindTab calls OnBindTab for the tab with the checked row's id.
			BindTab("#bottom_tabs", OnBindTab, bomId);
		}
		[Expanded("#bottom_tabs")]
		private void OnChangeTabs()
		{
			// Re-binding on tab expand fills a tab that was hidden when the row was first clicked.
			OnClickBomList();
		}
		/// <summary>
		/// 子表数据绑定
		/// </summary>
		private void OnBindTab(string name, Element el, long bomId)
		{
			//0.物料清单，1成品清单
			switch (name)
			{
				case "material":
					Q("#material_list").DbBind("goods_bom_get_detail", 0, bomId);
					break;
				case "product":
					Q("#product_list").DbBind("goods_bom_get_detail", 1, bomId);
					break;
			}
		}
		/// <summary>
		/// 导入
		/// </summary>
		[Click("[import_code='goods_bom_process_import'] button")]
		private void OnImport(Element btn)
		{
			object ret = Q("[import_code=goods_bom_process_import]").Xcall("import", 0);
			// The import call returns a dictionary whose error entry is shown. Otherwise it
			// returns a number, where 0 means failure and any other value re-runs the search.
			if (ret is Dictionary<string, object>)
			{
				Alert((string)((Dictionary<string, object>)ret)["error"]);
				return;
			}
			if (ret.ToInteger() == 0)
			{
				Alert("导入失败");
				return;
			}
			else
			{
				OnClickSearch();
			}
		}

		/// <summary>
		/// 导出
		/// </summary>
		[Click("#btn_export")]
		void OnClickBtnExport()
		{
			// Opens the export window by name. Either dialog result simply ends the handler.
			if (DoModal("ExportBomDetailWindow") == 1) return;
		}
	}
}
