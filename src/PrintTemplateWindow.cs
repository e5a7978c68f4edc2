/*
 * Runs a drag-and-drop designer for print templates. OnLoad reads field groups and fields from the
 * database for the template type and builds a toolbar of draggable items. OnDropSprite turns each
 * item dropped on #content into a sprite: a name/value pair, a table, an image or a plain block.
 * The selected sprite carries the current state inside panel, and most handlers read it with
 * ".sprite:current", so OnLoad must assign panel before any handler runs. The template list loads
 * a stored template on double-click, exports its JSON as a base64 .ptl file and imports such a
 * file back into the selected row.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Htmlayout;
using System.IO;
using CommonUtil;
using RaldeRix.Service;
using RaldeRix.Model;

namespace RaldeRix.Control
{
	[Window(View = "setting/print/print_template_design.html", Title = "打印模板",Style = Htmlayout.Style.WS_OVERLAPPED | Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_MAXIMIZEBOX,Width=800,Height=600)]
	internal partial class PrintTemplateWindow : BaseWindow<Dictionary<string, object>>
	{
		/// <summary>
		/// Root design element, set in OnLoad; every handler finds the selected sprite through it.
		/// </summary>
		Element panel;
		/// <summary>
		/// Compared in OnClickSprite with the clicked cell's flat index and the sprite UID; when
		/// both match, reselection is skipped.
		/// </summary>
		int lastSubElementID = -1;
		int lastElementID;
		/// <summary>
		/// Taken from args["float"]; when true, every dropped sprite is floated at the drop point,
		/// and the panel's clip attribute is set to 1.
		/// </summary>
		bool isFloat;
		/// <summary>
		/// Stays 0 until a template is loaded by double-click; OnSetPrinterOffset refuses to run
		/// while it is 0.
		/// </summary>
		int templateId;
		/// <summary>
		/// Overwritten in OnLoad from args["type"]; chooses which field groups and fields are
		/// loaded, and "static" shows the print button.
		/// </summary>
		string templateType = "sendbill";

		protected override void OnLoad()
		{
			//根据业务掩码显示对应的选项
			if (args.ContainsKey("mask"))
			{
				// Each bit reveals one option block: 1 logistics, 2 owner, 4 warehouse; a mask of
				// 5 shows logistics and warehouse only.
				int mask = (int)args["mask"];
				if ((mask & 1) != 0)
				{
					Q("#logistics").SetStyleAttr("display", "block");
				}
				if ((mask & 2) != 0)
				{
					Q("#owner").SetStyleAttr("display", "block");
				}
				if ((mask & 4) != 0)
				{
					Q("#warehouse").SetStyleAttr("display", "block");
				}
			}
			// Unlike "mask", the "type" and "float" keys must be present, because the dictionary
			// indexer throws on a missing key.
			templateType = (string)args["type"];
			isFloat = args["float"].ToBool();

			//初始化模板面板
			panel = Q("#panel");
			panel.SetAttr("clip", isFloat ? 1 : 0);

			//绑定模板列表
			Q("#template_list").DbBind("cfg_print_template_list", templateType);

			//初始化工具条
			Element toolbar = Q("#toolbar");
			// First pass: one collapsible div per group, each holding an empty .fl div that the
			// second pass fills with that group's fields.
			RowSet rs = DB.Rows("dict_print_field_group_get", templateType);
			foreach (Row row in rs)
			{
				Element grp = new Element("div", row["title"])
				.SetAttr("group", row["group_no"])
				.SetAttr("name", "fg")//分组折叠菜单自定义属性
				.Append(new Element("div").SetAttr("class", "fl")); //浮动菜单按钮
				toolbar.Append(grp);
			}

			rs = DB.Rows("dict_print_field_get", templateType);
			string lastGroup = string.Empty;
			Element lastDiv = null;
			foreach (Row row in rs)
			{
				// The .fl container is looked up again only when group_no differs from the
				// previous row, so consecutive rows of one group reuse it.
				if (lastGroup != (string)row["group_no"])
				{
					lastGroup = (string)row["group_no"];
					lastDiv = toolbar.Q(":root > [group=" + lastGroup + "] > .fl");
				}
				Element div = new Element("div", row["title"])
				.SetAttr("field", row["field"])
				.SetAttr("class", "sprite") //使元素可拖动
				.SetAttr("dtype", row["dtype"])
				.SetAttr("t", row["transform"]);

				string desc = (string)row["desc"];
				// Name/value fields get the nv marker and, without a desc, default to the title
				// plus a colon, so "Weight" becomes "Weight:"; other fields default to the bare
				// title.
				if (row["is_nv"].ToBool())
				{
					div.SetAttr("nv", string.Empty);//自定义属性下的字段,如"一般贸易:"
					if (string.IsNullOrEmpty(desc))
					{
						desc = row["title"] + ":";
					}
				}
				else if (string.IsNullOrEmpty(desc))
				{
					desc = (string)row["title"];
				}
				div.SetAttr("desc", desc);

				// Items marked abs are always floated when dropped, whatever isFloat says.
				if (row["is_abs_only"].ToBool())
				{
					div.SetAttr("abs", string.Empty);//绝对定位
				}

				// The cols value is kept as the table attribute; OnInitPopupMenu decodes it as a
				// JSON list of [column key, caption] pairs.
				if (row["cols"].ToBool())
				{
					div.SetAttr("table", row["cols"]);
				}

				lastDiv.Append(div);
			}

			//打开第一个分组
			Element firstGroup = toolbar.Q(":root > div:nth-child(2)");
			// Opens the second child div of the toolbar when there is one, otherwise the first.
			if (firstGroup != null)
			{
				firstGroup.SetState(ElementState.STATE_CHECKED);
			}
			else
			{
				toolbar.Q(":root > div").SetState(ElementState.STATE_CHECKED);
			}

			//静态模板允许直接打印
			if (templateType == "static")
			{
				Q("#btn_print").SetStyleAttr("display", "block");
			}
		}

		protected override void OnUnload()
		{
		}

		#region 事件处理 

		[ButtonStateChanged("#panel_ctx_menu > li[f]")]
		void OnTableFieldChange(Element e)
		{
			// Shows or hides one table column: the first cell with the chosen col key and the cell
			// at the same index in the last row both get hide, null when checked and empty when
			// unchecked.
			Element sprite = panel.Q(".sprite:current");
			string col = e.Attr("f");
			Element td = sprite.Q("td[col=" + col + "]");
			if (td != null)
			{
				string hide = e.GetValue().ToBool() ? null : string.Empty;
				td.SetAttr("hide", hide);
				Element tr = sprite.Q("tr:last-child");
				tr.Child(td.Index).SetAttr("hide", hide);
				sprite.Update();
			}
		}

		[UpdatePopupUI("#panel_ctx_menu")]
		void OnInitPopupMenu(Element e, BehaviorArguments evt)
		{
			// 弹出菜单的目标
			Element target = evt.Source;
			// Column items are built only for table sprites; a right-click on a table that is not
			// yet current first makes it current.
			bool hasTable = target.AttrExists("table");
			if (!hasTable)
			{
				return;
			}
			//判断当前是否选中目标
			Element sprite = panel.Q(".sprite:current");
			if (sprite == null || !sprite.Equals(target))
			{
				SetCurObject(target);
				SyncStyle(target);
			}

			string field = target.Attr("field");
			Element fieldDef = Q(string.Format("#toolbar div.sprite[field={0}]", field));
			// Column definitions are read from the toolbar item with the same field, not from the
			// sprite, so the menu lists every defined column, including hidden ones.
			List<object> cols = (List<object>)JSON.Decode(fieldDef.Attr("table"));

			foreach (List<object> col in cols)
			{
				Element li = new Element("li", col[1]).SetAttr("f", col[0]).SetAttr("type", "check");
				e.Append(li);
				Element td = target.Q("[col=" + col[0] + "]");
				if (td != null)
				{
					// A column item is checked when the sprite's cell for that key has no hide
					// attribute.
					li.SetValue(!td.AttrExists("hide"));
				}
			}

			Q("#mnu_fields").SetStyleAttr("display", cols.Count > 0 ? "block" : "none");
		}

		[PopupDismissed("#panel_ctx_menu")]
		void OnDismissedPopupMenu(Element e, BehaviorArguments evt)
		{
			// 释放掉字段菜单之后临时创建的菜单项
			int n1 = Q("#mnu_fields").Index;
			int n2 = e.ChildrenCount;
			for (int i = n2 - 1; i > n1; i--)
			{
				e.Child(i).Destroy();
			}
			Q("#mnu_fields").SetStyleAttr("display", "none");
			e.SetStyleAttr("height", null);
		}

		[DblClickTR("#template_list")]
		void OnChangeTemplate()
		{
			Element tr = Q("#template_list > tr:checked");
			if (tr == null)
			{
				return;
			}
			Row row = DB.Row("cfg_print_template_get", tr.RecId());
			if (row == null)
			{
				Alert("模板不存在");
				return;
			}
			// templateId is set only after the row was found and loaded, so a missing template
			// leaves the previous id in place.
			LoadDoc(row);
			templateId = (int)tr.RecId();
		}

		[Click("#btn_bg_img")]
		void OnSelectBgImage()
		{
			string imgDir = Session.GetAppDir() + @"images\express\";
			Dictionary<string, string> arg = new Dictionary<string, string>()
			{
				{"dir",imgDir}
			};
			// A result of 1 means an image was chosen; arg["name"] is read only then, after the
			// modal has written it into the same dictionary.
			if (DoModal<BgImageSelectWindow, Dictionary<string, string>>(null, arg) == 1)
			{
				panel.Q("picture.bg").SetAttr("src", "file://" + imgDir + (string)arg["name"]);
			}
		}

		[Click("#btn_offset")]
		void OnSetPrinterOffset()
		{
			if (templateId == 0)
			{
				Alert("请先保存模板再设置偏移");
				return;
			}
			DoModal<PrinterOffsetWindow, int>(null, templateId);
		}

		void SetCurObject(Element e, Element td = null)
		{
			// Clears the current state and any cell's current marker on the previous sprite before
			// marking the new one; the optional td marks a selected table cell.
			Element sprite = panel.Q(".sprite:current");
			if (sprite != null)
			{
				sprite.SetState(0, ElementState.STATE_CURRENT);
				Element subSp = sprite.Q("[current]");
				if (subSp != null)
				{
					subSp.RemoveAttr("current");
				}
				sprite.Update();
			}
			e.SetState(ElementState.STATE_CURRENT);
			if (td != null)
			{
				td.SetAttr("current", string.Empty);
			}
		}

		void DropTableCol(Element col)
		{
			// Keeps the last row aligned with a header cell moved to index i: the matching data
			// cell at j is inserted at i when it moved left and at i+1 when it moved right; header
			// 1 to 3 gives i=3, j=1, insert at 4.
			Element table = col.P("table");
			Element tr = table.Q("tr:last-child");
			string colName = col.Attr("col");
			Element td = tr.Q("td[col=" + colName + "]");
			int i = col.Index;
			int j = td.Index;
			if (i < j)
			{
				tr.Insert(td, i);
			}
			else if (i > j)
			{
				tr.Insert(td, i + 1);
			}
		}

		string DefaultTransform(Element e)
		{
			// The t attribute is either a plain name or "(name,arg)": "(money,2)" gives "money",
			// "(,2)" gives null, and "upper" is returned unchanged.
			string attr = e.Attr("t");
			if (attr == null)
			{
				return null;
			}
			Regex reg = new Regex(@"^\(([a-z0-9\-]*)\,([^\(]+)\)");
			Match match = reg.Match(attr);
			if (match.Success)
			{
				string tfName = match.Groups[1].Value;
				if (string.IsNullOrEmpty(tfName))
				{
					tfName = null;
				}
				return tfName;
			}
			return attr;
		}

		[Drop("#content")]
		void OnDropSprite(Element e, MouseArguments evt)
		{
			Element sprite = evt.Target;
			// A dropped element that is not a sprite is a table header cell moved inside its
			// table.
			if (!sprite.Test(".sprite"))
			{
				DropTableCol(sprite);
				return;
			}

			// Moving a sprite that is already in #content needs no rebuild.
			if (evt.Dragging.P("#content") != null)
			{
				//内部拖动
				return;
			}

			//从列表栏拖动元素
			if (sprite.AttrExists("nv"))
			{
				//添加自定义属性
				string text = sprite.Attr("desc");
				// Placeholder value; PrintTime shows the current time instead.
				string text2 = "XXXXXX";
				if (sprite.Attr("field") == "PrintTime")
				{
					text2 = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
				}
				Element v = new Element("div")
					.Append(new Element("div", text))
					.Append(new Element("div", text2));
				// The desc drops its last character, the colon added in OnLoad, so "Weight:" is
				// stored as "Weight".
				v.SetAttr("class", "sprite")
					.SetAttr("field", sprite.Attr("field"))
					.SetAttr("desc", text.Remove(text.Length - 1))
					.SetAttr("nv", string.Empty)
					.SetAttr("dtype", sprite.Attr("dtype"))
					.SetAttr("t", DefaultTransform(sprite));
				if (sprite.AttrExists("cont"))
				{
					v.SetAttr("cont", string.Empty);
				}
				if (sprite.AttrExists("abs"))
				{
					v.SetAttr("abs", string.Empty);
				}
				//在原来位置放元素
				v.Swap(sprite);
				SetCurObject(v);
				if (isFloat || v.AttrExists("abs"))
				{
					// convNv true makes the floated pair show its desc instead of the label.
					ToFloat(v, evt.X, evt.Y, true);
				}
				SyncStyle(v);
				UpdateScrollbar();
				return;
			}
			if (sprite.AttrExists("table"))
			{
				Element v = BuildTableSprite(sprite);

				v.Swap(sprite);
				SetCurObject(v);
				if (isFloat || v.AttrExists("abs"))
				{
					ToFloat(v, evt.X, evt.Y, true);
				}
				SyncStyle(v);
				UpdateScrollbar();
				return;
			}

			//文本都作为元素的文字,除了图片以外
			sprite.SetAttr("desc", sprite.GetText());

			switch (sprite.Attr("field"))
			{
				case "Image":
					string imgData = GetImageData();
					// Cancelling or failing the image choice removes the dropped item entirely.
					if (imgData == null)
					{
						sprite.Destroy();
						return;
					}
					sprite.SetText(string.Empty);
					sprite.Append(new Element("picture"));
					sprite.Q("picture").SetAttr("src", imgData);
					Window.SetTimeout(() => { sprite.Update(); }, 10);
					break;
				case "Horizontal":
				case "Vertical":
				case "SingleRow":
				case "MultipleRow":
				case "PageBlock":
				case "Rectangle":
					//匿名元素拖进来时文本改成空
					sprite.SetText(string.Empty);
					break;
			}
			SetCurObject(sprite);
			if (isFloat || sprite.AttrExists("abs"))
			{
				ToFloat(sprite, evt.X, evt.Y, true);
			}
			SyncStyle(sprite);
			UpdateScrollbar();
		}

		/// <summary>
		/// Turns an element into a floating, absolutely placed box inside #content; the float
		/// attribute makes a second call do nothing. A negative x keeps the existing left and top.
		/// </summary>
		void ToFloat(Element e, int x, int y, bool convNv = false)
		{
			//变为float状态
			if (e.AttrExists("float"))
			{
				return;
			}
			e.SetAttr("float", string.Empty);
			if (x >= 0)
			{
				e.SetStyleAttr("left", x + "px");
				e.SetStyleAttr("top", y + "px");
			}

			panel.Q("#content").Append(e);

			if (convNv && e.AttrExists("nv"))
			{
				//转换元素文本
				Element contentText = e.Q(":not([size_box])");
				string text = contentText.IsValid() ? contentText.GetHtml(false) : string.Empty;
				e.SetAttr("old_text", text);

				contentText.SetText(string.Empty);
				contentText.Next().SetText(e.Attr("desc"));
			}
			//添加尺寸调整盒子
			for (int i = 1; i <= 8; i++)
			{
				e.Append(new Element("div").SetAttr("size_box", i));
			}

			if (e.Attr("cont") == null)
			{
				e.Insert(new Element("div").SetAttr("size_box", 9), 0);
			}
		}

		void ToDock(Element e)
		{
			// Elements marked abs never dock; elements that are not floating are left as they are.
			if (!e.AttrExists("float") || e.AttrExists("abs"))
			{
				return;
			}

			e.RemoveAttr("float");
			string field = e.Attr("field");

			//移除尺寸调整盒子
			e.S("div[size_box]").Destroy();
			// Height is cleared except for images, which keep their size.
			if (field != "Image")
			{
				e.SetStyleAttr("height", null);
			}
			//还原替换过的文本
			if (e.AttrExists("nv"))
			{
				// Restores the saved label, or an empty one, and puts the placeholder or current
				// time back in the value div.
				string text = e.Attr("old_text");
				if (text == null)
				{
					text = string.Empty;
				}
				e.Q("div").SetText(text);
				string text2 = "XXXXXX";
				if (field == "PrintTime")
				{
					text2 = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
				}
				e.Q("div").Next().SetText(text2);
			}
		}

		[Command("#mnu_chg_img")]
		void OnChangeImage(Element e)
		{
			Element sprite = panel.Q(".sprite:current");
			if (sprite == null || sprite.Attr("field") != "Image")
			{
				Alert("请选择图片元素");
				return;
			}
			string imgData = GetImageData();
			if (imgData == null)
			{
				return;
			}
			sprite.Q("picture").SetAttr("src", imgData);
			Window.SetTimeout(() => { sprite.Update(); }, 10);
		}

		[Command("#mnu_copy")]
		void OnCopyElement()
		{
			Element sprite = panel.Q(".sprite:current");
			if (sprite == null || sprite.Test("#content"))
			{
				Alert("请选择元素");
				return;
			}
			// The clone goes to the end of #content; only absolutely positioned clones are
			// shifted.
			Element v = sprite.Clone();
			panel.Q("#content").Append(v);
			if (v.StyleAttr("position") != "absolute")
			{
				return;
			}
			string pos = v.StyleAttr("left");
			string unit;
			decimal n;
			if (pos == null)
			{
				unit = "px";
				n = 0;
			}
			else
			{
				// The last two characters are taken as the unit: "12px" gives unit "px" and n 12,
				// so left becomes "16px"; a missing left becomes "4px".
				unit = pos.Substring(pos.Length - 2);
				n = pos.Substring(0, pos.Length - 2).ToDecimal();
			}
			v.SetStyleAttr("left", (n + 4) + unit);

			pos = v.StyleAttr("top");
			if (pos == null)
			{
				unit = "px";
				n = 0;
			}
			else
			{
				unit = pos.Substring(pos.Length - 2);
				n = pos.Substring(0, pos.Length - 2).ToDecimal();
			}
			v.SetStyleAttr("top", (n + 4) + unit);
			UpdateScrollbar();
		}

		[Command("#mnu_export")]
		void OnExportTemplate()
		{
			Element tr = Q("#template_list > tr:checked");
			if (tr == null)
			{
				Alert("请选择模板");
				return;
			}
			Row row = DB.Row("cfg_print_template_get", tr.RecId());
			if (row == null)
			{
				Alert("模板不存在");
				return;
			}
			string fileName = Utils.GetSaveFile(Hwnd(true), "打印模板(*.ptl)|*.ptl;|", null);
			if (fileName == null || fileName == string.Empty)
			{
				return;
			}
			// The template's JSON column is written as one base64 text, the format
			// OnImportTemplate reads back.
			string txt = Utils.Base64Encode((string)row["json"]);
			File.WriteAllText(fileName, txt);
			Alert("导出成功");
		}

		[Command("#mnu_import")]
		void OnImportTemplate()
		{
			Element tr = Q("#template_list > tr:checked");
			if (tr == null)
			{
				Alert("请选择模板");
				return;
			}
			string fileName = Utils.GetOpenFile(Hwnd(true), "打印模板(*.ptl)|*.ptl;|");
			if (fileName == null || fileName == string.Empty)
			{
				return;
			}
			FileStream sr = new FileStream(fileName, FileMode.Open);
			// Files over 1 MB (1048576 bytes) are rejected before anything is read.
			if (sr.Length > 1024 * 1024)
			{
				sr.Close();
				Alert("文件大小不能超过1M");
				return;
			}
			sr.Seek(0, SeekOrigin.Begin);
			byte[] buf = new byte[sr.Length];
			// A short read is treated as a failure and nothing is stored.
			if (sr.Read(buf, 0, buf.Length) != buf.Length)
			{
				sr.Close();
				Alert("读文件失败");
				return;
			}
			sr.Close();
			string txt;
			try
			{
				// File bytes become UTF-8 text, that text is base64-decoded, and the result is
				// decoded as UTF-8 JSON; invalid base64 raises the caught FormatException.
				txt = Encoding.UTF8.GetString(Convert.FromBase64String(Encoding.UTF8.GetString(buf)));
			}
			catch (FormatException)
			{
				Alert("文件格式不正确");
				return;
			}
			dynamic json = JSON.SafeDecode(txt, null);
			if (json == null)
			{
				Alert("文件格式不正确");
				return;
			}
			// The imported JSON replaces the content of the template selected in the list.
			DB.Exec("cfg_print_template_update2", txt, tr.RecId());
			Alert("导入成功");
		}

		[Event(Code = 1, Cmd = 0x0C, Target = "#content .sprite:not([float])")]
		bool OnDragRequest(Element e, MouseArguments evt)
		{
			// Returns true only when the pointer is within 20 px of the sprite's right edge; the
			// target selector limits this to docked sprites.
			return e.GetLocation(ElementAreas.SELF_RELATIVE).right - evt.X < 20;
		}

		[Event(Code = 1, Cmd = 0x03 + 0x100 + 0x8000, Target = "#content .sprite[table] tr.header")]
		bool OnDragTabHeaderCheck(Element e, MouseArguments evt)
		{
			if (evt.Dragging == null)
			{
				return true;
			}
			// Returns false only when the dragged element is a cell of this same header row.
			return !e.Equals(evt.Dragging.Parent);
		}

		[Event(Code = 1, Cmd = 0x0C, Target = "#content .sprite")]
		bool OnDragSpriteCheck(Element e, MouseArguments evt)
		{
			return evt.IsOnIcon;
		}

		[MouseDown("#panel .sprite,#content")]
		void OnClickSprite(Element e, MouseArguments evt)
		{
			// Only the main mouse button changes the selection.
			if (evt.ButtonState != (uint)MouseButtons.MAIN_MOUSE_BUTTON)
			{
				return;
			}
			Element sprite = evt.Target.SelectParent(".sprite");
			Element td = null;
			int colID = -1;
			if (sprite != null && sprite.AttrExists("table"))
			{
				td = evt.Target.SelectParent("td");
				if (td != null)
				{
					//获取TD元素的平面序数
					Element tr = td.Parent;
					// Flat cell index assumes equal cell counts per row: in rows of 4 cells, cell
					// 2 of row 1 gives 4 * 1 + 2 = 6.
					colID = tr.ChildrenCount * tr.Index + td.Index;
				}
			}

			if (lastSubElementID == colID && lastElementID == sprite.UID)
			{
				return;
			}
			SetCurObject(sprite, td);
			SyncStyle(sprite, colID);
		}

		string GetImageData()
		{
			// Returns a data URI such as "data:image/png;base64,...", or null after any rejection.
			string fileName = Utils.GetOpenFile(Hwnd(true), "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|");
			if (fileName == null)
			{
				return null;
			}
			// At least five characters are needed so the four-character extension check has a name
			// before it.
			if (fileName.Length <= 4)
			{
				Alert("文件路径有误");
				return null;
			}

			// Lower-casing accepts ".PNG"; four-character extensions such as ".jpeg" are rejected.
			string suffix = fileName.Right(4).ToLower();
			if (suffix != ".png" && suffix != ".jpg" && suffix != ".gif")
			{
				Alert("图片必须是png,jpg,gif");
				return null;
			}

			FileStream sr;
			try
			{
				sr = new FileStream(fileName, FileMode.Open);
				// Images over 16 KB (16384 bytes) are rejected.
				if (sr.Length > 16 * 1024)
				{
					sr.Close();
					Alert("文件大小不能超过16KB");
					return null;
				}
				sr.Seek(0, SeekOrigin.Begin);
				byte[] buf = new byte[sr.Length];
				if (sr.Read(buf, 0, buf.Length) < buf.Length)
				{
					sr.Close();
					Alert("文件读取错误");
					return null;
				}
				sr.Close();

				string base64 = Convert.ToBase64String(buf);
				return "data:image/" + suffix.Substring(1) + ";base64," + base64;
			}
			catch (IOException)
			{
				Alert("文件读取错误");
				return null;
			}
		}

		[KeyDown("#content")]
		bool OnDocKeyDown(Element e, KeyArguments evt)
		{
			//删除元素
			if (evt.KeyCode == 0x2Eu)
			{
				Element sprite = panel.Q(".sprite:current");
				// The root and any sprite in edit state are never deleted.
				if (sprite == null || sprite.Test("[edit],#content"))
				{
					return false;
				}
				sprite.Destroy();
				UpdateScrollbar();
				return true;
			}
			else if ((evt.AltState & (uint)KeyboardStates.CONTROL_KEY_PRESSED) != 0 && evt.KeyCode == (uint)'S')
			{
				//ctrl+s 保存模板
				OnClickSave();
			}
			else if ((evt.AltState & (uint)KeyboardStates.CONTROL_KEY_PRESSED) != 0 && evt.KeyCode == (uint)'C')
			{
				//ctrl+c 复制元素
				OnCopyElement();
			}
			return false;
		}

		[KeyDown("#prop_list td")]
		bool OnPropKeyDown(Element e, KeyArguments evt)
		{
			//ctrl+k 插入全角空格
			if ((evt.AltState & (uint)KeyboardStates.CONTROL_KEY_PRESSED) != 0
				&& evt.KeyCode == (uint)'K' && e.CtrlType() == CtlType.CTL_EDIT)
			{
				// Inserts the full-width space U+3000.
				e.Xcall("insertText", "　");
			}
			return false;//让htmlayout继续处理按键事件
		}

		[SelectChanged("#font_name")]
		void OnChangeFontName(Element e)
		{
			dynamic val = e.GetValue();
			// The font name is quoted so names with spaces stay one family.
			SetSpriteStyle("font-family", "\"" + val + "\"");
		}

		[SelectChanged("#font_size")]
		void OnChangeFontSize(Element e)
		{
			// Drops the first two characters of the selected value and appends pt, so a value
			// "f_12" becomes "12pt".
			string val = ((string)e.GetValue()).Substring(2) + "pt";
			SetSpriteStyle("font-size", val);
		}

		[ButtonStateChanged("#font_color")]
		void OnChangeFontColor(Element e)
		{
			string color = (string)e.GetValue();
			SetSpriteStyle("color", color);
		}

		[SelectChanged("#border_style")]
		void OnChangeBorderStyle(Element e)
		{
			Element o = panel.Q(".sprite:current");
			if (o == null)
			{
				return;
			}
			dynamic val = e.GetValue();
			// Border style is kept as the bstyle attribute, not as a CSS property.
			o.SetAttr("bstyle", val);
		}

		[Click("#btn_bold")]
		void OnBoldChange(Element e)
		{
			// Unchecking passes null instead of a value.
			SetSpriteStyle("font-weight", e.GetValue().ToBool() ? "bold" : null);
		}

		[Click("#btn_italic")]
		void OnItalicChange(Element e)
		{
			SetSpriteStyle("font-style", e.GetValue().ToBool() ? "italic" : null);
		}

		[Click("#btn_underline")]
		void OnUnderlineChange(Element e)
		{
			SetSpriteStyle("text-decoration", e.GetValue().ToBool() ? "underline" : null);
		}

		[Click("[name=text_align]")]
		void OnTextAlignChange()
		{
			string val = Q("[name=text_align]:checked").Attr("value");
			SetTextAlign(val);
		}

		[Click("#btn_margin_plus")]
		void OnMarginPlus(Element e)
		{
			Element sprite = panel.Q(".sprite:current");
			if (sprite == null)
			{
				return;
			}
			string css = sprite.StyleAttr("margin-top");
			// A sprite with no margin-top counts as 2 mm; the new value is set on all four sides,
			// so 2 becomes 3mm.
			decimal n = css == null ? 2 : CssToMM(css).ToDecimal();
			sprite.SetStyleAttr("margin", (n + 1) + "mm");
			SyncStyle(sprite);
		}

		[Click("#btn_margin_minus")]
		void OnMarginMinus(Element e)
		{
			Element sprite = panel.Q(".sprite:current");
			if (sprite == null)
			{
				return;
			}
			string css = sprite.StyleAttr("margin-top");
			decimal n = css == null ? 2 : CssToMM(css).ToDecimal();
			// Never goes below 0: 3 gives 2mm, while 1 or anything below gives 0mm.
			sprite.SetStyleAttr("margin", (n > 1 ? (n - 1) : 0) + "mm");
			SyncStyle(sprite);
		}

		[Click("#btn_padding_plus")]
		void OnPaddingPlus(Element e)
		{
			Element sprite = panel.Q(".sprite:current");
			if (sprite == null)
			{
				return;
			}
			// Padding is handled as a unitless number through SpritePadding and SetSpritePadding;
			// the minus button floors it at 0 the same way as margin.
			string css = SpritePadding(sprite, "padding-top");
			decimal n = css.ToDecimal();
			SetSpritePadding("padding", (n + 1) + "");
			SyncStyle(sprite);
		}

		[Click("#btn_padding_minus")]
		void OnPaddingMinus(Element e)
		{
			Element sprite = panel.Q(".sprite:current");
			if (sprite == null)
			{
				return;
			}
			string css = SpritePadding(sprite, "padding-top");
			decimal n = css.ToDecimal();
			SetSpritePadding("padding", (n > 1 ? (n - 1) : 0).ToString());
			SyncStyle(sprite);
		}

		[Command("#mnu_sel_parent")]
		void OnSelectParent()
		{
			Element sprite = panel.Q(".sprite:current");
			if (sprite == null)
			{
				return;
			}
			// With a table cell selected, the first step up selects the whole table; otherwise the
			// nearest ancestor sprite is selected.
			if (sprite.AttrExists("table"))
			{
				Element td = sprite.Q("td[current]");
				if (td != null)
				{
					td.RemoveAttr("current");
					SetCurObject(sprite);
					SyncStyle(sprite);
					return;
				}
			}
			Element p = sprite.P(".sprite");
			if (p != null)
			{
				SetCurObject(p);
				SyncStyle(p);
			}
		}

		[Command("#mnu_del")]
		void OnDeleteSprite()
		{
			Element sprite = panel.Q(".sprite:current");
			// The #content root itself can never be deleted.
			if (sprite == null || sprite.Test("#content"))
			{
				return;
			}
			sprite.Destroy();
			UpdateScrollbar();
		}
		#endregion
	}
}
