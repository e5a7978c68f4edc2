/*
 * Edits operation reasons grouped by class. The #class_list tree picks a class and #reason_list
 * shows that class's reasons. An optional reason_type argument locks the tree to one class. After
 * every bind, built-in rows get a read-only title and a disabled is_disabled control. New rows are
 * cloned from #reason_tmp, and the move buttons swap priorities and mark rows changed. Save
 * gathers new and edited rows into a JSON array, passes it to sys_import_tmp, and then calls
 * cfg_oper_reason_update_insert with the selected class id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/reason_list.html",
                Style = Style.WS_CHILD | Style.WS_CAPTION | Style.WS_THICKFRAME,
                Title = "原因列表", Width = 900, Height = 600)]
    public class ReasonListWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Both elements are assigned in OnLoad and used by every handler, so the handlers rely on
        /// OnLoad having run.
        /// </summary>
        private Element m_elList;
        private Element m_elTree;

        protected override void OnLoad()
        {
            m_elList = Q("#reason_list");
            m_elTree = Q("#class_list");
            int nClassID = 0;
            //判断是否传递了类型参数
            if (args != null && args.ContainsKey("reason_type"))
            {
                nClassID = (int)args["reason_type"];
            }
            Element elCheckedItem;
            if (nClassID > 0)
            {
                // Every option whose value differs from the requested class is disabled, so only
                // that class can be picked. Returning false keeps the walk going over all options.
                m_elTree.ForEach(delegate(Element el)
                {
                    if (el.Attr("value").ToInteger() != nClassID)
                    {
                        el.SetState(ElementState.STATE_DISABLED,
                            0, true);
                    }
                    return false;
                }, "option[value]");
                elCheckedItem = m_elTree.Q(string.Format("option[value={0}]", nClassID));//禁用其它类型
            }
            else
            {
                elCheckedItem = m_elTree.Q("option[value]");
            }
            // If the requested class is not in the tree, or the tree has no options, the list
            // stays unbound.
            if (elCheckedItem == null)
            {
                return;
            }
            // The class id is read back from the chosen option, so with no reason_type the first
            // option's value is used.
            nClassID = elCheckedItem.Attr("value").ToInteger();
            elCheckedItem.SetState(ElementState.STATE_CHECKED, 0, true);
            elCheckedItem.SetState(ElementState.STATE_CURRENT, 0, true);
            m_elList.DbBind("cfg_oper_reason_list", nClassID);
            HandleRows();
        }

        [SelectChanged("#class_list")]
        private void OnSelectClassChanged()
        {
            int nClassID = m_elTree.GetValue().ToInteger();
            if (nClassID <= 0)
            {
                return;
            }
            m_elList.DbBind("cfg_oper_reason_list", nClassID);
            HandleRows();
        }

        /// <summary>
        /// Binding rebuilds the rows, so this runs after each DbBind and after the post-save
        /// refresh to lock built-in rows again.
        /// </summary>
        protected void HandleRows()
        {
            m_elList.ForEach(delegate(Element el)
                {
                    el.Q("[field=title]")
                        .SetState(ElementState.STATE_READONLY, 0, true);
                    //内置原因一律不允启用
                    el.Q("[field=is_disabled]")
                        .SetState(ElementState.STATE_DISABLED, 0, true);
                },
                "tr[data-is_builtin=1]");
        }

        [Click("#btn_add")]
        private void OnClickAdd()
        {
            int nTreeFocusID = m_elTree.GetValue().ToInteger();
            if (nTreeFocusID <= 0)
            {
                Alert("请先选择左侧原因列表!");
                return;
            }
            // The cloned row is flagged is_new=1 and has no rec_id, so save treats it as id 0.
            Element elNew = Q("#reason_tmp tr").Clone();
            m_elList.Append(elNew);
            elNew.SetAttr("is_new", "1");
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            int nTreeFocusID = m_elTree.GetValue().ToInteger();
            if (nTreeFocusID <= 0)
            {
                Alert("请先选择左侧原因列表!");
                return;
            }
            // detail collects [id, query string] pairs. bIngore records that the user agreed to
            // skip blank new rows, so that question is asked at most once per save. bReturn aborts
            // the save after both loops.
            List<object> detail = new List<object>();
            bool bIngore = false;
            bool bReturn = false;
            m_elList.ForEach(delegate(Element el)
            {
                bool bNew = false;
                int nRecID = 0;
                if (el.AttrExists("is_new") && el.Attr("is_new") == "1")
                {
                    bNew = true;
                }
                if (el.AttrExists("rec_id"))
                {
                    nRecID = (int)el.RecId();
                }
                string strTitle = el.Q("[field=title]")
                    .GetValue().ToString().Trim();
                int disabled = el.Q("[field=is_disabled]").GetValue().ToBool() ? 1 : 0;
                // An existing row with a blank title alerts, gets checked so the user sees it, and
                // stops the loop, and nothing is then saved.
                if (nRecID > 0 && strTitle == string.Empty)
                {
                    Alert("原因描述为空!");
                    bReturn = true;
                    el.SetState(ElementState.STATE_CHECKED, 0, true);
                    return true;//break;
                }
                // For a blank new row, the first one triggers a question. Cancelling aborts the
                // save, while accepting skips that row and every later blank new row without
                // asking again.
                if (nRecID == 0 && strTitle == string.Empty)
                {
                    //全新的新行,描述为空的时候，提示警告
                    //直接跳过不保存
                    if (bIngore)
                    {
                        return false;//continue;
                    }
                    if (!Confirm("新建描述为空,继续保存将忽略为空的记录,是否继续"))
                    {
                        bReturn = true;
                        return true;//break;
                    }
                    bIngore = true;
                    //继续操作忽略最终值为空的记录
                    return false;//continue 
                }
                // A row is queued only if it is new or its title or disabled flag differs from the
                // loaded data-* values; rows marked changed are queued by the second pass.
                if (!el.AttrExists("changed") && (bNew || strTitle != el.Attr("data-title") || disabled != el.Attr("data-is_disabled").ToInteger()))
                {
                    Dictionary<string, object> Row
                        = el.Inputs("[field]:not([not_update]):not([not_insert])");
                    // Priority falls back to 0 when the row has no priority data.
                    Row["priority"] = el.GetData("priority", 0);
                    detail.Add(new object[] { nRecID, Window.ToQueryParam(Row) });
                }
                return false;
            }, "tr:not(.header)");

            // Rows marked changed (edited or reordered) are queued here.
            m_elList.ForEach(element =>
            {
                if (element.Field("title").GetValue().ToString().Trim() == string.Empty)
                {
                    return;
                }
                Dictionary<string, object> Row = element.Inputs("[field]:not([not_update]):not([not_insert])");
                long nRecId = element.RecId();
                Row["priority"] = element.GetData("priority");
                detail.Add(new object[] { nRecId, Window.ToQueryParam(Row) });
            }, "tr[changed]");

            // The second pass runs even after an abort, but its entries are thrown away here.
            if (detail.Count <= 0 || bReturn)
            {
                return;
            }

            // The array is stored first, then the update call receives only the class id. Only
            // that second call is inside the try block.
            DB.Exec("sys_import_tmp", JSON.Stringify(detail));
            try
            {
                DB.Exec("cfg_oper_reason_update_insert", nTreeFocusID);
            }
            catch (Exception err)
            {
                // A database error whose message contains "Duplicate" is reported as a repeated
                // reason description. Any other error is shown with its message.
                if (err.Message.Contains("Duplicate"))
                {
                    Alert("存在重复的原因描述!");
                    return;
                }
                Alert(string.Format("保存失败:{0}", err.Message));
                return;
            }
            Alert("保存成功!");
            m_elList.Xcall("refresh");
            HandleRows();
        }

        [Click("#btn_moveup")]
        private void OnClickMoveup()
        {   
            Element sel = Q("#reason_list> tr:checked");
            if (sel == null)
            {
                Alert("请选择行！");
                return;
            }
            Element prev = sel.Prev();
            if (prev == null)
            {
                return;
            }
            // A row at index 0 is never swapped into, so the row at index 1 cannot move higher.
            if (prev.Index < 1)
            {
                return;
            }
            int temp = prev.GetData("priority");
            prev.SetAttr("changed", true, true)
                .SetData("priority", sel.GetData("priority"));
            sel.SetAttr("changed", true, true)
                .SetData("priority", temp);
            sel.Swap(prev);
            Q("#reason_list").Update(true);
        }

        [Click("#btn_movedown")]
        private void OnClickMovedown()
        {
            Element sel = Q("#reason_list> tr:checked");
            if (sel == null)
            {
                Alert("请选择行！");
                return;
            }
            Element next = sel.Next();
            if (next == null)
            {
                return;
            }
            if (next.Index < 1)
            {
                return;
            }
            // Same exchange as moving up: the two priority values trade places, both rows are
            // marked changed for save, and the rows swap positions.
            int temp = next.GetData("priority");
            next.SetAttr("changed", true, true)
                .SetData("priority", sel.GetData("priority"));
            sel.SetAttr("changed", true, true)
                .SetData("priority", temp);
            sel.Swap(next);
            Q("#reason_list").Update(true);
        }
    }
}
