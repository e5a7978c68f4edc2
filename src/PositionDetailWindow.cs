/*
 * Adds or edits one warehouse position. The args key positionId, when nonzero, selects edit mode.
 * For a new position, warehouseId and zoneId are passed to the insert instead. Disabling a
 * position that still holds goods is refused.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using Util = CommonUtil;

namespace RaldeRix.Control
{
	[Window(View = "setting/basic/position/position_detail.html", Title = "货位设置", Style = Style.WS_OVERLAPPED, Width = 400, Height = 250)]
	class PositionDetailWindow : BaseWindow<Dictionary<string, object>>
	{
		public PositionDetailWindow()
		{
		}

		protected override void OnLoad()
		{
			// The type options are loaded in both add and edit mode.
			Q("#position_type").DbBindSelect("cfg_warehouse_position_type",false);
			if (args.ContainsKey("positionId") && args["positionId"].ToInteger() != 0)
			{
				Q("#position_detail").Bind("cfg_warehouse_position_get", args["positionId"]);
			}
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
			if (!Validate(null, true))
			{
				return;
			}

			Dictionary<string, object> argument = args;

			try
			{
				if (args.ContainsKey("positionId") && argument["positionId"].ToInteger() != 0)
				{
					// Unlike the zone editor, this check runs on every save while the box is
					// checked, not only when it changes.
					bool isDisabled = Q("[field='is_disabled']").GetValue().ToBool();

					if (isDisabled)
					{
						Row row = DB.Row("stock_spec_position_get_by_position_id", argument["positionId"]);
						// Only a positive num blocks the save. A missing row or zero stock lets it
						// go ahead.
						if (row != null && row["num"].ToDecimal() > 0)
						{
							Alert("该货位上存在货品，不能停用");
							return;
						}
					}

					Q("#position_detail").DbUpdate("cfg_warehouse_position_update", new Dictionary<string, object> { { "position_id", argument["positionId"] } });
				}
				else
				{
					// Insert mode requires the warehouseId and zoneId keys in args.
					Q("#position_detail").DbInsert("cfg_warehouse_position_insert", new Dictionary<string, object> { { "warehouse_id", argument["warehouseId"] }, { "zone_id", argument["zoneId"] } });
				}
			}
			catch (DbException ex)
			{
				// A duplicate position number keeps the dialog open and puts focus on position_no.
				ShowException(ex, new Dictionary<string, string> { { "UK_cfg_shelf_position_no", "货位编码已经存在!" } });
				Q("[field='position_no']").SetState(ElementState.STATE_FOCUS);
				return;
			}
			Alert("保存成功！");
			EndDialog(IDOK);
		}
	}
}
