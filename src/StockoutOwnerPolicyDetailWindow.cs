/*
 * Edits one outbound fee policy, made of header fields, a list of charging-interval rows and a
 * formula stored as a row of token elements. args is the policy id: a positive id loads the saved
 * header and intervals, and any other value opens an empty form. The charging_type select picks
 * which hidden template supplies interval rows. It also decides whether the formula editor or the
 * interval region is shown. In the formula editor, #container holds a #caret element among token
 * divs cloned from #elements. Clicks and keys insert, move or remove tokens; OnGetFormulaString
 * turns them into text, and ParseFormula turns text back into tokens. Saving writes the interval
 * rows to sys_import_tmp first and then calls owner_stockout_policy_insert with the header and the
 * formula.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "setting/strategy/owner_fee/owner_stockout_detail.html", Title = "编辑出库费用策略",
     Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_DLGFRAME, Width = 960, Height = 650)]
    class StockoutOwnerPolicyDetailWindow : BaseWindow<long>
    {
        protected override void OnLoad()
        {
            // The template options are bound on every open with the argument 5, the same value
            // used wherever templates are listed or saved.
            Q("#template_list").DbBindSelect("formula_template_list", 5);
            // Only a positive id loads saved data; 0 leaves the form empty.
            if (args > 0)
            {
                initDetail(args);
            }
            // This runs after initDetail, so the visible sections follow the charging_type that
            // the loaded policy set.
            OnLoyoutChange();
        }

        private void initDetail(long policyId)
        {
            // Binding this row sets charging_type, which is read a few steps below.
            Row policyData = DB.Row("owner_stockout_policy_get", policyId);
            Q("#policy_info").Bind(policyData);

            // Any interval rows already present are destroyed, so the loaded details replace them
            // rather than add to them.
            S(".tr > div").Destroy();
            int charging_type = Q("[field='charging_type']").IntegerValue;
            String idString = string.Empty;
            // Types 0 to 3 each name a hidden template whose child div is cloned per interval; for
            // example, type 1 clones #goods_count_temp > div. Type 4 rebuilds the stored formula
            // text as tokens instead.
            if (charging_type == 0)
            {
                idString = "#weight_temp";
            }
            else if (charging_type == 1)
            {
                idString = "#goods_count_temp";
            }
            else if (charging_type == 2)
            {
                idString = "#goods_type_temp";
            }
            else if (charging_type == 3)
            {
                idString = "#volume_temp";
            }
            else if (charging_type == 4)
            {
                ParseFormula(policyData["formula"].ToString());
            }


            // Each detail row gets its own fresh clone, which is appended to .tr and then bound to
            // that row's values.
            RowSet detailsOfPolicy = DB.Rows("owner_stockout_policy_detail", policyId);
            foreach (var detail in detailsOfPolicy)
            {
                Element newTime = Q(idString + " > div").Clone();
                newTime.AppendTo(Q(".tr"), true);
                newTime.Bind(detail);
            }
        }

        [SelectChanged("[field='charging_type']")]
        private void OnChangeChargingType()
        {
            // Changing the type clears all interval rows, adds one empty row of the new kind and
            // then updates which sections are visible.
            S(".tr > div").Destroy();
            OnClickAddInterval();
            OnLoyoutChange();
        }

        void OnLoyoutChange()
        {
            // calc_weight_backup is shown for types 0 and 4 and hidden for every other type.
            if (Q("[field='charging_type']").IntegerValue == 0 || Q("[field='charging_type']").IntegerValue == 4)
            {
                Q("[field='calc_weight_backup']").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("[field='calc_weight_backup']").SetStyleAttr("display", "none", true);
            }

            // Type 4 shows only the formula list; the other types show the interval region and
            // trunc_mode and hide the formula.
            if (Q("[field='charging_type']").IntegerValue == 4)
            {
                Q("#formula_list").SetStyleAttr("display", "block", true);
                Q("#region").SetStyleAttr("display", "none", true);
                Q("#trunc_mode").SetStyleAttr("display", "none", true);
            }
            else
            {
                Q("#region").SetStyleAttr("display", "block", true);
                Q("#trunc_mode").SetStyleAttr("display", "block", true);
                Q("#formula_list").SetStyleAttr("display", "none", true);
            }
        }

        [SelectChanged("#template_list")]
        void OnChangedTemplateList()
        {
            // A value of 0 means no template is chosen, so the current formula is left untouched.
            int template_id = Q("#template_list").IntegerValue;
            if (template_id == 0)
            {
                return;
            }

            Row template = DB.Row("cfg_user_data_get", template_id);
            // The existing tokens are cleared first, so the template's data text replaces the
            // formula instead of being appended to it.
            OnClear();
            ParseFormula(template["data"].ToString());
        }
        [Click(".add_interval")]
        private void OnClickAddInterval()
        {
            // Type 4 uses no intervals, so nothing is added.
            int charging_type = Q("[field='charging_type']").IntegerValue;
            if (charging_type == 4)
                return;
            String idString = string.Empty;

            if (charging_type == 0)
            {
                idString = "#weight_temp";
            }
            else if (charging_type == 1)
            {
                idString = "#goods_count_temp";
            }
            else if (charging_type == 2)
            {
                idString = "#goods_type_temp";
            }
            else if (charging_type == 3)
            {
                idString = "#volume_temp";
            }


            // The first-level div of the chosen template is cloned and appended to .tr as a new
            // empty interval.
            Element newTime = Q(idString + " > div").Clone();
            newTime.AppendTo(Q(".tr"), true);
        }

        [Click(".btn_delete")]
        private void OnDelete(Element e)
        {
            // Removes the nearest .hori ancestor of the clicked delete button, together with
            // everything inside it.
            Element parent = e.SelectParent(".hori", 0);
            parent.Destroy();
        }

        /// <summary>
        /// Walks the direct div children of #container in order and joins their v attributes into
        /// text. A num token writes its decimal value, and a str token writes its text in double
        /// quotes with inner quotes escaped as \". Any other token writes v, with a space on each
        /// side when it has the sp attribute. For example, tokens IF ( num 2 ) give IF(2) when none
        /// of them has sp.
        /// </summary>
        string OnGetFormulaString()
        {
            var sb = new System.Text.StringBuilder();
            Q("#container").ForEach(e =>
            {
                var v = e.Attr("v");
                switch (v)
                {
                    case "num":
                        sb.Append(e.DecimalValue.ToString());
                        break;
                    case "str":
                        sb.Append('"');
                        // This escaping pairs with ParseFormula, which turns \" back into a plain
                        // quote when reading a string.
                        sb.Append(e.StringValue.Replace("\"", "\\\""));
                        sb.Append('"');
                        break;
                    default:
                        if (e.AttrExists("sp"))
                        {
                            sb.Append(' ');
                            sb.Append(v);
                            sb.Append(' ');
                        }
                        else
                        {
                            sb.Append(v);
                        }
                        break;
                }
            }, ":root > div");
            var formulaString = sb.ToString();
            return formulaString;
        }

        [Click("#btn_add_template")]
        private void OnClickSaveTemplate()
        {
            // 先检查必填字段
            if (Q("#container [invalid]") != null)
            {
                this.Alert("数字输入不合法");
                return;
            }

            // The 255 limit is checked on the text produced here, so added quotes, escapes and sp
            // spaces all count toward it.
            var formulaString = OnGetFormulaString();


            if (formulaString.Length > 255)
            {
                this.Alert("公式超长");
                return;
            }

            // An empty container produces an empty string, which is refused.
            if (formulaString.Length == 0)
            {
                this.Alert("公式不能为空");
                return;
            }

            var ret = new Dictionary<string, object>() { { "title", "请输入名称" } };
            // The text input dialog returns the name in ret["body"]; if it closes without IDOK,
            // nothing is saved.
            if (DoModal<TextInputWindow, Dictionary<string, object>>(null, ret) != IDOK) return;

            try
            {
                DB.Exec("cfg_user_data_formula_insert",
                    5,
                    formulaString,
                    ret["body"]
                        );
            }
            catch (DbException _e)
            {
                // A violation of the UK_cfg_ui_layout key is reported as "name already exists".
                ShowException(_e, new Dictionary<string, string>()
                        {
                        { "UK_cfg_ui_layout", "名称已经存在！"},
                        }
                    );
                return;
            }
            // The select is rebound so that the new template appears in it.
            Q("#template_list").DbBindSelect("formula_template_list", 5);
            this.Alert("添加成功");
        }

        [Click("#btn_save")]
        void OnSave()
        {
            // Form validation and any invalid edit field stop the save before anything is written.
            if (!this.Validate())
            {
                return;
            }

            if (Q("edit[invalid]") != null)
            {
                this.Alert("请输入有效数据");
                return;
            }

            // Header values come from fields that have neither not_update nor not_insert, and the
            // policy id is added so the insert call receives it.
            var ret = Q("#policy_info").Inputs("[field]:not([not_update]):not([not_insert])");
            ret.Add("policy_id", args);


            // 先检查必填字段
            if (Q("#container [invalid]") != null)
            {
                this.Alert("数字输入不合法");
                return;
            }

            var formulaString = OnGetFormulaString();

            if (formulaString.Length > 255)
            {
                this.Alert("公式超长");
                return;
            }
            // The formula text is added for every charging type, so a policy without a formula
            // carries whatever tokens are in the container.
            ret.Add("formula", formulaString);

            // Each interval row becomes [0, query string of its fields, 0], the same three-slot
            // shape the formula test sends to sys_import_tmp.
            var detailParams = new List<object>();
            ForEach(element =>
            {
                detailParams.Add(new object[] { 
                    0 ,
                    Window.ToQueryParam( element.Inputs("[field]:not([not_update]):not([not_insert])")),
                    0 ,
                });
            }, ".fee_info>div > div");


            try
            {
                // The interval rows are written to sys_import_tmp before the policy insert, and
                // that insert receives only the header values and the formula.
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                DB.Exec("owner_stockout_policy_insert", Window.ToQueryParam(ret));
            }
            catch (DbException _e)
            {
                // Two unique-key names map to messages: one for a duplicate policy name, and one
                // for an existing policy with the same warehouse, owner and order type.
                ShowException(_e, new Dictionary<string, string>()
                                      {
                                      { "UNI_cfg_owner_stockout_policy_name", "策略名称已存在"},
                                      { "UNI_cfg_owner_stockout_policy_type", "已存在相同仓库、货主、单据类型的策略"},
                                      }
                    );
                return;
            }

            Alert("保存成功！");
            // IDOK tells the caller that the policy was saved.
            EndDialog(IDOK);
        }

        /// <summary>
        /// Turns formula text back into token elements using a small state machine: start, quoted
        /// string, number, or custom name. Single-character operators become tokens at once.
        /// "&lt;=", "&gt;=" and "==" become one token each, a lone "|" or "&amp;" is rejected, and
        /// whitespace is skipped. For example IF(w&gt;=10,"a",2) gives IF ( w &gt;= num10 , str a ,
        /// num2 ).
        /// </summary>
        void ParseFormula(string formulaString)
        {
            int length = formulaString.Length;
            const string STATE_START = "start";
            const string STATE_STRING = "string";
            const string STATE_NUMBER = "number";
            const string STATE_CUSTOM = "custom";


            string state = STATE_START;
            int start = 0;
            // start marks where the current string, number or name began; it is read when that
            // token ends.
            for (int i = 0; i < length; ++i)
            {
                char ch = formulaString[i];
                if (state == STATE_START)
                {
                    switch (ch)
                    {

                        case ',':
                        case '(':
                        case ')':
                        case '*':
                        case '-':
                        case '+':
                        case '/':
                        case '%':
                            AddElement(ch.ToString());
                            break;

                        case '<':
                        case '>':
                        case '=':
                            // If the next character is '=', the two characters form one operator
                            // and i skips the second. For example, "<=" gives one <= token, while
                            // "<5" gives < followed by num 5.
                            if (i + 1 < length && formulaString[i + 1] == '=')
                            {
                                string ss = formulaString.Substring(i, 2);
                                AddElement(ss);
                                ++i;
                            }
                            else
                            {
                                AddElement(ch.ToString());
                            }
                            break;

                        case '|':
                            if (i + 1 < length && formulaString[i + 1] == '|')
                            {
                                AddElement("||");
                                ++i;
                            }
                            else
                            {
                                throw new AlertException("公式格式不正确");
                            }
                            break;
                        case '&':
                            if (i + 1 < length && formulaString[i + 1] == '&')
                            {
                                AddElement("&&");
                                ++i;
                            }
                            else
                            {
                                throw new AlertException("公式格式不正确");
                            }
                            break;

                        default:
                            // Whitespace between tokens is dropped.
                            if (string.IsNullOrWhiteSpace(ch.ToString()))
                            {
                                break;
                            }

                            start = i;
                            if (ch == '"')
                            {
                                state = STATE_STRING;
                            }
                            else if (char.IsDigit(ch) || ch == '.')
                            {
                                state = STATE_NUMBER;
                            }
                            else
                            {
                                state = STATE_CUSTOM;
                            }
                            break;
                    }
                }
                else if (state == STATE_STRING)
                {
                    if (ch == '"')
                    {
                        // The text between the quotes has \" turned back into a quote and becomes
                        // the text of a str token.
                        string ss = formulaString.Substring(start + 1, i - start - 1);
                        AddElement("str", ss.Replace("\\\"", "\""));
                        state = STATE_START;
                    }
                    else if (ch == '\\')
                    {
                        // A backslash skips the character after it, so an escaped quote does not
                        // end the string.
                        ++i;
                    }
                }
                else if (state == STATE_NUMBER)
                {
                    // A number runs over digits and dots. The first other character ends it, and
                    // --i makes the loop read that character again in the start state; for
                    // example, "10," gives num 10 and then a comma token.
                    if (!char.IsDigit(ch) && ch != '.')
                    {
                        string ss = formulaString.Substring(start, i - start);
                        AddElement("num", ss);
                        state = STATE_START;
                        --i;
                    }
                }
                else
                {
                    // A name may contain letters, digits, '_' and ':'. The finished name must
                    // match a v in #elements, or GetElement throws.
                    if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != ':')
                    {
                        string ss = formulaString.Substring(start, i - start);
                        AddElement(ss);
                        state = STATE_START;
                        --i;
                    }
                }
            }
            // Text that ends inside a string is rejected; a number or name still open at the end
            // becomes the last token.
            if (state == STATE_STRING)
            {
                throw new AlertException("公式格式不正确");
            }
            else if (state == STATE_NUMBER)
            {
                string ss = formulaString.Substring(start, length - start);
                AddElement("num", ss);
            }
            else if (state == STATE_CUSTOM)
            {
                string ss = formulaString.Substring(start, length - start);
                AddElement(ss);
            }
        }

        /// <summary>
        /// t is passed only for str and num tokens and becomes the clone's text; every token is
        /// appended to the end of #container.
        /// </summary>
        void AddElement(string v, string t = null)
        {
            var ele = GetElement(v);
            if (!string.IsNullOrEmpty(t))
            {
                ele.SetText(t);
            }
            Q("#container").Append(ele);
        }

        Element GetElement(string v)
        {
            // Finds the palette div whose v equals the token, for example div[v='IF'], and returns
            // a clone so the palette keeps its own copy. An unknown token raises an AlertException
            // that names it.
            var ele = Q("#elements").Q(string.Format("div[v='{0}']", v));
            if (ele == null)
            {
                throw new AlertException("无效" + v);
            }
            return ele.Clone();
        }



        [Click("#elements div[v]")]
        void OnAddElement(Element e)
        {
            var container = Q("#container");
            var caret = Q("#caret");
            // The clicked palette div is copied in at the caret's index, which pushes the caret
            // one place to the right.
            container.Insert(e.Clone(), caret.Index);
            container.SetState(ElementState.STATE_FOCUS);
            // pos is read after the IF insert, so it is the caret's new index. For example, with
            // the caret at 0, IF goes to 0 and the caret to 1. Then ( is inserted at 1, moving the
            // caret to 2, the commas go to 3 and 4, and ) goes to 5. The result is IF ( caret , ,
            // ) with the caret inside the parentheses.
            if (e.Attr("v") == "IF")
            {
                // 创建 “IF(,,)”

                var pos = caret.Index;
                container.Insert(GetElement("("), pos);
                container.Insert(GetElement(","), pos + 2);
                container.Insert(GetElement(","), pos + 3);
                container.Insert(GetElement(")"), pos + 4);
            }
        }

        [MouseDown("#container > div")]
        void OnMouseDown(Element e, MouseArguments evt)
        {
            var container = Q("#container");
            var caret = Q("#caret");
            if (e.AttrExists("v"))
            {
                // The caret is placed before or after the pressed token depending on which half
                // was clicked. It is detached first so the token's index no longer counts it.
                var rc = e.GetLocation(ElementAreas.ROOT_RELATIVE);
                caret.Detach();
                var index = e.Index;
                if (evt.X >= (rc.left + rc.right) / 2)
                {
                    container.Insert(caret, index + 1);
                }
                else
                {
                    container.Insert(caret, index);
                }
            }
        }

        [Click("#btn_clear")]
        void OnClear()
        {
            Element container = Q("#container");
            // Only divs that have v are destroyed, so the caret stays in place.
            container.A("div[v]").ForEach(e =>
            {
                e.Destroy();
            });
            container.SetState(ElementState.STATE_FOCUS);
        }

        [KeyDown("#container > div[v]")]
        bool OnElementKeydown(Element e, KeyArguments evt)
        {
            Element container = Q("#container");
            var key = evt.KeyCode;
            // Delete on an operator token removes it and focuses the next sibling. str and num
            // tokens return false so they keep the key for their own text editing.
            if (key == 46 && e.AttrExists("v"))
            {
                var op = e.Attr("v");
                if (op == "str" || op == "num") return false;
                // 按下Delete键，删除自己
                var sibling = e.Next(); e.Destroy();
                if (sibling != null)
                {
                    sibling.SetState(ElementState.STATE_FOCUS);
                }
                return true;
            }
            else if (key == 27 /*ESC*/)
            {
                // Escape moves focus from a token back to the container.
                container.SetState(ElementState.STATE_FOCUS);
            }
            return false;
        }

        [KeyDown("#container")]
        bool OnContainerKeydown(Element e, KeyArguments evt)
        {
            Element caret = Q("#caret");
            Element container = Q("#container");



            var key = evt.KeyCode;
            // Arrow, Backspace and Delete keys raised from inside a str or num token are not
            // handled here, so text editing keeps them.
            if (key == 37 || key == 39 || key == 8 || key == 46)
            {
                var op = evt.Target.Attr("v");
                if (op == "str" || op == "num") return false;
                //判断按下的是左右键、退格键还是删除键
                switch (key)
                {

                    case 37: //左 
                        // Inserting the caret at its index minus one moves it in front of the
                        // previous token.
                        int left_index = caret.Index;
                        if (left_index > 0)
                        {
                            container.Insert(caret, left_index - 1);
                            return true;
                        }
                        break;

                    case 39: //右
                        int right_index = caret.Index; ;
                        // The caret is itself a child, so ChildrenCount - 1 is the last index. For
                        // example, with the caret at 2 and a token at 3, detaching moves the token
                        // to 2, and inserting at 3 puts the caret after it.
                        if (right_index < container.ChildrenCount - 1)
                        {
                            caret.Detach();
                            container.Insert(caret, right_index + 1);
                            return true;
                        }
                        break;

                    case 8: //Backspace
                        {
                            // Backspace destroys the token before the caret; Delete detaches the
                            // token after it.
                            var prev = caret.Prev();
                            if (prev != null)
                            {
                                prev.Destroy();
                                return true;
                            }
                        }
                        break;

                    case 46: //Delete
                        {
                            var next = caret.Next();
                            if (next != null)
                            {
                                next.Detach();
                                return true;
                            }
                        }
                        break;
                }
                return false;
            }

            return false;


        }

        [KeyChar("#container")]
        bool OnContainerChar(Element e, KeyArguments evt)
        {

            Element caret = Q("#caret");
            Element container = Q("#container");

            var key = evt.KeyCode;
            // Only these characters are mapped to tokens; any other key returns false.
            if (key == (uint)'+' || key == (uint)'-' ||
                key == (uint)'*' || key == (uint)'/' ||
                key == (uint)'(' || key == (uint)')' ||
                key == (uint)'>' || key == (uint)'<' ||
                key == (uint)'=' || key == (uint)',' ||
                key == (uint)'i' || key == (uint)'a' ||
                key == (uint)'1' || key == (uint)'|' ||
                key == (uint)'&' || key == (uint)'%')
            {
                var op = evt.Target.Attr("v");
                if (op == "str" || op == "num") return false;



                string v;
                // '=' gives ==, 'i' gives IF, 'a' an empty str token and '1' an empty num token.
                // '|' and '&' give the doubled operators, and every other listed key uses its own
                // character as v.
                if (key == (uint)'=')
                {
                    v = "==";
                }
                else if (key == (uint)'i')
                {
                    v = "IF";
                }
                else if (key == (uint)'a')
                {
                    v = "str";
                }
                else if (key == (uint)'1')
                {
                    v = "num";
                }
                else if (key == (uint)'|')
                {
                    v = "||";
                }
                else if (key == (uint)'&')
                {
                    v = "&&";
                }
                else
                {
                    v = ((char)key).ToString();
                }

                var e2 = GetElement(v);

                container.Insert(e2, caret.Index);

                // A new str or num token is focused with all its text selected, so typing fills in
                // its value straight away.
                if (key == (uint)'a' || key == (uint)'1')
                {
                    e2.SetState(ElementState.STATE_FOCUS);
                    SELECTION_PARAMS sp = new SELECTION_PARAMS();
                    sp.MethodID.MethodID = (uint)BehaviorMethodIdentifiers.TEXT_EDIT_SET_SELECTION;
                    sp.SelectionStart = 0;
                    sp.SelectionEnd = uint.MaxValue;

                    e2.Call(ref sp.MethodID);
                }
                else if (key == (uint)'i')
                {
                    // 创建 “IF(,,)”
                    var pos = caret.Index;
                    // This builds the same IF(,,) layout as the palette click, leaving the caret
                    // right after (.
                    container.Insert(GetElement("("), pos);
                    container.Insert(GetElement(","), pos + 2);
                    container.Insert(GetElement(","), pos + 3);
                    container.Insert(GetElement(")"), pos + 4);
                }

                return true;
            }
            return false;
        }

        [Click("#btn_select_data")]
        private void OnClickSelectData()
        {
            // The template list is rebound only when the template dialog returns IDOK.
            if (DoModal<FormulaTemplateWindow, int>(null, 5) == IDOK)
            {
                Q("#template_list").DbBindSelect("formula_template_list", 5);
            }
        }

        [Click("#btn_formula_test")]
        private void OnClickFormulaTest()
        {
            // 先检查必填字段
            if (Q("[field='goods_type_count'][invalid]") != null)
            {
                this.Alert("货品种类数不合法");
                return;
            }

            if (Q("[field='goods_count'][invalid]") != null)
            {
                this.Alert("货品数量不合法");
                return;
            }
            if (Q("[field='weight'][invalid]") != null)
            {
                this.Alert("总重量不合法");
                return;
            }
            if (Q("[field='volume'][invalid]") != null)
            {
                this.Alert("总体积不合法");
                return;
            }
            // 先检查必填字段
            if (Q("#container [invalid]") != null)
            {
                this.Alert("数字输入不合法");
                return;
            }

            // The same formula checks as saving a template run before the test.
            var formulaString = OnGetFormulaString();


            if (formulaString.Length > 255)
            {
                this.Alert("公式超长");
                return;
            }

            if (formulaString.Length == 0)
            {
                this.Alert("公式不能为空");
                return;
            }


            // Each test row except rec_id 0 is sent as [rec_id, query string, 0], so results can
            // be matched back to their rows by rec_id.
            var tempArr = new List<object>();
            Q("#formula_table").ForEach(element =>
            {
                //跳过标题行
                if (element.RecId() == 0)
                {
                    return;
                }
                var row = element.Inputs("[field]:not([not_update]):not([not_insert])");
                tempArr.Add(new object[] { 
                    element.RecId(), 
                    Window.ToQueryParam(row),
                    0 ,
                });

            }, "tr:not(.header)");

            DB.Exec("sys_import_tmp", JSON.Stringify(tempArr));
            // owner_formula_imitate receives the formula text, and each returned row's fee is
            // written to stockout_fee in the table row with the same rec_id.
            RowSet test_res = DB.Rows("owner_formula_imitate", formulaString);

            foreach (var row in test_res)
            {
                var test_id = row["rec_id"].ToInteger();
                var test_val = "0.0000";
                // A null fee is shown as 0.0000.
                if (row["fee"] != null)
                {
                    test_val = row["fee"].ToString();
                }

                Q(string.Format("#formula_table tr[rec_id={0}]", test_id)).Q("[field='stockout_fee']").SetValue(test_val);
            }

        }


    }
}
