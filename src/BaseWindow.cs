/*
 * Typed window base plus the concrete dialogs built on it. BaseWindow<T> turns the untyped
 * initArgs into the typed args field in OnPreLoad, reports exceptions through Alert, and opens
 * child windows by the simple class name of the window type, so the generic constraint ties the
 * parameter type to the child's T. The area and text dialogs treat a caller-owned
 * Dictionary<string, object> as both input and output: OnLoad reads keys from it, and the save
 * handler writes results back into it and then calls EndDialog(1). TestWindow drives a video
 * element and a ZedGraph chart through Xcall.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ZedGraph;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
	/// <summary>
	/// Subclasses pick T as the shape of their init parameters; open them with the DoModal and
	/// MakeWindow overloads below so the value passed matches T.
	/// </summary>
	public class BaseWindow<T> : Window
	{
		/// <summary>
		/// Typed init parameters, filled by OnPreLoad; for reference types it is null when the
		/// opener passed nothing, so subclasses that index into it need a non-null argument.
		/// </summary>
		protected T args;
		public BaseWindow() { }
		
		protected override void OnPreLoad()
		{
			// Unboxing null into a non-nullable value type throws, so a missing argument for such
			// a T becomes default(T) (0 for int) instead; for classes the cast below simply yields
			// null. A non-null initArgs of another type still throws InvalidCastException at the
			// cast.
			if (this.initArgs == null && !typeof(T).IsClass)
			{
				this.args = default(T);
				return;
			}
			this.args = (T)this.initArgs;
		}

		/// <summary>
		/// DbException supplies its own text through ToString(duplicateMessage); any other
		/// exception shows its ToString, stack trace included.
		/// </summary>
		public void ShowException(Exception ex, string duplicateMessage)
		{
			if (ex is DbException)
			{
				Alert(((DbException)ex).ToString(duplicateMessage), true, "旺店通WMS");
			}
			else
			{
				Alert(ex.ToString(), true, "旺店通WMS");
			}
		}

		/// <summary>
		/// Maps a database error to a caller-supplied message by the key or constraint name cut out
		/// of the error text. On any miss (not a DbException, another code, marker not found, or
		/// name not in the dictionary) it falls through to the raw ToString alert at the end.
		/// </summary>
		public void ShowException(Exception ex, Dictionary<string, string> duplicateMessages)
		{
			if (ex is DbException)
			{
				DbException dbEx = (DbException)ex;
				// Code 101: the name sits between "key '" (5 characters, hence +5) and the next
				// quote. Example: "Duplicate entry 'a' for key 'uk_code'" finds "key '", starts 5
				// characters later and cuts out "uk_code".
				if (dbEx.Code == 101)
				{
					int start = dbEx.Message.IndexOf("key '");
					if (start >= 0)
					{
						int end = dbEx.Message.IndexOf("'", start + 5);
						// IndexOf returns -1 when the closing quote is missing; a found quote is
						// always past start + 5, so > 0 separates the two cases.
						if (end > 0)
						{
							string key = dbEx.Message.Substring(start + 5, end - start - 5);
							if (duplicateMessages.ContainsKey(key))
							{
								Alert(duplicateMessages[key], true, "旺店通WMS");
								return;
							}
						}
					}
				}
				else if (dbEx.Code == 1451)
				{
					// Code 1451: the name sits between "CONSTRAINT `" (12 characters, hence +12)
					// and "` FOREIGN KEY"; e.g. "... CONSTRAINT `fk_goods` FOREIGN KEY ..." yields
					// "fk_goods".
					int start = dbEx.Message.IndexOf("CONSTRAINT `");
					if (start >= 0)
					{
						int end = dbEx.Message.IndexOf("` FOREIGN KEY", start + 12);
						if (end > 0)
						{
							string key = dbEx.Message.Substring(start + 12, end - start - 12);
							if (duplicateMessages.ContainsKey(key))
							{
								Alert(duplicateMessages[key], true, "旺店通WMS");
								return;
							}
						}
					}
				}
			}
			// The fallback alert passes false as its second argument, unlike the mapped alerts
			// above.
			Alert(ex.ToString(), false, "旺店通WMS");
		}

		/// <summary>
		/// The target window is looked up by typeof(W).Name, e.g. "AreaSelectWindow". The
		/// constraint W : BaseWindow&lt;A&gt; means initParams has exactly the T that W's OnPreLoad
		/// casts to.
		/// </summary>
		public int DoModal<W, A>(W w, A initParams, string title = null) where W : BaseWindow<A>
		{
			return base.DoModal(typeof(W).Name, initParams, title);
		}
		
		/// <summary>
		/// Static form for callers that are not BaseWindow instances; the same name lookup runs on
		/// the given parent.
		/// </summary>
		public static int DoModal<W, A>(Window parent, W w, A initParams, string title = null) where W : BaseWindow<A>
		{
			return parent.DoModal(typeof(W).Name, initParams, title);
		}

		/// <summary>
		/// Same name-based lookup as DoModal, forwarding instName, active and title unchanged to
		/// Window.MakeWindow.
		/// </summary>
		public Element MakeWindow<W, A>(W w, A initParams, string instName = null, bool active = false, string title = null) where W : BaseWindow<A>
		{
			return base.MakeWindow(typeof(W).Name, initParams, instName, active, title);
		}

		public static Element MakeWindow<W, A>(Window parent, W w, A initParams, string instName = null, bool active = false, string title = null) where W : BaseWindow<A>
		{
			return parent.MakeWindow(typeof(W).Name, initParams, instName, active, title);
		}

	}

	/// <summary>
	/// Demo window with a fixed 800x600 sizable frame; every handler works through the #video or
	/// #chart element's Xcall.
	/// </summary>
	[WindowAttribute(View = "test.html", Title = "测试", Style = Style.WS_CAPTION | Style.WS_MAXIMIZEBOX | Style.WS_MINIMIZEBOX | Style.WS_THICKFRAME, Width = 800, Height = 600)]
	class TestWindow : BaseWindow<object>
	{
		public TestWindow() : base() { }

		/// <summary>
		/// Fills both device popups with one option per entry, using the array index as the value
		/// so the SelectChanged handlers can send that index back as an integer. Requires each
		/// Xcall here to return an object[].
		/// </summary>
		protected override void OnLoad()
		{
			Element video = Q("#video");
			object[] videoDevices = video.Xcall("video_devices") as object[];
			Element videoSel = Q("#video_devices popup");
			for (int i = 0; i < videoDevices.Length; i++)
			{
				videoSel.Append(new Element("option", videoDevices[i]).SetAttr("value", i), true);
			}
			object[] audioDevices = video.Xcall("audio_devices") as object[];
			Element audioSel = Q("#audio_devices popup");
			for (int i = 0; i < audioDevices.Length; i++)
			{
				audioSel.Append(new Element("option", audioDevices[i]).SetAttr("value", i), true);
			}
		}
		[Click("#start")]
		private void OnStart()
		{
			// Names the output file first, then sends start.
			Element video = Q("#video");
			object[] r = video.Xcall("capture_to_file", "d:\\y.wmv") as object[];
			r = video.Xcall("start") as object[];
		}
		[Click("#stop")]
		private void OnStop()
		{
			Element video = Q("#video");
			object[] r = video.Xcall("stop") as object[];
		}
		[Click("#video_setting")]
		private void OnVideoSetting()
		{
			Element video = Q("#video");
			object[] r = video.Xcall("video_setting") as object[];
		}
		[Click("#video_out_setting")]
		private void OnVideoOutSetting()
		{
			Element video = Q("#video");
			object[] r = video.Xcall("video_out_setting") as object[];
		}
		[Click("#audio_setting")]
		private void OnAudioSetting()
		{
			Element video = Q("#video");
			object[] r = video.Xcall("audio_setting") as object[];
		}
		[Click("#asf_setting")]
		private void OnAsfSetting()
		{
			Element video = Q("#video");
			object[] r = video.Xcall("capture_setting") as object[];
		}

		[SelectChanged("#video_devices")]
		private void OnVideoDeviceChanged(Element e)
		{
			// The selected option's value is the index OnLoad stored, converted back with
			// ToInteger.
			Element video = Q("#video");
			var r = video.Xcall("set_video_device", e.Value.ToInteger()) as object[];
		}
		[SelectChanged("#audio_devices")]
		private void OnAudioDeviceChanged(Element e)
		{
			Element video = Q("#video");
			var r = video.Xcall("set_audio_device", e.Value.ToInteger()) as object[];
		}

		
		/// <summary>
		/// Xcall("target") is expected to return the ChartElement for #chart, whose master pane
		/// holds the single GraphPane built in its constructor. Five slices are added one by one
		/// and four more from the arrays, so the pane ends with nine pie items.
		/// </summary>
		[Event("#chart", Cmd = 270)]
		private void OnChartReady(Element target, object evt)
		{
			Element chart = Q("#chart");
			ChartElement cr = chart.Xcall("target") as ChartElement;
			MasterPane masterPane = cr.GetMasterPane();

			// Get a reference to the GraphPane
			GraphPane myPane = masterPane[0];

			// Set the GraphPane title
			myPane.Title.Text = "2004 ZedGraph Sales by Region\n ($M)";

			// Set the desired pie slice values
			double[] values = new double[] { 250.0, 50.0, 400.0, 50.0 };
			// Set the respective LineItem labels
			string[] labels = new string[] { "Europe", "Pac Rim", "South America", "Africa" };

			// Set the Chart Fill 
			myPane.Fill = new Fill(Color.Cornsilk);
			myPane.Chart.Fill = new Fill(Color.Cornsilk);

			// Move the legend location
			myPane.Legend.Position = LegendPos.Right;

			// Create some PieItems and set their values and label text
			PieItem segment1 = myPane.AddPieSlice(20, Color.Navy, 0.2, "North");
			PieItem segment2 = myPane.AddPieSlice(40, Color.Salmon, 0.0, "South");
			PieItem segment3 = myPane.AddPieSlice(30, Color.Yellow, 0.0, "East");
			PieItem segment4 = myPane.AddPieSlice(10.21, Color.LimeGreen, 0.0, "West");
			PieItem segment5 = myPane.AddPieSlice(10.50, Color.Aquamarine, 0.3, "Canada");
			PieItem[] segments = new PieItem[values.Length];
			// Add the PieItems to the list
			segments = myPane.AddPieSlices(values, labels);

			// AddPieSlices returns one PieItem per value, so indexes 0-3 follow the four labels in
			// order.
			segments[0].LabelType = PieLabelType.Name_Value;
			segments[1].LabelType = PieLabelType.Name_Value_Percent;
			segments[2].LabelType = PieLabelType.Name_Value;
			segments[3].LabelType = PieLabelType.Name_Value;

			// Offsets the "Pac Rim" slice outward by 0.2, as segment1 and segment5 were given at
			// creation.
			segments[1].Displacement = 0.2;

			// Format all the segments for custom labeling, fonts, and other options
			segment1.LabelType = PieLabelType.Name_Percent;
			segment2.LabelType = PieLabelType.Name_Value;
			segment3.LabelType = PieLabelType.Percent;
			segment4.LabelType = PieLabelType.Value;
			segment5.LabelType = PieLabelType.Name_Value;
			segment2.LabelDetail.FontSpec.FontColor = Color.Red;

			// Loop through all the pieitems in the curvelist to get total
			double total = 0.0;
			// Every curve is cast to PieItem, so only pie slices may be in CurveList. Here the sum
			// is 20+40+30+10.21+10.5+250+50+400+50, about 860.71, shown as "Total 2004 Sales -
			// $860.71M".
			CurveList curveList = myPane.CurveList;
			for (int i = 0; i < curveList.Count; i++)
			{
				total += ((PieItem)curveList[i]).Value;
			}

			// Create a Text Graphic object to display our total
			TextObj text = new TextObj("Total 2004 Sales - $" +
				total.ToString() + "M", 0.85f, 0.80f, CoordType.PaneFraction);
			// The text is anchored by its bottom centre at 0.85 and 0.80 of the pane.
			text.Location.AlignH = AlignH.Center;
			text.Location.AlignV = AlignV.Bottom;
			text.FontSpec.Border.IsVisible = false;
			// Gradient from White to PowderBlue at 45 degrees.
			text.FontSpec.Fill = new Fill(Color.White, Color.PowderBlue, 45F);
			text.FontSpec.StringAlignment = StringAlignment.Center;
			// Add the text object to the list
			myPane.GraphObjList.Add(text);

			// Create a box for variety to show how graphics would be formatted in pane frame
			BoxObj box = new BoxObj(0, 0, 1, 1,
				Color.Empty, Color.PeachPuff);
			// A box from 0,0 with size 1,1 in ChartFraction covers the whole chart rectangle;
			// E_BehindCurves puts its PeachPuff fill under the slices.
			box.Location.CoordinateFrame = CoordType.ChartFraction;
			box.Border.IsVisible = false;
			box.Location.AlignH = AlignH.Left;
			box.Location.AlignV = AlignV.Top;
			box.ZOrder = ZOrder.E_BehindCurves;

			myPane.GraphObjList.Add(box);
			// Requests a repaint of #chart so the added slices, text and box appear.
			chart.Refresh();

		}

	}

	/// <summary>
	/// args must hold "area" as a List&lt;object&gt; of dictionaries with province_id and city_id;
	/// "title" is optional. The same list is rewritten on save.
	/// </summary>
	[WindowAttribute(Title = "选择地区", View = "common/area_select.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 760, Height = 540)]
	class AreaSelectWindow : BaseWindow<Dictionary<string, object>>
	{
		public AreaSelectWindow() : base() { }

		protected override void OnLoad()
		{
			if (args.ContainsKey("title"))
			{
				SetTitle((string)args["title"]);
			}
			// Tree order is root, provinces (level 1), cities (level 2). A province's Child(0) is
			// read as its name on save, so the child loops in OnRefresh and OnClickSave start at
			// 1.
			var root = Q("#area_tree > option:first-child");
			root.SetState(ElementState.STATE_COLLAPSED, 0);
			var provinces = LDB.Rows("select province_id,name from province");
			foreach (var province in provinces)
			{
				var node = new Element("option", province["name"]);
				node.SetAttr("value", province["province_id"]);
				node.SetAttr("level", "1");
				node.SetState(ElementState.STATE_COLLAPSED, 0);
				root.Append(node);
			}
			// Cities arrive sorted by province_id, so the province node is looked up only when the
			// id changes. provinceId starts at 0 as "none yet"; each city's province must have
			// been added above with a non-zero id, or provinceNode stays null.
			var cities = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
			int provinceId = 0;
			Element provinceNode = null;
			foreach (var city in cities)
			{
				var pid = (int)city["province_id"];
				var cid = (int)city["city_id"];
				var cname = (string)city["name"];
				if (provinceId != pid)
				{
					// The selector matches only direct children of root, i.e. province nodes.
					provinceNode = root.Q(string.Format(":root > option[value='{0}']", pid.ToInteger()));
					provinceId = pid;
				}
				var node = new Element("option", cname);
				node.SetAttr("value", cid);
				node.SetAttr("level", "2");
				node.SetState(ElementState.STATE_COLLAPSED, 0);
				provinceNode.Append(node);
			}
			root.SetState(ElementState.STATE_EXPANDED, 0);
			// Restores earlier choices; entries whose city is not in the tree are skipped by the
			// null check. Each element must be a Dictionary<string, object> or the foreach cast
			// throws.
			var curArea = (List<object>)args["area"];
			foreach (Dictionary<string, object> ca in curArea)
			{
				var pid = ca["province_id"].ToInteger();
				var cid = ca["city_id"].ToInteger();
				var node = root.Q(string.Format(":root > option[value='{0}'] > option[value='{1}']", pid, cid));
				if (node != null)
					node.SetState(ElementState.STATE_CHECKED, 0);
			}
			OnRefresh();
		}
		
		/// <summary>
		/// Derives parent states from checked cities: a province with some but not all cities
		/// checked becomes incomplete, one with all becomes checked, and provinces with none are
		/// left as they are. Example: four children mean three cities; two checked gives 2 &lt; 3,
		/// incomplete. The root is set on every pass once any province has a check, so its final
		/// state comes from the last pass and is checked only when count1all reaches count1 - 1.
		/// </summary>
		private void OnRefresh()
		{
			var root = Q("#area_tree > option:first-child");
			var count1 = root.ChildrenCount;
			int count1all = 0;
			bool allnone = true;
			for (int i1 = 1; i1 < count1; ++i1)
			{
				var child1 = root.Child(i1);
				var count2 = child1.ChildrenCount;
				int count2all = 0;
				for (int i2 = 1; i2 < count2; ++i2)
				{
					var child2 = child1.Child(i2);
					if (child2.GetState(ElementState.STATE_CHECKED))
					{
						++count2all;
					}
				}
				if (count2all > 0)
				{
					allnone = false;
					if (count2all < count2 - 1)
					{
						child1.SetState(ElementState.STATE_INCOMPLETE, 0);
					}
					else
					{
						child1.SetState(ElementState.STATE_CHECKED, 0);
						++count1all;
					}
				}
				if (!allnone)
				{
					if (count1all < count1 - 1)
					{
						root.SetState(ElementState.STATE_INCOMPLETE, 0);
					}
					else
					{
						root.SetState(ElementState.STATE_CHECKED, 0);
					}
				}
			}
			root.Update(true);
		}

		/// <summary>
		/// Clears and refills the caller's list in place, so the opener sees the result after
		/// EndDialog(1). Each checked city yields one entry with both ids, both names and
		/// is_all_check, which tells whether its province was fully checked. Example: a province
		/// with all three cities checked yields three entries, each with is_all_check true.
		/// </summary>
		[Click("#btn_save")]
		private void OnClickSave()
		{
			var root = Q("#area_tree > option:first-child");
			var curArea = (List<object>)args["area"];
			curArea.Clear();
			for (int i1 = 1; i1 < root.ChildrenCount; ++i1)
			{
				var el1 = root.Child(i1);
				if (el1.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
				{
					var pid = el1.Attr("value").ToInteger();
					var pname = el1.Child(0).GetValue();
					for (int i2 = 1; i2 < el1.ChildrenCount; ++i2)
					{
						var el2 = el1.Child(i2);
						if (el2.GetState(ElementState.STATE_CHECKED))
						{
							var cid = el2.Attr("value").ToInteger();
							var cname = el2.GetValue();
							var area = new Dictionary<string, object>();
							area["province_id"] = pid;
							area["city_id"] = cid;
							area["province"] = pname;
							area["city"] = cname;
							area["is_all_check"] = el1.GetState(ElementState.STATE_CHECKED);
							curArea.Add(area);
						}
					}
				}
			}
			EndDialog(1);
		}
	}

	/// <summary>
	/// Input dialog configured by optional args keys: up to three title/body pairs, a checkbox
	/// (checkname), a select list, a date field, password and filter flags, and a wide layout.
	/// Empty-valued attributes set on the window serve as mode flags.
	/// </summary>
	[WindowAttribute(View = "common/text_input.html", Title = "请输入...", Width = 400, Height = 200)]
	class TextInputWindow : BaseWindow<Dictionary<string, object>>
	{
		public TextInputWindow() : base() { }

		protected override void OnLoad()
		{
			// The two and three flags are raised if either the title or the body key for that
			// field exists.
			if (args.ContainsKey("title2") || args.ContainsKey("body2"))
				SetAttr("two", string.Empty);
			if (args.ContainsKey("title3") || args.ContainsKey("body3"))
				SetAttr("three", string.Empty);
			bool needcheck = args.ContainsKey("checkname");
			if (needcheck)
			{
				SetAttr("needcheck", string.Empty);
				Q("#checkname").SetValue(args["checkname"]);
			}
			if (args.ContainsKey("select_list"))
			{
				SetAttr("needselect", string.Empty);
				// select_id is passed as an extra bind_select argument only when present.
				if (args.ContainsKey("select_id"))
					Q("#select_list").Xcall("bind_select", args["select_list"], args["select_id"]);
				else
					Q("#select_list").Xcall("bind_select", args["select_list"]);
				if (args.ContainsKey("target_id"))
					Q("#select_list").SetValue(args["target_id"]);
				if (args.ContainsKey("select_name"))
					Q("#select_name").SetValue(args["select_name"]);
			}
			if (args.ContainsKey("input_date"))
			{
				SetAttr("input_date", string.Empty);
				Q("#input_date").SetValue(args["input_date"]);
			}

			// Values under title keys must be strings or null, or the cast throws. A missing or
			// empty title hides its label, and for the first field its input too.
			if (!args.ContainsKey("title") || string.IsNullOrEmpty((string)args["title"]))
			{
				Q("#title1").SetStyleAttr("display", "none");
				Q("#content1").SetStyleAttr("display", "none");
			}
			else
				Q("#title1").SetValue(args["title"]);
			if (!args.ContainsKey("title2") || string.IsNullOrEmpty((string)args["title2"]))
				Q("#title2").SetStyleAttr("display", "none");
			else
				Q("#title2").SetValue(args["title2"]);
			if (!args.ContainsKey("title3") || string.IsNullOrEmpty((string)args["title3"]))
				Q("#title3").SetStyleAttr("display", "none");
			else
				Q("#title3").SetValue(args["title3"]);

			// password1 and password2 turn the fields into password inputs; filter1 also caps the
			// first field at 30 characters.
			if (args.ContainsKey("password1") && args["password1"].ToBool())
				Q("#content1").SetAttr("type", "password");
			if (args.ContainsKey("password2") && args["password2"].ToBool())
				Q("#content2").SetAttr("type", "password");
			if (args.ContainsKey("filter1") && !string.IsNullOrEmpty((string)args["filter1"]))
				Q("#content1").SetAttr("filter", args["filter1"]).SetAttr("maxlength", "30");

			// body pre-fills field 1, and novalue is applied only when body is absent; a true wide
			// is raised here and again for body2.
			if (args.ContainsKey("body"))
			{
				if (args.ContainsKey("wide") && args["wide"].ToBool())
					SetAttr("wide", string.Empty);
				Q("#content1").SetValue(args["body"]);
			}
			else if (args.ContainsKey("novalue"))
				Q("#content1").SetAttr("novalue", args["novalue"]);

			if (args.ContainsKey("body2"))
			{
				if (args.ContainsKey("wide") && args["wide"].ToBool())
					SetAttr("wide", string.Empty);
				Q("#content2").SetValue(args["body2"]);
			}
			else if (args.ContainsKey("novalue2"))
				Q("#content2").SetAttr("novalue", args["novalue2"]);

			if (args.ContainsKey("body3"))
				Q("#content3").SetValue(args["body3"]);
		}

		[Click("#btn_ok")]
		private void OnSave()
		{
			// Wide mode reads #wcontent1 and #wcontent2 and skips field 3; normal mode reads
			// #content1 to #content3 and stops with an alert while #content3 has an invalid
			// attribute. Results go into args before validation, so a rejected save leaves them
			// partly updated; the dialog closes with 1 only when every present title has a
			// non-empty body.
			if (args.ContainsKey("wide") && args["wide"].ToBool())
			{
				if (args.ContainsKey("title"))
					args["body"] = Q("#wcontent1").GetValue();
				if (args.ContainsKey("title2"))
					args["body2"] = Q("#wcontent2").GetValue();
			}
			else
			{
				if (args.ContainsKey("title"))
					args["body"] = Q("#content1").GetValue();
				if (args.ContainsKey("title2"))
					args["body2"] = Q("#content2").GetValue();
				if (args.ContainsKey("title3"))
				{
					if (Q("#content3[invalid]") != null)
					{
						Alert("请输入有效数值", false, "旺店通WMS");
						return;
					}
					args["body3"] = Q("#content3").GetValue();
				}
			}
			if (args.ContainsKey("checkname"))
				args["checked"] = Q("#chkbox").GetValue();
			if (args.ContainsKey("select_list"))
				args["target_id"] = Q("#select_list").GetValue();
			if (args.ContainsKey("input_date"))
				args["date_value"] = Q("#date_value").GetValue();
			// The first body may be empty when a checkname checkbox is shown.
			if (args.ContainsKey("title") && string.IsNullOrEmpty((string)args["body"]) && !args.ContainsKey("checkname"))
			{
				Alert("请输入有效值", false, "旺店通WMS");
				return;
			}
			if (args.ContainsKey("title2") && string.IsNullOrEmpty((string)args["body2"]))
			{
				Alert("请输入有效值", false, "旺店通WMS");
				return;
			}
			if (args.ContainsKey("title3") && string.IsNullOrEmpty((string)args["body3"]))
			{
				Alert("请输入有效值", false, "旺店通WMS");
				return;
			}
			EndDialog(1);
		}
	}

	/// <summary>
	/// Plain field container with no behavior of its own; Rows and both handlers are untyped
	/// (object and Delegate).
	/// </summary>
	class ErrorListParams
	{
		public string Title;
		public string Span;
		public TupleList Buttons;
		public TupleList Head;
		public string Key;
		public object Rows;
		public bool Single;
		public Delegate Click;
		public object[] Params;
		public Delegate DblClick;
		public object[] DblParams;
	}
}
