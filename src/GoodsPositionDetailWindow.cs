/*
 * Edits one goods-to-position record, where args is the record id (greater than 0 to edit,
 * otherwise a new record). Two picker buttons open modal selection dialogs that return the chosen
 * id in the shared param dictionary. The window then reloads that row from the database and copies
 * its values into the form fields. Save checks the required fields and the picking-zone rule, then
 * updates or inserts.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
	[Window(View = "setting/basic/position/goods_position_detail.html", Title = "货品货位明细", Style = Style.WS_OVERLAPPED, Width = 400, Height = 450)]
	class GoodsPositionDetailWindow : BaseWindow<int>
	{
		public GoodsPositionDetailWindow()
		{
		}

		protected override void OnLoad()
		{
			// With args at 0 or below, the form stays blank and save inserts.
			if (args > 0)
			{
				Q("#goods_position_detail").DbBind("cfg_goods_position_get", args);
			}
		}

		[Click("#btn_sel_spec")]
		void OnClickAddSpec()
		{
			Dictionary<string, object> param = new Dictionary<string, object>();
			param["single"] = 1;
			// After IDOK, the selected spec_id is read back from the same param dictionary.
			if (this.DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, param, null) != IDOK)
			{
				return;
			}

			Row spec = DB.Row("goods_spec_get_by_spec_id", param["spec_id"]);
			if (spec == null)
			{
				Alert("查询货品出错");
				return;
			}

			Q("[field=spec_id]").SetValue(spec["spec_id"]);
			Q("[field=spec_no]").SetValue(spec["spec_no"]);
			Q("[field=owner_id]").SetValue(spec["owner_id"]);
			Q("[field=goods_no]").SetValue(spec["goods_no"]);
			Q("[field=goods_name]").SetValue(spec["goods_name"]);
		}

		[Click("#btn_sel_pos")]
		void OnClickAddPos()
		{
			Dictionary<string, object> param = new Dictionary<string, object>();
			param["all"] = 1;
			if (this.DoModal<PositionSelectWindow, Dictionary<string, object>>(null, param, null) != IDOK)
			{
				return;
			}

			Row position = DB.Row("cfg_warehouse_position_get", param["position_id"]);
			if (position == null)
			{
				Alert("查询货位出错");
				return;
			}

			Q("[field=position_id]").SetValue(position["position_id"]);
			Q("[field=position_no]").SetValue(position["position_no"]);
			Q("[field=warehouse_id]").SetValue(position["warehouse_id"]);
			Q("[field=zone_id]").SetValue(position["zone_id"]);
			// The zone type is copied into the type field, which OnClickSave checks.
			Q("[field=type]").SetValue(position["zone_type"]);
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
			object zoneType = Field("type").GetValue();
			if (string.IsNullOrEmpty(Q("[field='spec_no']").GetValue().ToString()))
			{
				Alert("商家编码不能为空");
				return;
			}
			if (string.IsNullOrEmpty(Q("[field='position_no']").GetValue().ToString()))
			{
				Alert("货位编号不能为空");
				return;
			}

			// Type 2 is the zone type that the alert calls a picking zone: there a position may
			// hold only one spec, so an existing record for the position with another spec_id
			// blocks the save.
			if (zoneType.ToInteger() == 2)
			{
				object positionId = Field("position_id").GetValue();
				string specId = Field("spec_id").GetValue().ToString();
				Row row = DB.Row("cfg_goods_position_select", positionId);
				// No row means the position has no goods record yet. The ids are compared as
				// strings.
				if (row != null && !row["spec_id"].ToString().Equals(specId))
				{
					Alert("拣货区不同货品不能存放在同一货位！");
					return;
				}
			}

			try
			{
				if (args > 0)
				{
					Q("#goods_position_detail").DbUpdate("cfg_goods_position_update", args);
				}
				else
				{
					Q("#goods_position_detail").DbInsert("cfg_goods_position_insert");
				}
			}
			catch (DbException ex)
			{
				// Both unique-index violations are shown as the same duplicate-record message, and
				// the dialog stays open.
				ShowException(ex, new Dictionary<string, string> { { "IX_cfg_goods_position_spec_id", "此货品货位记录已存在！" }, { "IX_cfg_goods_position_position_id_and_spec_id", "此货品货位记录已存在！" } });
				return;
			}
			Alert("添加成功");
			EndDialog(IDOK);
		}
	}
}
