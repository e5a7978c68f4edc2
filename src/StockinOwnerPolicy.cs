/*
 * Manages inbound fee policies through two windows: a list window that searches, adds, edits,
 * enables, disables and deletes policies, and a detail window that edits one policy and its fee
 * formula. The list window opens the detail window modally with a policy id, using 0 for a new
 * policy, and reloads its list when the dialog ends with IDOK. The enable, disable and delete
 * actions first stage the selected ids with sys_import_tmp and then run the action statement. In
 * the detail window a formula is a row of token elements cloned from the #elements palette into
 * #container, and a #caret element marks where typed or clicked tokens are inserted. ParseFormula
 * turns stored formula text into tokens, and OnGetFormulaString turns the tokens back into text
 * for saving, for template storage and for the test run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Htmlayout;

using CommonUtil;
using RaldeRix.Model;


namespace RaldeRix.Control
{

    [Window(View = "setting/strategy/owner_fee/owner_stockin.html", Title = "入库费用策略", Width = 800, Height = 650, Style = Style.WS_CAPTION | Style.WS_POPUPWINDOW)]
    internal class StockinOwnerPolicyWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Flag values for the enable-or-disable statement: the disable action sends 1 and the
        /// enable action sends 0.
        /// </summary>
        public const int DISABLED = 1;
        public const int ENABLED = 0;
        protected override void OnLoad()
        {
            // Fills the list as soon as the window opens, using whatever filters the toolbar
            // starts with.
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockin_policy_list").DbPageBind("owner_stockin_query", queryParam);
        }

        [Click("#btn_add_policy")]
        private void OnClickAddPolicy()
        {
            // Id 0 makes the detail window skip loading, because its OnLoad only reads a policy
            // when args is above 0.
            long policyId = 0;
            // DoModal returns the code the dialog ended with, and the detail window ends with IDOK
            // only after a successful save, so a cancelled dialog leaves the list as it is.
            int ret = this.DoModal<StockinOwnerPolicyDetailWindow, long>(null, policyId);
            if(ret == IDOK){
                Q("#stockin_policy_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_policy")]
        [DblClickTR("#stockin_policy_list")]
        private void OnChgPolicy()
        {
            // Only the checked row is edited; the same handler serves the button and a
            // double-click on a row.
            Element e = Q("#stockin_policy_list > tr:checked");
            if(e == null){
                Alert("请选择要修改的策略", false, "旺店通WMS");
                return;
            }
            int ret = this.DoModal<StockinOwnerPolicyDetailWindow, long>(null, e.RecId());
            if(ret == IDOK){
                Q("#stockin_policy_list").Xcall("refresh");
            }
        }

        [Click("#btn_disable_policy")]
        private void OnDisabledPolicy()
        {
            // Several rows may be selected, and the ids are collected here for the shared guard
            // and the staging step.
            List<long> ids = Q("#stockin_policy_list").SelectedRowsId(false);
            if(!JudgeSelectedPolicy(ids, "停用")){
                return;
            }
            // The ids are staged as a JSON array before the action statement, which receives only
            // the flag, so this call must come first.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("owner_stockin_policy_enable_or_disable", DISABLED);
            Alert("停用策略成功", false, "旺店通WMS");
            // The list is reloaded so the changed state of each policy is shown.
            Q("#stockin_policy_list").Xcall("refresh");
        }
        [Click("#btn_able_policy")]
        private void OnAblePolicy()
        {
            List<long> ids = Q("#stockin_policy_list").SelectedRowsId(false);
            if(!JudgeSelectedPolicy(ids, "启用")){
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("owner_stockin_policy_enable_or_disable", ENABLED);
            Alert("启用策略成功", false, "旺店通WMS");
            Q("#stockin_policy_list").Xcall("refresh");
        }
        /// <summary>
        /// Shared guard for the bulk actions: Operator is the verb placed into both messages, and
        /// false is returned after an alert when nothing is selected, or when the user declines the
        /// confirmation, so callers stop before touching the database.
        /// </summary>
        private bool JudgeSelectedPolicy(List<long> ids, string Operator)
        {
            if(ids.Count == 0){
                Alert("请选择要" + Operator + "的策略", false, "旺店通WMS");
                return false;
            }
            if(Confirm("是否确认" + Operator + "选中的策略", "旺店通WMS") == false){
                return false;
            }
            return true;
        }
        [Click("#btn_del_policy")]
        private void OnClickDelPolicy()
        {
            List<long> ids = Q("#stockin_policy_list").SelectedRowsId(false);
            if(!JudgeSelectedPolicy(ids, "删除")){
                return;
            }
            // Deletion stages the ids the same way; the delete statement takes no argument of its
            // own.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("owner_stockin_policy_delete");
            Alert("删除策略成功", false, "旺店通WMS");
            Q("#stockin_policy_list").Xcall("refresh");
        }
    }

    /// <summary>
    /// Edits one policy: args is the policy id, or 0 for a new policy, and the window ends with
    /// IDOK only after a successful save.
    /// </summary>
    [Window(View = "setting/strategy/owner_fee/owner_stockin_detail.html", Title = "编辑入库费用策略", Width = 960, Height = 650, Style = Style.WS_CAPTION | Style.WS_THICKFRAME)]
    internal class StockinOwnerPolicyDetailWindow : BaseWindow<long>
    {
        protected override void OnLoad()
        {
            // Templates are listed with the same argument 6 that is used below when a template is
            // saved or managed, so all three work on one set.
            Q("#template_list").DbBindSelect("formula_template_list", 6);
            if(args > 0){
                initDetail(args);
            }
        }
        private void initDetail(long policyId)
        {
            // Loads the policy row, binds its fields into #policy_info and rebuilds the token row
            // from the stored formula text.
            Row r = DB.Row("owner_stockin_policy_get", policyId);
            Q("#policy_info").Bind(r);
            ParseFormula(r["formula"].ToString());
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            // Form validation runs first, then any number token marked invalid blocks the save.
            if(!Validate()){
                return;
            }
            // 检查非法数字
            if(Q("#container [invalid]") != null){
                Alert("数字输入不合法", false, "旺店通WMS");
                return;
            }

            Dictionary<string, object> dict = Q("#policy_info").Inputs();
            // policy_id carries args, which is 0 when the window was opened for a new policy.
            dict.Add("policy_id", args);
            
            string formulaString = OnGetFormulaString();
            // Serialized formulas are limited to 255 characters here, in template saving and in
            // the test run.
            if(formulaString.Length > 255)
            {
                Alert("公式超长", false, "旺店通WMS");
                return;
            }
            dict.Add("formula", formulaString);

            try
            {
                // The field dictionary is flattened into one parameter string for the edit
                // statement.
                DB.Exec("owner_stockin_policy_edit", Window.ToQueryParam(dict));
            }
            catch (DbException err)
            {
                // Unique key names found in the DbException are mapped to messages: one for a
                // duplicate policy name, one for a second policy with the same warehouse, owner
                // and document type; returning keeps the dialog open for correction.
                ShowException(err, new Dictionary<string, string>(){
                    {"UNI_cfg_owner_stockin_policy_name", "策略名称已存在"},
                    {"UNI_cfg_owner_stockin_policy_type", "已存在相同仓库、货主、单据类型的策略"},
                });
                return;
            }

            Alert("保存成功！", false, "旺店通WMS");
            // Ending with IDOK is what makes the list window reload.
            EndDialog(IDOK);
        }

        /// <summary>
        /// Tokenizes formula text with a state machine of four states: start, string, number and
        /// custom. For example "a&gt;=1.5": 'a' opens a custom token; '&gt;' ends it, so "a" is
        /// added and i-- makes start read '&gt;' again; start sees the following '=' and adds
        /// "&gt;="; "1.5" is still open when the loop ends and is added as a num token afterwards.
        /// Each token becomes a cloned palette element.
        /// </summary>
        private void ParseFormula(string formulaString)
        {
            char cur;
            int len = formulaString.Length;
            string state = "start";
            int beginIndex = 0;
            for (int i = 0; i < len; i++)
            {
                cur = formulaString[i];

                switch (state)
                {
                   case "start":
                        switch (cur)
                        {
                            // Single-character brackets, separators and arithmetic operators
                            // become tokens at once.
                            case '(': case ')': case ',':
                            case '+': case '-': case '*': case '/':
                            case '%':
                                AddElement(cur.ToString()); break;
                            case '<': case '>': case '=':
                                // "<=", ">=" and "==" are read as one token by looking one
                                // character ahead and skipping it; a lone "<", ">" or "=" stays
                                // single.
                                if((i + 1 < len) && formulaString[i + 1] == '='){
                                    string op = formulaString.Substring(i, 2);
                                    AddElement(op);
                                    i++;
                                }else{
                                    AddElement(cur.ToString());
                                }
                                break;
                            // A single '|' or '&' is not a valid token; only the doubled form is
                            // accepted, and otherwise an AlertException stops the parse.
                            case '|':
                                if((i + 1 < len) && formulaString[i + 1] == '|'){
                                    AddElement("||");
                                    i++;
                                }else{
                                    throw new AlertException("公式格式不正确");
                                }
                                break;
                            case '&':
                                if((i + 1 < len) && formulaString[i + 1] == '&'){
                                    AddElement("&&");
                                    i++;
                                }else{
                                    throw new AlertException("公式格式不正确");
                                }
                                break;
                            default:
                                // Whitespace between tokens is skipped. Any other character
                                // records beginIndex and opens a token: a quote opens a string, a
                                // digit or '.' opens a number, and anything else opens a name such
                                // as IF.
                                if(!string.IsNullOrWhiteSpace(cur.ToString())){
                                    beginIndex = i;
                                    if(cur == '"'){
                                        state = "string";
                                    }else if(char.IsDigit(cur) || cur == '.'){
                                        state = "number";
                                    }else{
                                        state = "custom";
                                    }
                                }
                                break;
                        }
                        break;
                    case "string":
                        if(cur == '"'){
                            // The closing quote ends the string; the text between the quotes, with
                            // escaped quotes restored, becomes a str token.
                            string str = formulaString.Substring(beginIndex + 1, i - beginIndex - 1);
                            AddElement("str", str.Replace("\\\"", "\""));
                            state = "start";
                        }else if(cur == '\\'){
                            // A backslash skips the next character, so an escaped quote does not
                            // end the string.
                            i++;
                        }
                        break;
                    case "number":
                        // A number ends at the first character that is neither a digit nor '.',
                        // and i-- hands that character back to the start state.
                        if(!char.IsDigit(cur) && cur != '.'){
                            string num = formulaString.Substring(beginIndex, i - beginIndex);
                            AddElement("num", num);
                            state = "start";
                            i--;
                        }
                        break;
                    case "custom":
                        // Names may contain letters, digits, '_' and ':'.
                        if(!char.IsLetterOrDigit(cur) && cur != '_' && cur != ':'){
                            string val = formulaString.Substring(beginIndex, i - beginIndex);
                            AddElement(val);
                            state = "start";
                            i--;
                        }
                        break;
                }
            }
            // After the loop, an open string means a missing closing quote and is an error, while
            // an open number or name has simply reached the end and is added.
            if(state == "string"){
                throw new AlertException("公式格式不正确");
            }else if(state == "number") {
                string val = formulaString.Substring(beginIndex);
                AddElement("num", val);
            }else if(state == "custom"){
                string val = formulaString.Substring(beginIndex);
                AddElement(val);
            }
        }

        /// <summary>
        /// v selects the palette template; t, when given, becomes the clone's text, which is how
        /// str and num tokens get their values. Each token is appended at the end of #container, so
        /// tokens come out in formula order.
        /// </summary>
        private void AddElement(string v, string t = null)
        {
            Element tmpl = GetElement(v);
            if(!string.IsNullOrEmpty(t)){
                tmpl.SetText(t, true); 
            }
            Q("#container").Append(tmpl);
        }

        /// <summary>
        /// Looks up the palette div whose v equals the token and returns a clone, so the palette
        /// keeps its own copy. An unknown token throws AlertException with the token text, which
        /// aborts the parse or the insert.
        /// </summary>
        private Element GetElement(string v)
        {
            Element tmpl = Q("#elements").Q(string.Format("div[v='{0}']", v));
            if(tmpl == null){
                throw new AlertException("无效" + v);
            }
            return tmpl.Clone();
        }

        /// <summary>
        /// Clicking a palette item inserts a copy before the caret and then focuses the container
        /// so keyboard input keeps reaching its handlers.
        /// </summary>
        [Click("#elements div[v]")]
        private void OnAddElement(Element e)
        {
            Element container = Q("#container");
            Element caret = Q("#caret");
            // 插入当前选择元素，如果是IF函数，添加左括号、右括号和逗号
            container.Insert(e.Clone(), caret.Index);
            container.SetState(ElementState.STATE_FOCUS, 0);
            // An IF token also gets its brackets and two commas, so the call is inserted with its
            // argument separators.
            if(e.Attr("v") == "IF"){
                int index = caret.Index;
                container.Insert(GetElement("("), index);
                container.Insert(GetElement(","), index + 2);
                container.Insert(GetElement(","), index + 3);
                container.Insert(GetElement(")"), index + 4);
            }
        }

        /// <summary>
        /// Clicking a token moves the caret next to it: a click on the right half of the token's
        /// box puts the caret after the token, and a click on the left half puts it before. For
        /// example, with left 100 and right 140 the midpoint is 120, so X=125 places the caret
        /// after.
        /// </summary>
        [Event(Target = "#container > div", Code = 1u, Cmd = 65540u)]
        private void OnMouseDown(Element e, MouseArguments evt)
        {
            Element container = Q("#container");
            Element caret = Q("#caret");
            if(e.AttrExists("v")){
                RECT rc = e.GetLocation(ElementAreas.ROOT_RELATIVE);
                // The caret is detached before e.Index is read, so the index no longer counts the
                // caret's old position.
                caret.Detach();
                int index = e.Index;
                if(evt.X >= (rc.left + rc.right)/2){
                    container.Insert(caret, index + 1);
                }else{
                    container.Insert(caret, index);   
                }
            }
        }

        [Click("#btn_clear")]
        private void OnClear()
        {
            Element container = Q("#container");
            // 由于val='1000'属性的标识符可能相同，这里不能使用snabDOM的diff功能
            // 直接执行destrory
            container.A("div[v]").ForEach(e => e.Destroy());
            // Focus goes back to the container so its key handlers keep receiving input after
            // clearing.
            container.SetState(ElementState.STATE_FOCUS, 0);
        }

        /// <summary>
        /// Delete on a focused token removes it and passes focus to the next element; str and num
        /// tokens return false so Delete edits their own text. Returning true marks the key as
        /// handled.
        /// </summary>
        [KeyDown("#container > div[v]")]
        private bool OnElementKeyDown(Element e, KeyArguments evt)
        {
            Element container = Q("#container");
            uint key_code = evt.KeyCode;
            if(key_code == 46 && e.AttrExists("v")){// 按delete删除的元素
                string v = e.Attr("v");
                if(v == "str" || v == "num"){
                    return false;
                }
                Element next = e.Next();
                e.Destroy();
                if(next != null){
                    next.SetState(ElementState.STATE_FOCUS, 0);
                }
                return true;
            }else if(key_code == 27){ // ESC键
                container.SetState(ElementState.STATE_FOCUS, 0);
            }
            return false;
        }
        
        /// <summary>
        /// Walks the container's direct div children in order. A num token is written from
        /// DecimalValue, and a str token is wrapped in quotes with inner quotes escaped as \" to
        /// match ParseFormula, so a"b becomes "a\"b". Any other token is written as its v, padded
        /// with spaces when the element has an sp attribute.
        /// </summary>
        private string OnGetFormulaString(){
            StringBuilder sb = new StringBuilder();
            Q("#container").ForEach(e => {
                string oper = e.Attr("v");
                switch(oper)
                {
                    case "num": 
                        sb.Append(e.DecimalValue.ToString()); 
                        break;
                    case "str":
                        sb.Append('"');
                        sb.Append(e.StringValue.Replace("\"", "\\\""));
                        sb.Append('"');
                        break;
                    default:
                        if(e.AttrExists("sp")){
                            sb.Append(' ');
                            sb.Append(oper);
                            sb.Append(' ');
                        }else{
                            sb.Append(oper);
                        }
                        break;
                }
            }, ":root > div");
            string ret = sb.ToString();
            return ret;
        }

        [KeyDown("#container")]
        private bool OnContainerKeyDown(Element e, KeyArguments evt)
        {
            Element caret = Q("#caret");
            Element container = Q("#container");
            uint key_code =  evt.KeyCode;
            if(key_code == 37 || key_code == 39 || key_code == 8 || key_code == 46){ // 左、右和删除
                // When the event comes from inside a str or num token, false lets that input
                // handle arrows and deletion itself.
                string v = evt.Target.Attr("v");
                if(v == "str" || v == "num"){
                    return false;
                }
                switch(key_code){
                    case 37: // left
                        // Left reinserts the caret one place earlier; at index 0 nothing happens
                        // and the key is not consumed.
                        int left = caret.Index;
                        if(left > 0){
                            container.Insert(caret, left - 1);
                            return true;
                        }
                        break;
                    case 39: // right
                        int right = caret.Index;
                        // Right only moves the caret while it is not already the container's last
                        // child.
                        if (right < container.ChildrenCount - 1){
                            caret.Detach();
                            container.Insert(caret, right + 1);
                            return true;
                        }
                        break;
                     case 8: // 左删除backspace
                        // Backspace removes the token just before the caret.
                        Element left2 = caret.Prev();
                        if (left2 != null){
                            left2.Destroy();
                            return true;
                        }
                        break;
                     case 46: // 右删除（这个已经在上面的事件处理了，这里处理不到）
                        Element right2 = caret.Next();
                        if (right2 != null){
                            right2.Detach();
                            return true;
                        }
                        break;
                }
            }
            return false;
        }

        // 这里的e表示div.container容器，全局事件，所以每个函数末尾都需要判断evt.Target的值
        [Event(Target = "#container", Code = 2u, Cmd = 32770u)]
        private bool OnContainerChar(Element e, KeyArguments evt)
        {
            // Typed characters insert tokens at the caret. The accepted ASCII codes are + - * / (
            // ) > < = , % | & and the letters i, a and the digit 1.
            Element caret = Q("#caret");
            Element container = Q("#container");
            uint key_code =  evt.KeyCode;
            if(key_code == 43 || key_code == 45 || key_code == 42 || key_code == 47 ||
               key_code == 40 || key_code == 41 || key_code == 62 || key_code == 60 ||
               key_code == 61 || key_code == 44 || key_code == 105 || key_code == 97 ||
               key_code == 49 || key_code == 124 || key_code == 38 || key_code == 37)
            {
                string v = evt.Target.Attr("v");
                if(v == "str" || v == "num"){
                    return false;
                }
                // Shortcuts: '=' inserts "==", 'i' inserts IF, 'a' inserts a new string token, '1'
                // inserts a new number token, '|' inserts "||" and '&' inserts "&&"; any other
                // accepted character inserts the token for that character.
                if(key_code == 61){
                    v = "==";
                }else if(key_code == 105){
                    v = "IF";
                }else if(key_code == 97){
                    v = "str";
                }else if(key_code == 49){
                    v = "num";
                }else if(key_code == 124){
                    v = "||";
                }else if(key_code == 38){
                    v = "&&";
                }else{
                    v = ((char)key_code).ToString();
                }
                Element tmpl = GetElement(v);
                container.Insert(tmpl, caret.Index);
                // A new str or num token gets focus, and all of its text is selected from 0 to
                // uint.MaxValue, so the first keystroke replaces its whole content.
                if(key_code == 97 || key_code == 49){
                    tmpl.SetState(ElementState.STATE_FOCUS, 0);
                    SELECTION_PARAMS sp = new SELECTION_PARAMS();
                    sp.MethodID.MethodID = (uint)BehaviorMethodIdentifiers.TEXT_EDIT_SET_SELECTION;
                    sp.SelectionStart = 0;
                    sp.SelectionEnd = uint.MaxValue;
                    tmpl.Call(ref sp.MethodID);
                }else if(key_code == 105){
                    int index = caret.Index;
                    container.Insert(GetElement("("), index);
                    container.Insert(GetElement(","), index + 2);
                    container.Insert(GetElement(","), index + 3);
                    container.Insert(GetElement(")"), index + 4);
                }
                // Returning true consumes the character so it is not typed anywhere else.
                return true;
            }
            return false;
        }

        [Click("#btn_add_template")]
        private void OnClickSaveTemplate()
        {
            // 检查非法数字
            if(Q("#container [invalid]") != null){
                Alert("数字输入不合法", false, "旺店通WMS");
                return;
            }
            string formulaString = OnGetFormulaString();
            if(formulaString.Length > 255)
            {
                Alert("公式超长", false, "旺店通WMS");
                return;
            }
            // Unlike saving a policy, an empty formula cannot be stored as a template.
            if(formulaString.Length == 0){
                Alert("公式不能为空", false, "旺店通WMS");
                return;
            }

            // The same dictionary is handed to TextInputWindow, and after IDOK the entered name is
            // read back from its body key.
            Dictionary<string, object> param = new Dictionary<string, object>(){{"title", "请输入名称"}};
            if(this.DoModal<TextInputWindow, Dictionary<string, object>>(null, param) != IDOK){
                return;
            }
            try
            {
                // The duplicate-name error is reported through the UK_cfg_ui_layout key, and the
                // list is not rebound when the insert fails.
                DB.Exec("cfg_user_data_formula_insert", 6, formulaString, param["body"]);
            }
            catch (DbException err)
            {
                ShowException(err, new Dictionary<string, string> (){
                   {"UK_cfg_ui_layout", "名称已经存在！"}
                });
                return;
            }
            // Rebinding makes the new template selectable at once.
            Q("#template_list").DbBindSelect("formula_template_list", 6);
            Alert("添加成功", false, "旺店通WMS");
        }

        [Click("#btn_select_data")]
        private void OnClickSelectData()
        {
            // The template manager may change the stored templates, so the dropdown is rebound
            // when it ends with IDOK.
            if(this.DoModal<FormulaTemplateWindow, int>(null, 6) == IDOK){
                Q("#template_list").DbBindSelect("formula_template_list", 6);
            }
        }

        [SelectChanged("#template_list")]
        private void OnChangedTemplateList()
        {
            // Value 0 means no template is chosen. Otherwise the tokens are cleared before
            // parsing, because AddElement only appends.
            int recId = Q("#template_list").IntegerValue;
            if(recId == 0){
                return;
            }
            Row r = DB.Row("cfg_user_data_get", recId);
            OnClear();
            ParseFormula(r["data"].ToString());
        }

        [Click("#btn_formula_test")]
        private void OnClickFormulaTest()
        {
            // 检查基础数据输入
            if(Q("[field='goods_type_count'][invalid]") != null){
                Alert("货品种类数不合法", false, "旺店通WMS");
                return;
            }else if(Q("[field='goods_count'][invalid]") != null){
                Alert("货品数量不合法", false, "旺店通WMS");
                return;
            }else if(Q("[field='weight'][invalid]") != null){
                Alert("总重量不合法", false, "旺店通WMS");
                return;
            }else if(Q("[field='volume'][invalid]") != null){
                Alert("总体积不合法", false, "旺店通WMS");
                return;
            }

            // 检查非法数字
            if(Q("#container [invalid]") != null){
                Alert("数字输入不合法", false, "旺店通WMS");
                return;
            }

            string formulaString = OnGetFormulaString();
            if(formulaString.Length > 255)
            {
                Alert("公式超长", false, "旺店通WMS");
                return;
            }
            if(formulaString.Length == 0){
                Alert("公式不能为空", false, "旺店通WMS");
                return;
            }

            // 构造临时数据插入
            List<object> tempArr = new List<object>();
            // Each non-header row that has a rec_id becomes [rec_id, its inputs as a query string,
            // 0], and these rows are staged as JSON before the simulation, which receives only the
            // formula.
            Q("#formula_table").ForEach(e => {
                // 这里过滤head，如果有rec_id认为是可插入数据
                if(e.RecId() == 0){
                    return;
                }
                Dictionary<string, object> dict = e.Inputs();
                tempArr.Add(new object[]{e.RecId(), Window.ToQueryParam(dict), 0});
            }, "tr:not(.header)");

            // 构造临时数据
            DB.Exec("sys_import_tmp", JSON.Stringify(tempArr));

            // 模拟执行，要解析字符串，否则无法执行类似 str1 == num1这样的公式
            RowSet rs = DB.Rows("owner_formula_imitate", formulaString);
            // Each result is written into the stockin_fee field of the table row with the same
            // rec_id, and a null fee is shown as 0.0000.
            foreach(Row r in rs)
            {
                int recId = r["rec_id"].ToInteger();
                string fee = "0.0000";
                if(r["fee"] != null){
                    fee = r["fee"].ToString();
                }
                Q(string.Format("#formula_table tr[rec_id={0}]", recId)).Q("[field='stockin_fee']").SetValue(fee);
            }
            
        }
    }
}
