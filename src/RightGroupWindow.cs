using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
	[Window(Title = "权限组管理", View = "setting/safety/right_group_manage.html", Width = 900, Height = 600, Style = Style.WS_OVERLAPPEDWINDOW | Style.WS_THICKFRAME)]
	internal class RightGroupWindow : BaseWindow<object>
	{
		/// <summary>
		/// Holds the option's text from before editing began. Escape puts it back on a group that
		/// is already saved, and OnAddGroup clears it for a new group.
		/// </summary>
		private string editContent = string.Empty;

		public RightGroupWindow()
		{
		}

		protected override void OnLoad()
		{
			// The employee list is attached to its data procedure here. OnSelectGroup later binds
			// it with the selected group id.
			this.Q("#employee_list").Xcall("attach", new object[]
			{
				"cfg_employee_right_group_employee"
			});
		}

		[KeyDown("#group_root > option[edit]")]
		private bool OnKeyDown(Element e, KeyArguments evt)
		{
			bool result;
			// Enter (13) commits the edit through the same path as losing focus. Escape (27) on a
			// saved group (nonzero value) leaves edit mode and restores editContent; on an unsaved
			// option (value 0) it removes the option. Returning true marks the key as handled, and
			// every other key returns false.
			if (evt.KeyCode == 13u)
			{
				this.OnLostEditFocus(e);
				result = true;
			}
			else
			{
				if (evt.KeyCode == 27u)
				{
					if (e.AttrInt("value", 0) != 0)
					{
						e.RemoveAttr("edit", true);
						e.Child(0).SetValue(this.editContent, true);
					}
					else
					{
						e.Destroy(true);
					}
					result = true;
				}
				else
				{
					result = false;
				}
			}
			return result;
		}

		[KeyDown("#group_root > option:not([edit])")]
		private bool OnKeyDown2(Element e, KeyArguments evt)
		{
			// F2 (113) on an option that is not being edited starts renaming the checked group, as
			// the modify button does. The method returns false, so the key is not consumed.
			if (evt.KeyCode == 113u)
			{
				this.OnModifyGroup();
			}
			return false;
		}

		[LostFocus("#group_root > option[edit]")]
		private void OnLostEditFocus(Element el)
		{
			string groupName = el.Child(0).GetText().Trim();
			// A value of 0 means the option has not been inserted yet. There are three cases: an
			// empty name on a new option discards it; an empty name on a saved group alerts and
			// refocuses, leaving it in edit mode; otherwise edit mode ends and the group is
			// updated or inserted.
			int num = el.AttrInt("value", 0);
			if (string.IsNullOrEmpty(groupName) && num == 0)
			{
				el.Destroy(true);
			}
			else
			{
				if (string.IsNullOrEmpty(groupName))
				{
					this.Alert("内容不能为空,请重新输入！", false, "旺店通WMS");
					el.Child(0).SetState(ElementState.STATE_FOCUS, default(ElementState), true);
				}
				else
				{
					el.RemoveAttr("edit", true);
					if (num != 0)
					{
						try
						{
							// The rename sends -1 as field_rights. OnSave calls the same procedure
							// with an empty group_name and the computed bit mask instead.
							DB.Exec("cfg_right_group_update", new Dictionary<string, object>
							{
								{ "group_id", num },
								{ "group_name", groupName },
								{ "field_rights", -1 }
							});
						}
						catch (DbException ex)
						{
							this.ShowException(ex);
							// On failure the edit attribute and focus are restored, so the user
							// can correct the name in place.
							el.SetAttr("edit", string.Empty, true).Child(0).SetState(ElementState.STATE_FOCUS, default(ElementState), true);
						}
					}
					else
					{
						try
						{
							Row row = DB.Row("cfg_right_group_insert", new Dictionary<string, object>
							{
								{ "group_name", groupName }
							});
							// Storing the new id in value makes later edits take the update branch
							// and lets delete find the group.
							el.SetAttr("value", row["group_id"], true);
						}
						catch (DbException ex)
						{
							// The unique-key name is mapped to a message saying the group already
							// exists.
							this.ShowException(ex, new Dictionary<string, string>
							{
								{
									"UK_sys_user_role_name",
									"权限组已存在"
								}
							});
							el.SetAttr("edit", string.Empty, true).Child(0).SetState(ElementState.STATE_FOCUS, default(ElementState), true).Xcall("selectAll", new object[]
							{
								true
							});
						}
					}
				}
			}
		}

		[Click("#btn_add_group")]
		private void OnAddGroup()
		{
			this.editContent = string.Empty;
			// The new option has no value attribute, so AttrInt reads 0 and the option counts as
			// unsaved until insertion. Its first child gets focus so typing starts at once.
			new Element("option", null).SetAttr("edit", string.Empty, true).AppendTo(this.Q("#group_root"), true).Child(0).SetState(ElementState.STATE_FOCUS, default(ElementState), true);
		}

		[Click("#btn_chg_group")]
		private void OnModifyGroup()
		{
			Element element = this.Q("#group_root > option:checked");
			if (element == null)
			{
				this.Alert("请选择权限组", false, "旺店通WMS");
			}
			else
			{
				Element editor = element.SetAttr("edit", string.Empty, true).Child(0).SetState(ElementState.STATE_FOCUS, default(ElementState), true);
				editor.Xcall("selectAll", new object[]
				{
					true
				});
				// The value is captured after edit mode is entered, so Escape can restore exactly
				// this text.
				this.editContent = ((string)editor.GetValue()).Trim();
			}
		}

		[Click("#btn_del_group")]
		private void OnDeleteGroup()
		{
			Element element = this.Q("#group_root > option:checked");
			if (element == null)
			{
				this.Alert("请选择要删除的权限组！", false, "旺店通WMS");
			}
			else
			{
				if (!this.Confirm("确定删除权限组？", "旺店通WMS"))
				{
					return;
				}
				int num = element.AttrInt("value", 0);
				try
				{
					// The option is removed only after the delete succeeds. On a DbException it
					// stays, and the user is told the group is in use.
					DB.Exec("cfg_right_group_delete", num);
					element.Destroy(true);
				}
				catch (DbException ex)
				{
					this.ShowException(ex, "使用中，不能删除！");
				}
			}
		}

		[SelectChanged("#right_group")]
		private void OnSelectGroup()
		{
			// A null value means no group is selected, so the rights panel is disabled. Otherwise
			// the changed markers are cleared, the current tab is rebound through OnBindTab with
			// the group id, and the employee list is reloaded.
			object value = this.Q("#right_group").GetValue();
			if (value == null)
			{
				this.Q("#right").SetState(ElementState.STATE_DISABLED, default(ElementState), true);
			}
			else
			{
				this.Q("#right").SetState(default(ElementState), ElementState.STATE_DISABLED, true);
				this.S("#right option[changed]").RemoveAttr("changed");
				this.BindTab("#right > .tabs", new Action<string, Element, int>(this.OnBindTab), value, new object[0]);
				this.Q("#employee_list").DbBind("cfg_employee_right_group_employee", new object[]
				{
					value
				});
			}
		}

		[Expanded("#right")]
		private void OnTabsSwitch()
		{
			// Expanding the panel repeats the full refresh for the selected group.
			this.OnSelectGroup();
		}

		/// <summary>
		/// Dispatches on the tab name, and a null or unknown name does nothing. The shown branches
		/// never read el, which is why OnSave and the reset button pass null.
		/// </summary>
		private void OnBindTab(string name, Element el, int groupId)
		{
			if (name != null)
			{
				if (!(name == "rights"))
				{
					if (!(name == "owner"))
					{
						if (!(name == "warehouse"))
						{
							if (!(name == "field"))
							{
								if (name == "other_rights")
								{
									Row row = DB.Row("cfg_right_group_get", new object[]
									{
										groupId
									});
									if (row != null)
									{
										// field_rights is a bit mask in which an option with value
										// n is checked when bit n is set. For example, rights 5
										// (binary 101) checks options 0 and 2. The field and
										// other_rights tabs read the same integer.
										int rights = (int)row["field_rights"];
										this.ForEach(delegate(Element element)
										{
											int num = element.AttrInt("value", 0);
											element.ChangeState((rights & 1 << num) != 0, ElementState.STATE_CHECKED, true);
										}, "#other_rights_list option");
									}
								}
							}
							else
							{
								Row row = DB.Row("cfg_right_group_get", new object[]
								{
									groupId
								});
								int rights = (int)row["field_rights"];
								this.ForEach(delegate(Element element)
								{
									int num = element.AttrInt("value", 0);
									element.ChangeState((rights & 1 << num) != 0, ElementState.STATE_CHECKED, true);
								}, "#field_list option");
							}
						}
						else
						{
							Element warehouseList = this.Q("#warehouse_list");
							// Every check is cleared first, then each option whose value matches a
							// returned warehouse_id is checked. Ids without a matching option are
							// skipped.
							foreach (Element element2 in warehouseList.Children)
							{
								element2.SetState(default(ElementState), ElementState.STATE_CHECKED, true);
							}
							RowSet rowSet = DB.Rows("cfg_right_group_warehouse_get", new object[]
							{
								groupId
							});
							foreach (Row row2 in rowSet)
							{
								int num = (int)row2["warehouse_id"];
								Element element3 = warehouseList.Q(string.Format("option[value={0}]", num));
								if (element3 != null)
								{
									element3.SetState(ElementState.STATE_CHECKED, default(ElementState), true);
								}
							}
						}
					}
					else
					{
						Element ownerList = this.Q("#owner_list");
						// Same pattern as warehouses: clear every check, then check the options
						// matching the returned owner_id rows.
						foreach (Element element4 in ownerList.Children)
						{
							element4.SetState(default(ElementState), ElementState.STATE_CHECKED, true);
						}
						RowSet rowSet = DB.Rows("cfg_right_group_owner_get", new object[]
						{
							groupId
						});
						foreach (Row row3 in rowSet)
						{
							int num = (int)row3["owner_id"];
							Element element5 = ownerList.Q(string.Format("option[value={0}]", num));
							if (element5 != null)
							{
								element5.SetState(ElementState.STATE_CHECKED, default(ElementState), true);
							}
						}
					}
				}
				else
				{
					this.LoadRights(groupId);
				}
			}
		}

		/// <summary>
		/// Returns -1 for a non-option or an option without a value, and the parent ignores such
		/// nodes. Otherwise it returns 0 for none checked, 1 for mixed, or 2 for all checked. A
		/// node with children takes its state from them alone; a node without children uses map
		/// membership.
		/// </summary>
		private int LoadNode(Element e, Dictionary<string, int> map)
		{
			int result;
			if (e.TagName != "option")
			{
				result = -1;
			}
			else
			{
				string text = e.Attr("value");
				if (string.IsNullOrEmpty(text))
				{
					result = -1;
				}
				else
				{
					int childrenCount = e.ChildrenCount;
					int num = -1;
					for (int i = 0; i < childrenCount; i++)
					{
						// Children are merged: the first counted result is kept and any differing
						// one gives 1. For example, children 2 and 0 give 2, then 1, so the parent
						// shows as incomplete.
						int num2 = this.LoadNode(e.Child(i), map);
						if (num2 != -1)
						{
							if (num == -1)
							{
								num = num2;
							}
							else if (num2 != num)
							{
								num = 1;
							}
						}
					}
					bool flag = map.ContainsKey(text);
					// oval records whether this code was granted in the database. OnSave compares
					// the current state against it to find what changed.
					e.SetAttr("oval", flag ? 1 : 0, true);
					if (num == -1)
					{
						if (flag)
						{
							e.SetState(ElementState.STATE_CHECKED, ElementState.STATE_INCOMPLETE, true);
							num = 2;
						}
						else
						{
							e.SetState(default(ElementState), ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE, true);
							num = 0;
						}
					}
					else if (num == 0)
					{
						e.SetState(default(ElementState), ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE, true);
					}
					else if (num == 1)
					{
						e.SetState(ElementState.STATE_INCOMPLETE, ElementState.STATE_CHECKED, true);
					}
					else if (num == 2)
					{
						e.SetState(ElementState.STATE_CHECKED, ElementState.STATE_INCOMPLETE, true);
					}
					result = num;
				}
			}
			return result;
		}

		private void LoadRights(int groupId)
		{
			// Only the keys matter here, as a set of granted right codes; the stored 1 is never
			// read.
			Dictionary<string, int> dictionary = new Dictionary<string, int>();
			RowSet rowSet = DB.Rows("cfg_group_right_get", new object[]
			{
				groupId
			});
			foreach (Row row in rowSet)
			{
				dictionary[(string)row["right_code"]] = 1;
			}
			Element element = this.Q("#rights_tree");
			int childrenCount = element.ChildrenCount;
			for (int i = 0; i < childrenCount; i++)
			{
				this.LoadNode(element.Child(i), dictionary);
			}
			// The save button starts disabled after a fresh load, and OnSave disables it again
			// after saving.
			this.Q("#btn_save").SetState(ElementState.STATE_DISABLED, default(ElementState), true);
		}

		[Click("#btn_save")]
		private void OnSave(Element e)
		{
			object value = this.Q("#right_group").GetValue();
			if (value == null)
			{
				this.Alert("请选择权限组", false, "旺店通WMS");
			}
			else
			{
				// One list is reused by every section that follows and is cleared after each one.
				List<object> pars = new List<object>();
				this.Q("#rights_tree").Traverse(delegate(Element el)
				{
					if (el.TagName == "option")
					{
						string text = el.Attr("value");
						if (!string.IsNullOrEmpty(text))
						{
							// A partially checked node counts as granted (1). Only nodes whose
							// state differs from oval are sent, as [code, flag] pairs.
							int num = el.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;
							if (num != el.AttrInt("oval", 0))
							{
								pars.Add(new object[]
								{
									text,
									num
								});
							}
						}
					}
				});
				if (pars.Count > 0)
				{
					// Each section stages its JSON with sys_import_tmp and then calls its own
					// change procedure with the group id. The owner and warehouse sections repeat
					// this same pair.
					DB.Exec("sys_import_tmp", new object[]
					{
						CommonUtil.JSON.Stringify(pars)
					});
					DB.Exec("cfg_group_right_chg", new object[]
					{
						value
					});
					// After the write, oval is moved to the current state, so the next save sends
					// only new differences.
					this.Q("#rights_tree").Traverse(delegate(Element el)
					{
						if (el.TagName == "option")
						{
							int num = el.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;
							if (num != el.AttrInt("oval", 0))
							{
								el.SetAttr("oval", num, true);
							}
						}
					});
					pars.Clear();
				}
				if (this.Q("#owner_list option[changed]") != null)
				{
					// If any owner option is marked changed, the whole list is sent as [id, 1 or
					// 0] for every option, not only the changed ones.
					this.ForEach(delegate(Element element)
					{
						int num = element.AttrInt("value", 0);
						if (element.GetState(ElementState.STATE_CHECKED))
						{
							pars.Add(new int[]
							{
								num,
								1
							});
						}
						else
						{
							pars.Add(new int[]
							{
								num,
								0
							});
						}
					}, "#owner_list option");
					DB.Exec("sys_import_tmp", new object[]
					{
						CommonUtil.JSON.Stringify(pars)
					});
					DB.Exec("cfg_right_group_owner_chg", new object[]
					{
						value
					});
					this.S("#owner_list option[changed]").RemoveAttr("changed");
					pars.Clear();
				}
				if (this.Q("#warehouse_list option[changed]") != null)
				{
					// Same full-list resend as owners, here for warehouses.
					this.ForEach(delegate(Element element)
					{
						int num = element.AttrInt("value", 0);
						if (element.GetState(ElementState.STATE_CHECKED))
						{
							pars.Add(new int[]
							{
								num,
								1
							});
						}
						else
						{
							pars.Add(new int[]
							{
								num,
								0
							});
						}
					}, "#warehouse_list option");
					DB.Exec("sys_import_tmp", new object[]
					{
						CommonUtil.JSON.Stringify(pars)
					});
					DB.Exec("cfg_right_group_warehouse_chg", new object[]
					{
						value
					});
					this.S("#warehouse_list option[changed]").RemoveAttr("changed");
					pars.Clear();
				}
				if (this.Q("#field_list option[changed]") != null || this.Q("#other_rights_list option[changed]") != null)
				{
					// A list without edits is reloaded so its options reflect the stored values.
					if (this.Q("#field_list option[changed]") == null) this.OnBindTab("field", null, (int)value);
					if (this.Q("#other_rights_list option[changed]") == null) this.OnBindTab("other_rights", null, (int)value);
					// Both lists feed one mask, so both must be current before they are combined.
					// For example, field option 1 and other option 3 checked give 2 | 8 = 10.
					int rights = 0;
					this.ForEach(delegate(Element element)
					{
						int num = element.AttrInt("value", 0);
						if (element.GetState(ElementState.STATE_CHECKED))
						{
							rights |= 1 << num;
						}
					}, "#field_list option");
					this.ForEach(delegate(Element element)
					{
						int num = element.AttrInt("value", 0);
						if (element.GetState(ElementState.STATE_CHECKED))
						{
							rights |= 1 << num;
						}
					}, "#other_rights_list option");
					DB.Exec("cfg_right_group_update", new Dictionary<string, object>
					{
						{ "group_id", value },
						{ "group_name", string.Empty },
						{ "field_rights", rights }
					});
					this.S("#field_list option[changed]").RemoveAttr("changed");
					this.S("#other_rights_list option[changed]").RemoveAttr("changed");
				}
				// e is the save button, which is disabled once the save completes.
				e.SetState(ElementState.STATE_DISABLED, default(ElementState), true);
				this.Alert("保存成功！", false, "旺店通WMS");
			}
		}

		[Click("#btn_expand")]
		private void OnClickExpand()
		{
			this.ForEach(delegate(Element element)
			{
				// Expands every collapsed node in the rights tree; the close button below does the
				// reverse.
				if (element.GetState(ElementState.STATE_COLLAPSED))
				{
					element.SetState(ElementState.STATE_EXPANDED, default(ElementState), true);
				}
			}, "#rights_tree option");
		}

		[Click("#btn_close")]
		private void OnClickClose()
		{
			this.ForEach(delegate(Element element)
			{
				if (element.GetState(ElementState.STATE_EXPANDED))
				{
					element.SetState(ElementState.STATE_COLLAPSED, default(ElementState), true);
				}
			}, "#rights_tree option");
		}

		[Click(".btn_sel_all")]
		private void OnSelectAll(Element e)
		{
			// Finds the select widget inside the nearest named div. Every option is checked and
			// marked changed, so OnSave resends that list.
			Element element = e.SelectParent("div[name]", 0).Q("widget[type=select]");
			if (element != null)
			{
				element.S("option").SetState(ElementState.STATE_CHECKED);
				element.S("option").SetAttr("changed", 1);
			}
		}

		[Click(".btn_rsel")]
		private void OnRevSelect(Element e)
		{
			Element select = e.SelectParent("div[name]", 0).Q("widget[type=select]");
			if (select != null)
			{
				select.ForEach(delegate(Element element)
				{
					// Inverts each option's check. Every option is then marked changed, so the
					// whole list is saved.
					element.ChangeState(!element.GetState(ElementState.STATE_CHECKED), ElementState.STATE_CHECKED, true);
				}, "option");
				select.S("option").SetAttr("changed", 1);
			}
		}

		[Click(".btn_reset")]
		private void OnResetGropRight(Element e)
		{
			Element tabs = this.Q("#right > .tabs");
			Element element = this.Q(".strip > [panel]:current");
			if (element != null)
			{
				string name = tabs.Q(".strip > [panel]:current").Attr("panel");
				// A group value that is not an int is treated as 0, which disables the panel.
				// Otherwise the current tab is reloaded from the database, discarding unsaved
				// edits on it.
				int num = (this.Q("#right_group").GetValue() as int?) ?? 0;
				if (num == 0)
				{
					this.Q("#right").SetState(ElementState.STATE_DISABLED, default(ElementState), true);
				}
				else
				{
					this.OnBindTab(name, null, num);
				}
			}
		}
	}
}
