/*
 * Keeps a tree of saved searches, made of groups and leaf queries, in the server's user data and
 * in the local user_data table. Local rows are keyed qc_<key>--3--<tag>, and a parent_tag column
 * names the parent group's tag. With a key in args the window acts as a dialog and hands a cmd
 * back through args and EndDialog. Otherwise it sits in a container whose parent holds a
 * search_shortcut, and picking a leaf writes its saved parameters into the page element with the
 * matching persist and clicks that form's default button. Saves go to the server first, and the
 * tag it returns keys the local copy.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "common/search_condition.html", Title = "搜索管理", Width = 800, Height = 600,
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, NoBorder = true)]
    class SearchConditionWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// The #root option. It is the parent for top-level rows (parent_tag 0) and the fallback
        /// target when nothing suitable is checked. It is cleared on unload.
        /// </summary>
        private Element tree;
        /// <summary>
        /// The name an option had before a rename started, used by Esc and by a failed save to
        /// restore it. Empty means the option is new, so Esc removes it instead.
        /// </summary>
        private string editContent = string.Empty;
        public SearchConditionWindow() : base() { }
        protected override void OnLoad()
        {
            tree = Q("#root");
            // args may be null when the window is embedded. When a key is present, dockable must
            // be present too, because it is read without a check.
            if (args != null && args.ContainsKey("key"))
            {
                if (!args["dockable"].ToBool())
                {
                    Q("#dock_ico").SetStyleAttr("display", "none");
                }
                LoadByKey((string)args["key"]);
            }
            else
            {
                // Deferred through Queue: in embedded mode the rows load only after the shortcut
                // has been read from the container's parent.
                Queue(()=> {
                    string shortcut = Container().Parent.Attr("search_shortcut"); //好像不能调用Container()方法获取容器元素, 所以要作特殊处理
                    LoadByKey(shortcut);
                });
            }
        }
        protected override void OnUnload()
        {
            tree = null;
        }
        private void LoadByKey(string key)
        {
            // The pattern matches every saved search of this key at any tag; for example, key
            // order gives qc_order--3--%. The parent_tag filter in LoadByParent then picks out one
            // level.
            key = "qc_" + key + "--3--%";
            LoadByParent(key, tree, 0);
            tree.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_CHECKED);
        }
        private void LoadByParent(string key, Element parent, int parentTag)
        {
            // Rows with the higher user_id are appended first at each level.
            RowSet rows = LDB.Rows("select key,data,user_id from user_data where key like ? and parent_tag=? order by user_id desc", key, parentTag);
            foreach (Row row in rows)
            {
                string tmp = ((string)row["key"]);
                int pos = tmp.IndexOf("--3--");
                // The tag is everything after the --3-- marker, so qc_order--3--12 gives 12. It
                // becomes the option value and the parent_tag searched for the option's children.
                string tag = tmp.Substring(pos + 5);
                dynamic parseData = JSON.Parse((string)row["data"]);
                Dictionary<string, object> decodeData = (Dictionary<string, object>)JSON.Decode((string)row["data"]);
                Element li = new Element("option", parseData["memo"])
                    .SetAttr("value", tag)
                    //为了减少查询的肢体，本地库已经存放了一份data
                    .SetAttr("data",row["data"]) 
                    .SetAttr("parent_tag", parentTag)
                    .SetState(ElementState.STATE_EXPANDED);
                // A positive user_id marks the option private, and both renaming in OnModify and
                // saving on lost focus require that mark.
                if (row["user_id"]!=null&& row["user_id"].ToInteger() > 0)
                {
                    li.SetAttr("private", string.Empty);
                }
                // Only queries carry qps. Rows without qps are groups and can have children.
                if (decodeData.ContainsKey("qps"))
                {
                    li.SetAttr("leaf", string.Empty);
                }
                parent.Append(li);
                LoadByParent(key, li, ((string)tag).ToInteger());
            }
        }
        [SelectChanged("#search_tree")]
        void OnClickOption(Element e, BehaviorArguments evt)
        {
            if (Q(".flat_bar").AttrExists("modify")) return;
            Element option = evt.Source;
            if (option.AttrExists("leaf"))
            {
                // Dialog mode returns the saved JSON to the opener as a query command.
                if (args != null && args.ContainsKey("key"))
                {
                    args["cmd"] = "query";
                    args["query"] = option.Attr("data");
                    EndDialog(1);
                }
                else
                {
                    Element container = Container();
                    Element p = container.Root();
                    string shortcut = container.Parent.Attr("search_shortcut"); //好像不能调用Container()方法获取容器元素, 所以要作特殊处理
                    // The target is the page element whose persist attribute equals the shortcut.
                    // Without such an element, nothing is applied.
                    Element el = p.Q(string.Format("[persist={0}]", shortcut));
                    if (el == null) return;
                    //首先清空qp中的数据
                    el.ForEach((Element es) => {
                        //complete里面也有value
                        string defval = es.Attr("defval");
                        // A field with no defval is set to empty only when it is a text-like
                        // control. Other controls get null.
                        if (defval == null)
                        {
                            CtlType type = es.CtrlType();
                            if (type == CtlType.CTL_EDIT || type == CtlType.CTL_HIDDEN || type == CtlType.CTL_TEXTAREA
                                || type == CtlType.CTL_HTMLAREA || type == CtlType.CTL_PASSWORD)
                            {
                                defval = string.Empty;
                            }
                        };
                        es.SetValue(defval);
                        es.SetAttr("not_empty", null);
                    }, "[qp]:not([keep_qp])");
                    //查询条件后面的查询和重置隐藏
                    el.Q(".more_search").SetAttr("hq", null);
                    //然后把当前筛选条件设置到el&add_qp指定的容器中
                    dynamic dyn = JSON.Decode(option.Attr("data"));
                    // Each saved parameter goes into the field whose qp matches its name, and
                    // parameters with no such field are skipped. Fields that are not named keep
                    // the reset value.
                    foreach (KeyValuePair<string, object> kv in dyn["qps"])
                    {
                        Element ptr = el.Q(string.Format("[qp='{0}']",kv.Key));
                        if (ptr != null)
                            ptr.SetValue(kv.Value);
                    }
                    //添加容器的元素
                    string add_content = el.Attr("add_qp");
                    if (!string.IsNullOrEmpty(add_content))
                    {
                        Element adde = p.Q(add_content);
                        if (adde != null)
                        {
                            foreach (KeyValuePair<string, object> kv in dyn["qps"])
                            {
                                Element ptr = adde.Q(string.Format("[qp='{0}']", kv.Key));
                                if (ptr != null)
                                    ptr.SetValue(kv.Value);
                            }
                        }
                    }
                    el.Xcall("default");
                    //如果存在激活事件的搜索btn
                    Element o_el = el.Q("[qp][def_btn],[qp]");
                    if(o_el!=null)
                    {
                        string btn = o_el.Attr("def_btn");
                        if (btn == null)  //有些webUI中喜欢加Attr，btn可能为null
                        {
                            btn = o_el.StyleAttr("-def-btn");
                        }
                        if (!string.IsNullOrEmpty(btn))
                        {
                            Element def_btn_el = p.Q(btn);
                            if (def_btn_el != null)
                                def_btn_el.SendEvent(BehaviorEvents.BUTTON_CLICK);
                        }
                    }
                }
            }
        }
        [Click("#btn_reset")]
        void OnClickReset()
        {
            //在stockin_import_condition 查询条件对话框中清空查询条件
            //在其父窗口中清空已经选择的对象
            if (args != null && args.ContainsKey("key"))
            {
                args["cmd"] = "reset"; //在导入时点击本地化时，并不能销毁导入的资料
                EndDialog(1);
            }
            else
            {
                Element container = Container();
                string shortcut = container.Parent.Attr("search_shortcut");
                Element el = container.Root().Q(string.Format("[persist={0}]", shortcut));
                if (el == null) return;
                //重置时要清空用户的配置，包括已经重置的qp的值，以及保存的already_query_win的搜索的东西
                string key = "qp_" + shortcut;
                // On the server, the qp_ parameters are deleted as type 2 and the lw_ entry as
                // type 5. Locally, the qp row carries the --2--0 suffix while the lw row uses the
                // bare key.
                DB.Exec("cfg_user_data_delete", 2, key, 0); //清空线上的时候会清空user_id=0的一些参数
                key = key + "--2--0";
                LDB.Exec("delete from user_data where key=?", key);
                key = "lw_" + shortcut;
                DB.Exec("cfg_user_data_delete", 5, key, 0); 
                LDB.Exec("delete from user_data where key=?", key);
                el.Xcall("reset");
            }
        }
        private string getKey() //为了统一使用编辑的功能
        {
            if (args != null && args.ContainsKey("key"))
            {
                return (string)args["key"];
            }
            //好像不能调用Container方法获取容器元素, 所以要作特殊处理
            return Container().Parent.Attr("search_shortcut");
        }
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            Element cur = tree.Q("option:current");
            if (cur == null)
            {
                Alert("请选择要删除的搜索");
                return;
            }
            if (cur.Test("#root")) return;
            if (!Confirm("确定删除保存的搜索吗？")) return;
            int pt = cur.AttrInt("parent_tag", 0);
            int tag = cur.AttrInt("value", 1);
            string key = "qc_" + getKey();
            // Deletes the server row by type 3 and tag, then the local row. The deleted option's
            // children are then moved up to its parent so that they stay reachable.
            DB.Exec("cfg_user_data_delete", 3, key, tag);
            key = key + "--3--";
            LDB.Exec("delete from user_data where key=?", key + tag);
            key = key + "%";
            LDB.Exec("update user_data set parent_tag=? where key like ? and parent_tag=?", pt, key, tag); //update时不可以用后面带%
            // For a group, the parent's child options are rebuilt from the local table so that the
            // moved children show there. A leaf, or a group with no parent option, is simply
            // removed.
            if (!cur.AttrExists("leaf"))
            {
                Element pEl = cur.P("option",0);
                if (pEl != null)
                {
                    pEl.S("option").Destroy();
                    // key still ends in --3--%, the same pattern that LoadByKey uses.
                    LoadByParent(key, pEl, pt);
                    return;
                }
            }
            cur.Destroy();
        }
        [Click("#btn_new_group")]
        void OnNewGroup()
        {
            editContent = string.Empty;
            //添加到选择的option的父元素中
            Element selected = Q("#search_tree option:checked");
            // A checked leaf is replaced by its parent group, so the new group becomes the leaf's
            // sibling. With nothing checked, the new group goes under the root.
            if (selected != null)
            {
                if (selected.AttrExists("leaf"))
                {
                    selected = selected.P("option", 0);
                    if (selected == null)
                    {
                        selected = tree; //added to root
                    }
                }
            }
            else
            {
                selected = tree; //added to root
            }
            selected.SetState(ElementState.STATE_EXPANDED);
            Element text = new Element("text");
            // With no value attribute, the save sends tag 1 and then takes the tag the server
            // returns. An empty name on this unsaved option discards it.
            Element newGroupLi = new Element("option").SetAttr("edit").SetAttr("private")
                                 .SetAttr("parent_tag", selected.AttrInt("value", 0))
                                 .Append(text).SetState(ElementState.STATE_CHECKED);
            selected.Insert(newGroupLi, 1);
            text.SetState(ElementState.STATE_FOCUS);
            editContent = string.Empty;
        }

        [Click("#btn_cur_query")]
        void OnSaveCurrentQuery()
        {
            Element selected = Q("#search_tree option:checked");
            //只能在分组option下添加
            if (selected != null)
            {
                if (selected.AttrExists("leaf"))
                {
                    Alert("只能在分组下保存搜索！");
                    return;
                }
            }
            else
            {
                selected = tree; //added to root
            }
            selected.SetState(ElementState.STATE_EXPANDED);
            Element text = new Element("text");
            // The qps of this new leaf are gathered only when its name is confirmed, in
            // OnLostEditFocus.
            Element newGroupLi = new Element("option").SetAttr("edit").SetAttr("leaf").SetAttr("private")
                                 .SetAttr("parent_tag", selected.AttrInt("value", 0))
                                 .SetState(ElementState.STATE_CHECKED).Append(text);
            selected.Insert(newGroupLi, 1);
            text.SetState(ElementState.STATE_FOCUS);
            editContent = string.Empty;
        }
        [Click("#btn_modify")]
        //在modify模式下双击非私有的元素不允许修改
        [Event(Code = 1, Cmd = 65541, Target = "#search_tree[modify] option")]
        void OnModify()
        {
            editContent = string.Empty;
            Element selected = Q("#search_tree option:checked");
            if (selected == null)
            {
                Alert("请选择要编辑的分类！");
                return;
            }
            // Only private options can be renamed; any other option is ignored without a message.
            if (!selected.AttrExists("private")) return;
            // Setting edit switches on the key and lost-focus handlers for this option. Focusing
            // its text means that leaving the field triggers the save.
            Element text = selected.SetAttr("edit").SetState(ElementState.STATE_EXPANDED | ElementState.STATE_CHECKED)
                  .Child(0).SetState(ElementState.STATE_FOCUS);
            //双击之前全选，方便修改
            text.Xcall("selectAll", true);
            //获取原名称，当esc时恢复原来的名字
            editContent = ((string)text.GetValue()).Trim();
        }
        [KeyDown("#search_tree[modify] option:not([edit])")]
        bool OnKeyDown2(Element e, KeyArguments evt)
        {
            // Ignores keys that bubble up from child elements. Returning false lets other handlers
            // still see the key.
            if (!e.Equals(evt.Target)) return false;
            if (evt.KeyCode == 113u /* F2 */)
            {
                OnModify();
            }
            return false;
        }
        [KeyDown("#search_tree[modify] option[edit]")]
        bool OnKeyDown(Element e, KeyArguments evt)
        {
            if (evt.KeyCode == 13u /* Return */)
            {
                OnLostEditFocus(e);
                return true;
            }
            if (evt.KeyCode == 27u /* Esc */)
            {
                // A rename gets its old name back, and a new option, which has no saved name, is
                // removed.
                if(editContent!=string.Empty)
                {
                    e.RemoveAttr("edit");
                    e.Child(0).SetValue(editContent);
                }
                else
                {
                    e.Destroy();
                }
                return true;
            }
            return false;
        }
        [LostFocus("#search_tree[modify] option[edit][private]")]
        void OnLostEditFocus(Element el)
        {
            string input = el.Child(0).GetText().Trim();
            int tag = el.AttrInt("value", 1);
            int pTag = el.AttrInt("parent_tag", 0);
            // The data attribute marks an option that has already been saved. Only such options
            // are kept when their name is cleared.
            if (input == string.Empty && !el.AttrExists("data"))
            {
                el.Destroy();
                return;
            }
            //如果为空，并且是非新创建的分类则回复原来的数据，否则销毁元素
            if (input == string.Empty)
            {
                Alert("内容不能为空,请重新输入！");
                el.Child(0).SetValue(editContent);
                el.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_CHECKED).Child(0).SetState(ElementState.STATE_FOCUS);
                return;
            }
            el.RemoveAttr("edit");
            Dictionary<string, object> opt = this.args; //static Container中的args值可能不适合下面的，所以重新生成args并赋值
            Dictionary<string, object> newOpt = new Dictionary<string, object>() { { "memo", input } };
            string key = getKey();
            if (el.AttrExists("leaf")) //搜索区域和导入查询共有。 查询时赋值过 qps 所以作区分。 
            {
                // The qps come, in this order of preference, from the option's own saved data (a
                // rename), from args in dialog mode, or from the page's current field values.
                if (el.AttrExists("data"))
                {
                    Dictionary<string, object> oldData = (Dictionary<string, object>)JSON.Decode(el.Attr("data"));
                    newOpt["qps"] = oldData["qps"];
                }
                else if (opt != null && opt.ContainsKey("key"))  //导入搜索赋值
                {
                    newOpt["qps"] = opt["qps"];
                }
                else
                {
                    Element container = Container();
                    string shortcut = container.Parent.Attr("search_shortcut"); //好像不能调用Container()方法获取容器元素, 所以要作特殊处理
                    Element el2 = container.Root().Q(string.Format("[persist={0}]", shortcut));
                    if (el2 == null) return;
                    Dictionary<string, object> qps = new Dictionary<string, object>();
                    // Every [qp] field's current value is taken, keyed by its qp name. A name that
                    // repeats in the add_qp element overwrites the earlier value.
                    el2.ForEach((Element es) => {
                        string qp = es.Attr("qp");
                        if (qp == null) return;
                        qps[qp] = es.GetValue();
                    }, "[qp]");
                    string add_content = el2.Attr("add_qp");
                    if (!string.IsNullOrEmpty(add_content))
                    {
                        el2 = container.Root().Q(add_content);
                        if (el2 != null)
                        {
                            el2.ForEach((Element es) => {
                                string qp = es.Attr("qp");
                                if (qp == null) return;
                                qps[qp] = es.GetValue();
                            }, "[qp]");
                        }
                    }

                    newOpt["qps"] = qps;
                }
            }
            // Groups save only their memo, while leaves save the memo plus qps, for example
            // {"memo":"today","qps":{...}}.
            string newData = JSON.Stringify(newOpt);
            key = "qc_" + key;
            try
            {
                // Saved as type 3 with the current tag and parent. The server answers with the tag
                // to use, which becomes the option value and the local key suffix. The local row
                // stores the session user id, so it loads as private next time.
                Row r = DB.Row("cfg_user_data_insert", 3, key, tag, pTag, newData);
                el.SetAttr("value", r["tag"]);
                el.SetAttr("data", newData);
                key = key + "--3--" + r["tag"];
                LDB.Exec("replace into user_data(key,data,parent_tag,user_id) values(?,?,?,?)", key, newData, pTag, Service.Session.UID());
            }
            catch (DbException dbe)
            {
                // After a server failure nothing is written locally. The option goes back into
                // edit mode with the previous name.
                ShowException(dbe);
                if (editContent != null)
                {
                    el.Child(0).SetValue(editContent);
                }
                el.SetAttr("edit").SetState(ElementState.STATE_EXPANDED | ElementState.STATE_CHECKED).Child(0)
                  .SetState(ElementState.STATE_FOCUS);
            }
        }
        [Event(Code = 1, Cmd = 65545, Target = "#search_tree[modify] option:not([leaf])")]
        void OnDropQuery(Element e, MouseArguments evt)
        {
            //更新qc的父元素
            Element ele = evt.Dragging;
            // Dropping an option onto a group saves it again with that group's tag as its parent,
            // keeping its own tag and data.
            string key = "qc_" + getKey();
            int tag = ele.AttrInt("value", 1);
            int pTag = e.AttrInt("value", 0);
            string data = ele.Attr("data");
            Row r = DB.Row("cfg_user_data_insert", 3, key, tag, pTag, data);
            key = key + "--3--" + r["tag"];
            LDB.Exec("replace into user_data(key,data,parent_tag,user_id) values(?,?,?,?)", key, data, pTag, Service.Session.UID());
        }
        [Click("#dock_ico")]
        void OnClickDockIco()
        {
            Dictionary<string, object> opt = this.args; //static Container中的args值可能不适合下面的，所以重新生成args并赋值
            if (opt != null && opt.ContainsKey("key"))  //导入搜索赋值
            {
                opt["cmd"] = "dock"; //查询窗体为停靠状态
                EndDialog(1);
                return;
            }
            //解除停靠
            Element container = Container().Parent;
            Element qHead = container.Child(0); //搜索管理head
            // Undocking removes this window's head widget and any hr that follows it, then records
            // 0 in local config under <shortcut>_dock.
            if (!qHead.Test("widget[wnd_class=SearchConditionWindow]")) return;
            Element qTitle = qHead.Next();
            if (qTitle.Test("hr"))
                qTitle.Destroy();
            qHead.Destroy();
            string shortcut = container.Attr("search_shortcut");
            LDB.Cfg[shortcut + "_dock"] = 0;
        }
    }
}
