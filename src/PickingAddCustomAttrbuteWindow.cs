/*
 * Lets the user choose three custom attribute values for a set of picking records and save them in
 * one step: OnLoad labels and fills the three selects and preselects the values passed in args,
 * and OnSave stages args["ids"] before applying the values.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
	[Window(View = "stock_out/stockout_sales/picking_print_add_custom_attribute.html", Title = "添加自定义属性", Style = Style.WS_POPUPWINDOW | Style.WS_THICKFRAME, Width = 400, Height = 180)]
	class PickingAddCustomAttrbuteWindow : BaseWindow<Dictionary<string, object>>
	{
		public PickingAddCustomAttrbuteWindow()
		{
		}

		protected override void OnLoad()
		{
			for(int i = 1; i <= 3; i++)
            {
				Q("#prop" + i).SetText(Cache.GetCfg("pick_prop" + i), true);
				// Each select gets its own type code: i = 1, 2, 3 gives 111, 112, 113.
				Q("#sel_prop" + i).DbBindSelect("cfg_custom_prop_abled_get_by_type", 110 + i);
				// args must hold prop1 to prop3, or the dictionary indexer throws.
				Q("#sel_prop" + i).SetValue(args["prop" + i].ToString(), true);
			}
		}

		[Click("#btn_save")]
		void OnSave()
        {
			string prop1 = Q("#sel_prop1").StringValue;
			string prop2 = Q("#sel_prop2").StringValue;
			string prop3 = Q("#sel_prop3").StringValue;
			// Each value is checked against 255 characters before any database work, so a long
			// value changes nothing.
			if(prop1.Length > 255 || prop2.Length > 255 || prop3.Length > 255)
            {
				Alert("输入的数据太长！");
				return;
			}
			try
			{
				// The ids are staged first because the next call passes only the three values.
				DB.Exec("sys_import_tmp", JSON.Stringify((List<long>)args["ids"]));
				DB.Exec("pick_print_add_custom_attribute", prop1, prop2, prop3);
				Alert("设置成功！");
				EndDialog(IDOK);
			}
			catch(DbException e)
			{
				Alert(e.Message);
			}
		}

		[Click("#btn_cancel")]
		void OnClickAdd()
        {
			EndDialog(IDOK);
		}
	}
}
