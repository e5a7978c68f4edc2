/*
 * Generates a batch of warehouse position numbers for one zone from up to four numeric ranges,
 * each with its own separator, all after a common prefix. OnLoad reads the zone and warehouse ids
 * from args and fills the position type list. OnTemplate previews only the first and last number.
 * OnClickSave enumerates every combination of the ranges, sends the numbers as JSON rows to
 * sys_import_tmp, and then calls cfg_warehouse_position_batch_insert with only warehouse, zone and
 * type, so the two calls must run in that order.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using Util = CommonUtil;

namespace RaldeRix.Control
{
	[Window(View = "setting/basic/position/batch_add_position.html", Title = "批量添加货位", Style = Style.WS_OVERLAPPED, Width = 430, Height = 560)]
	class BatchAddPositionWindow : BaseWindow<Dictionary<string, object>>
	{
		/// <summary>
		/// Both ids are set once in OnLoad and used only by OnClickSave.
		/// </summary>
		int zoneId;
		int warehouseId;

		public BatchAddPositionWindow()
		{
		}

		protected override void OnLoad()
		{
			Q("#position_type").DbBindSelect("cfg_warehouse_position_type", false);
			// The zone_id, warehouse_id and zone_no keys must all be present in args.
			zoneId = args["zone_id"].ToInteger();
			warehouseId = args["warehouse_id"].ToInteger();
			string zoneNo = args["zone_no"].ToString();
			// The zone number goes into both the read-only zone display and the prefix box, so by
			// default the prefix is the zone number.
			S("#zone_name,#position_no_pre").SetValue(zoneNo);
		}

		[Click("#btn_template")]
		void OnTemplate()
		{
			string position_no_pre = Q("#position_no_pre").GetValue().ToString();

			string separator1;
			string separator2;
			string separator3;
			string separator4;

			int position_no_len = 0;
			string end_value1 = Q("#edt_end1").GetValue().ToString();
			// The end value's text length sets the pad width for the begin value, e.g. begin "3"
			// with end "120" becomes "003".
			position_no_len = end_value1.Length;
			string begin_value1 = Q("#edt_begin1").GetValue().ToString().PadLeft(position_no_len, '0');
			// When the check finds an empty value, the segment and its separator are dropped from
			// the preview.
			if (string.IsNullOrEmpty(begin_value1) || string.IsNullOrEmpty(end_value1))
			{
				separator1 = string.Empty;
				begin_value1 = string.Empty;
				end_value1 = string.Empty;
			}
			else
				separator1 = Q("#edt_separator1").GetValue().ToString();

			string end_value2 = Q("#edt_end2").GetValue().ToString();
			position_no_len = end_value2.Length;
			string begin_value2 = Q("#edt_begin2").GetValue().ToString().PadLeft(position_no_len, '0');
			if (string.IsNullOrEmpty(begin_value2) || string.IsNullOrEmpty(end_value2))
			{
				separator2 = string.Empty;
				begin_value2 = string.Empty;
				end_value2 = string.Empty;
			}
			else
				separator2 = Q("#edt_separator2").GetValue().ToString();

			string end_value3 = Q("#edt_end3").GetValue().ToString();
			position_no_len = end_value3.Length;
			string begin_value3 = Q("#edt_begin3").GetValue().ToString().PadLeft(position_no_len, '0');
			if (string.IsNullOrEmpty(begin_value3) || string.IsNullOrEmpty(end_value3))
			{
				separator3 = string.Empty;
				begin_value3 = string.Empty;
				end_value3 = string.Empty;
			}
			else
				separator3 = Q("#edt_separator3").GetValue().ToString();

			string end_value4 = Q("#edt_end4").GetValue().ToString();
			position_no_len = end_value4.Length;
			string begin_value4 = Q("#edt_begin4").GetValue().ToString().PadLeft(position_no_len, '0');
			if (string.IsNullOrEmpty(begin_value4) || string.IsNullOrEmpty(end_value4))
			{
				separator4 = string.Empty;
				begin_value4 = string.Empty;
				end_value4 = string.Empty;
			}
			else
				separator4 = Q("#edt_separator4").GetValue().ToString();

			Q("#template_position").SetStyleAttr("display", "block");
			// Each separator comes before its segment's digits: prefix "A", ranges 1..12 and 1..5,
			// both with separator "-", preview "A-01-1" to "A-12-5".
			Q("#begin_position").SetValue(position_no_pre + separator1 + begin_value1 + separator2 + begin_value2 + separator3
				+ begin_value3 + separator4 + begin_value4);
			Q("#end_position").SetValue(position_no_pre + separator1 + end_value1 + separator2 + end_value2 + separator3
				+ end_value3 + separator4 + end_value4);
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
			int rangeTotal = 1;
			List<object[]> list = new List<object[]>();
			string begin = "#edt_begin";
			string end = "#edt_end";
			string separator = "#edt_separator";
			// Segments are read from 4 down to 1, so list[0] holds the rightmost filled segment,
			// which changes fastest during generation.
			for (int i = 4; i >= 1; i--)
			{
				if (string.IsNullOrEmpty(Q(begin+i).GetValue().ToString()) || string.IsNullOrEmpty(Q(end+i).GetValue().ToString()))
				{
					continue;
				}
				int n1 = Q(begin + i).GetValue().ToInteger();
				int n2 = Q(end + i).GetValue().ToInteger();
				// One reversed range cancels the whole save before anything is written.
				if (n1 > n2)
				{
					Alert("起始数值要小于终止数值");
					return;
				}

				// The total is the product of the range sizes, e.g. 1..12 and 1..5 give 12 * 5 =
				// 60 positions.
				rangeTotal *= (n2 - n1 + 1);
				// The raw end text is kept because its length later sets the zero-pad width.
				list.Add(new object[] { Q(begin + i).GetValue(), Q(end + i).GetValue(), Q(separator + i).GetValue() });
			}

			int layoutCount = list.Count;
			if (layoutCount == 0)
			{
				Alert("选择行数不得小于1");
				return;
			}
			// The count shown in the prompt is the same rangeTotal that drives the loop below.
			if (!Confirm("即将生成" + rangeTotal + "个货位，请仔细核查，生成之后将不能删除"))
				return;

			string position_no_pre = Q("#position_no_pre").GetValue().ToString();
			List<object> sqlList = new List<object>();
			// Each p is read as a mixed-radix number whose digits are the offsets within each
			// range, with list[0] as the lowest digit.
			for (int p = 0; p < rangeTotal; p++)
			{
				string position_no = string.Empty;
				string strNo = string.Empty;
				int p_index = p;
				for (int i = 0; i < layoutCount; i++)
				{
					// Trace with segments 1..12 and 1..5, separators "-": list[0] has count 5 and
					// list[1] has count 12; p = 7 gives 7 % 5 = 2, so "-3", then p_index = 1 and 1
					// % 12 = 1, so "-02", giving "-02-3".
					int count = list[i][1].ToInteger() - list[i][0].ToInteger() + 1;
					int mod = p_index % count;
					int layout = list[i][1].ToString().Length;
					// Each segment is put in front of the ones already built, so segment 1 ends up
					// leftmost.
					strNo = (list[i][2] + (list[i][0].ToInteger() + mod).ToString().PadLeft(layout, '0') + strNo);
					p_index /= count;
				}

				position_no = position_no_pre + strNo;

				// Each row carries the position number between two zeros and is serialized as one
				// JSON array below.
				sqlList.Add(new object[] { 0, position_no, 0 });
			}
			int type = Q("#position_type").GetValue().ToInteger();
			DB.Exec("sys_import_tmp", Util.JSON.Stringify(sqlList));
			DB.Exec("cfg_warehouse_position_batch_insert", warehouseId, zoneId, type);
			Alert("生成成功");
			EndDialog(IDOK);
		}
	}
}
