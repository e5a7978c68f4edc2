/*
 * Builds the Htmlayout element tree for one print-template sprite from a settings dictionary, and
 * recursively for any sprites it contains. LoadSprite creates a div with class sprite, appends it
 * to the parent, and turns true flags into empty-valued attributes. A sprite takes either a
 * name/value layout with two child divs or a table layout with a header row and a value row built
 * from the cols list. Sizing then depends on the field kind, and absolute sprites are positioned
 * in millimetres and passed to ToFloat before any child nodes load.
 */
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using Htmlayout;
using CommonUtil;


namespace RaldeRix.Control
{
	internal partial class PrintTemplateWindow : BaseWindow<Dictionary<string, object>>
	{

		/// <summary>
		/// Requires field, desc, dtype and t in o, since these are indexed directly; optional keys
		/// are checked with ContainsKey first and count only when ToBool is true.
		/// </summary>
		private void LoadSprite(Element e, Dictionary<string, object> o)
		{
			var div = new Element("div").SetAttr("class", "sprite").SetAttr("field", o["field"]).SetAttr("desc", o["desc"])
				.SetAttr("dtype", o["dtype"]).SetAttr("t", o["t"]);
			e.Append(div);
			LoadBorder(div, o);
			if (o.ContainsKey("nv") && o["nv"].ToBool()) {
				// Label text goes first and the value second; the nv attribute marks this pair
				// layout.
				div.Append(new Element("div", o["text"])).Append(new Element("div", o["value"])).SetAttr("nv", string.Empty);
				if (o.ContainsKey("trim") && o["trim"].ToBool())
					div.SetAttr("trim", string.Empty);
				if (o.ContainsKey("autobreak") && o["autobreak"].ToBool())
					div.SetAttr("autobreak", string.Empty);
				LoadFont(div, o);
				LoadShowMode(div, o);
			} else if (o.ContainsKey("tab") && o["tab"].ToBool()) {
				div.SetAttr("table", string.Empty);
				LoadFont(div, o);
				if (o.ContainsKey("header") && o["header"].ToBool())
					div.SetAttr("header", string.Empty);
				if (o.ContainsKey("grid") && o["grid"].ToBool())
					div.SetAttr("grid", string.Empty);
				if (o.ContainsKey("free") && o["free"].ToBool())
					div.SetAttr("free", string.Empty);
				// A missing or false page_line stays 0; in a panel with nonzero single_page, any
				// value of 0 or less becomes 10, so page_line 0 there gives 10.
				var page_line = 0;
				if (o.ContainsKey("page_line") && o["page_line"].ToBool())
					page_line = (int)o["page_line"];
				if (panel.AttrInt("single_page", 0) != 0 && page_line <= 0)
					page_line = 10;
				div.SetAttr("page_line", page_line);
				var head_tr = new Element("tr").SetAttr("class", "header");
				var line_tr = new Element("tr");
				div.Append(new Element("table").Append(head_tr).Append(line_tr));
				if (o.ContainsKey("line_height") && o["line_height"].ToBool())
					line_tr.SetStyleAttr("height", o["line_height"]+"mm");
				// Each column adds one header cell and one value cell carrying the same col field,
				// so both rows stay aligned column by column.
				foreach (Dictionary<string, object> col in (List<object>)o["cols"]) {
					var td = new Element("td", (string)col["title"]);
					td.SetAttr("col", (string)col["field"]).SetAttr("desc", (string)col["desc"]);
					if (col["hide"].ToBool())
						td.SetAttr("hide", string.Empty);
					head_tr.Append(td);
					if (col.ContainsKey("hfont"))
						LoadFont(td, (Dictionary<string, object>)col["hfont"]);
					td = new Element("td", col["value"]).SetAttr("col", col["field"]).SetAttr("dtype", col["dtype"]).SetAttr("t", col["t"]);
					if (col["hide"].ToBool())
						td.SetAttr("hide", string.Empty);
					if (col.ContainsKey("autobreak") && col["autobreak"].ToBool())
						td.SetAttr("autobreak", string.Empty);
					if (col.ContainsKey("newline") && col["newline"].ToBool())
						td.SetAttr("newline", string.Empty);
					if (col.ContainsKey("prefix"))
						td.SetAttr("prefix", col["prefix"]);
					line_tr.Append(td);
					if (col.ContainsKey("vfont"))
						LoadFont(td, (Dictionary<string, object>)col["vfont"]);
					LoadSize(td, col);
					LoadShowMode(td, col);
				}
			}
			// Horizontal sprites get only a width and Vertical, SingleRow and MultipleRow only a
			// height; tables not matched earlier get only a width, and every other kind goes
			// through LoadSize.
			string field = (string)o["field"];
			if (field == "Rectangle") {
				if (o.ContainsKey("radius"))
					div.SetStyleAttr("border-radius", o["radius"]);
				LoadSize(div, o);
			} else if (field == "StaticText") {
				if (o.ContainsKey("value") && !string.IsNullOrEmpty(o["value"].ToString())) {
					div.SetText(o["value"]);
				} else {
					div.Append(new Element("text"));
				}
				LoadFont(div, o);
				LoadShowMode(div, o);
				LoadSize(div, o);
			} else if (field == "Horizontal") {
				if (o.ContainsKey("width"))
					div.SetStyleAttr("width", o["width"]+"mm");
			} else if (field == "Vertical" || field == "SingleRow" || field == "MultipleRow") {
				if (o.ContainsKey("height"))
					div.SetStyleAttr("height", o["height"]+"mm");
			} else if (o.ContainsKey("tab") && o["tab"].ToBool()) {
				if (o.ContainsKey("width"))
					div.SetStyleAttr("width", o["width"]+"mm");
			} else {
				LoadSize(div, o);
			}
			if (field == "Image") {
				var img = new Element("picture").SetAttr("src", o["image_url"]);
				div.Append(img);
				LoadFont(div, o);    //显示文字
			}
			// Rectangles and lines get no padding, and margin is added only when the parent is not
			// absolutely positioned.
			if (field != "Rectangle" && field != "Vertical" && field != "Horizontal") {
				LoadPadding(div, o);
				if (e.StyleAttr("position") != "absolute") {
					LoadMargin(div, o);
				}
			}
			if (o.ContainsKey("must_abs") && o["must_abs"].ToBool())
				div.SetAttr("abs", string.Empty);
			if (o.ContainsKey("cont") && o["cont"].ToBool())
				div.SetAttr("cont", string.Empty);
			// Absolute sprites take left and top in mm; the inner div with size_box=9 is then
			// looked up and sized from ind_x and ind_y.
			if (o.ContainsKey("abs") && o["abs"].ToBool()) {
				div.SetStyleAttr("left", o["left"]+"mm");
				div.SetStyleAttr("top", o["top"]+"mm");
				ToFloat(div, -1,-1, false);
				var ind = div.Q("div[size_box=9]");
				if (o.ContainsKey("ind_x"))
					ind.SetStyleAttr("width", o["ind_x"] + "mm");
				if (o.ContainsKey("ind_y"))
					ind.SetStyleAttr("height", o["ind_y"] + "mm");
				if (field == "SingleRow" || field == "MultipleRow") {
					if (o.ContainsKey("width"))
						div.SetStyleAttr("width", o["width"]+"mm");
				}
			}
			// Each entry of nodes loads as a child of this div, so containers nest to any depth.
			if (o.ContainsKey("cont") && o["cont"].ToBool()) {
				foreach (Dictionary<string, object> node in (List<object>)o["nodes"]) {
					LoadSprite(div, node);
				}
			}

		}

		/// <summary>
		/// Forwards to the ToBool extension on the value.
		/// </summary>
		private static bool ToBool(object o)
		{
			return o.ToBool();
		}
	}
}
