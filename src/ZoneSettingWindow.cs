/*
 * Adds or edits one warehouse zone. A nonzero zoneId in args loads the zone and locks its type,
 * warehouse and number. Otherwise warehouseId prefills the warehouse field for a new zone. Save
 * enforces the hot-sale rule and, when the disabled flag changes, refuses the change if the zone
 * still holds stock.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using Util = CommonUtil;

namespace RaldeRix.Control
{
	[Window(View = "setting/basic/position/zone_detail.html", Title = "货区", Style = Style.WS_OVERLAPPED, Width = 500, Height = 450)]
	class ZoneSettingWindow : BaseWindow<Dictionary<string, object>>
	{
		/// <summary>
		/// Holds the disabled state as loaded, so save checks stock only when the user changes it.
		/// </summary>
		private bool gIsDisabled;
		public ZoneSettingWindow()
		{
		}
		protected override void OnLoad()
		{
			if (args.ContainsKey("zoneId") && args["zoneId"].ToInteger() != 0)
			{
				Q("#zone_detail").Bind("cfg_warehouse_zone_get", args["zoneId"]);
				Q("[field='type']").SetState(ElementState.STATE_DISABLED);
				Q("[field='warehouse_id']").SetState(ElementState.STATE_DISABLED);
				Q("[field='zone_no']").SetState(ElementState.STATE_DISABLED);
				gIsDisabled = Q("[field='is_disabled']").GetValue().ToBool();
				// Only type 2 zones may change is_pop. The save alert calls type 2 the picking
				// zone.
				if (Q("[field='type']").IntegerValue != 2)
				{
					Q("[field='is_pop']").SetState(ElementState.STATE_DISABLED);
				}

			}
			else if (args.ContainsKey("warehouseId"))
			{
				Field("warehouse_id").SetValue(args["warehouseId"]);
			}

			// Once is_pop is set it is locked, in both add and edit mode.
			if (Q("[field='is_pop']").BoolValue)
			{
				Q("[field='is_pop']").SetState(ElementState.STATE_DISABLED);
			}
		}

		protected override void OnUnload()
		{
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
			if (!Validate(null, true))
			{
				return;
			}
			Dictionary<string, object> argument = args;

			if (argument == null)
			{
				Alert("请选择仓库");
				return;
			}



			// A hot-sale zone must be type 2, e.g. is_pop set on a type 1 zone is refused.
			if (Q("[field='is_pop']").BoolValue && Q("[field='type']").IntegerValue != 2)
			{
				Alert("只有拣货区可以设置成热卖货区");
				return;
			}

			try
			{
				if (args.ContainsKey("zoneId") && argument["zoneId"].ToInteger() != 0)
				{
					//停用的时候需要检查该货区是否存在货品库存
					bool isDisabled = Q("[field='is_disabled']").GetValue().ToBool();

					// The check runs on a change in either direction, so re-enabling a zone that
					// holds stock is also refused.
					if (isDisabled != gIsDisabled)
					{
						Row row = DB.Row("stock_spec_position_get_zone_by_zone_id", argument["zoneId"]);
						if (row != null && row["num"].ToDecimal() > 0)
						{
							Alert("该货区存放有货品，不能停用");
							return;
						}
					}
					Q("#zone_detail").DbUpdate("cfg_warehouse_zone_update", new Dictionary<string, object> { { "zone_id", argument["zoneId"] } });
				}
				else
				{
					// The insert takes the warehouse only from the form field that OnLoad
					// prefilled.
					Q("#zone_detail").DbInsert("cfg_warehouse_zone_insert");
				}
			}
			catch (DbException ex)
			{
				// A duplicate zone number keeps the dialog open and puts focus on zone_no.
				ShowException(ex, new Dictionary<string, string> { { "UK_cfg_shelflist_shelf_no", "货区编码已经存在!" } });
				Q("[field='zone_no']").SetState(ElementState.STATE_FOCUS);
				return;
			}
			Alert("保存成功！");
			this.EndDialog(IDOK);

		}
	}
}
