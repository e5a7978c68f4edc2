/*
 * Edits the list of position types, which are stored as flag rows of class POSITION_TYPE. The
 * table is bound from cfg_warehouse_position_type, and new rows are cloned from a template row.
 * Save returns at once when the container has no "changed" attribute. Otherwise it writes only the
 * rows matching tr[changed], updating rows that have a rec_id and inserting the rest.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using Util = CommonUtil;

namespace RaldeRix.Control
{
	[Window(View = "setting/basic/position/position_type.html", Title = "货位类型", Style = Style.WS_OVERLAPPED, Width = 400, Height = 450)]
	class GoodsPositionTypeWindow : BaseWindow<int>
	{
		public GoodsPositionTypeWindow()
		{
		}

		protected override void OnLoad()
		{
			Load(false);
		}

		[Click("#btn_new")]
		void OnClickNew()
		{
			Element tmp = this.Q("#position_type_temp > tr").Clone();
			this.Q("#position_type").Append(tmp).SetAttr("changed", string.Empty);
		}

		[ButtonStateChanged("#sel_disable")]
		void OnSelDisabled()
		{
			// The checkbox decides whether disabled types are included when the table is rebound.
			bool showDisabled = (bool)Q("#sel_disable").Value;
			Load(showDisabled);
		}

		void Load(bool showDisabled)
		{
			Q("#position_type").DbBind("cfg_warehouse_position_type", new object[]{showDisabled});
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
			if (!Validate(null, true))
			{
				return;
			}

			Element container = this.Q("#position_type");

			if (!container.AttrExists("changed"))
			{
				EndDialog(IDOK);
				return;
			}

			string error=string.Empty;
			try
			{
				container.ForEach((e) =>
				{
					int rec_id = e.AttrInt("rec_id", 0);
					// Inputs marked not_update or not_insert are left out. The style columns are
					// then forced to blank or zero, so every saved type has no styling.
					Dictionary<string, object> dict = e.Inputs("[field]:not([not_update]):not([not_insert])");
					dict["bg_color"] = string.Empty;
					dict["font_color"] = string.Empty;
					dict["font_name"] = string.Empty;
					dict["is_underline"] = 0;
					dict["is_italic"] = 0;
					dict["is_bold"] = 0;
					string positionType = e.Field("position_type").GetValue().ToString();
					dict["flag_name"] = positionType;

					// Returning from the lambda skips only this row, so rows with an empty name
					// are ignored, not rejected.
					if (string.IsNullOrEmpty(positionType))
					{
						return;
					}

					if (rec_id > 0)
					{
						//停用的时候需要检查该货位类型是否正在使用
						bool isDisabled = e.Field("is_disabled").GetValue().ToBool();
						if (isDisabled)
						{
							// The type can be disabled only if the cfg_position_type_disabled
							// count is 0.
							Row row = DB.Row("cfg_position_type_disabled", rec_id);
							if (row["disabled"].ToInteger() > 0)
							{
								error = "类型：" + positionType + " 有货位使用，不能停用";
								// This return also leaves only this row: ForEach goes on with the
								// other rows, and error keeps the last message.
								return;
							}
						}

						dict["flag_id"] = rec_id;
						DB.Exec("cfg_flags_update", dict);
					}
					else
					{
						dict["flag_class"] = (int)FlagClass.POSITION_TYPE;
						DB.Exec("cfg_flags_insert", dict);
						// Inserting a flag clears the cached cfg_flags_get_all result. The style
						// cache is cleared only after the loop succeeds.
						Cache.RemoveSQL("cfg_flags_get_all");
					}
				}, "tr[changed]");
			}
			catch (Exception ex)
			{
				// Any exception during the loop is reported as a duplicate type name.
				ShowException(ex, "货位类型不能重复");
				return;
			}

			if (!string.IsNullOrEmpty(error))
			{
				Alert(error);
				return;
			}

			Cache.RemoveSQL("cfg_flags_style");
			EndDialog(IDOK);
		}
	}
}
