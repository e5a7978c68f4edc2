/*
 * Defines the shared dialogs built on BaseWindow over HTML views: a result list with
 * caller-supplied buttons, a reason picker, a rejected stock-in confirmation, a print preview,
 * print and printer settings, note and text editors, and a storage-position picker. Each window
 * reads its input from args in OnLoad and fills view elements found with Q. Most confirm handlers
 * write their results back into that same args object before EndDialog(1), so the caller reads
 * outcomes from the dictionary it passed in. Several windows save and restore choices in LDB.Cfg,
 * and several query or update data through named DB procedures.
 */
using System;
using System.Data;
using Htmlayout;
using CommonUtil;
using System.Reflection;
using fastJSON;
using RaldeRix.Model;
using RaldeRix.Service;
using System.Collections.Generic;

namespace RaldeRix.Control {
    /// <summary>
    /// Shows a table whose columns, rows, buttons and callbacks all come from ErrorListParams, and
    /// forwards button clicks and row double-clicks to caller delegates. Show reuses an already
    /// open window instead of creating another.
    /// </summary>
    [Window(View = "common/error_list.html", Title = "错误列表", Width = 500, Height = 400)]
    class ErrorListWindow : BaseWindow<ErrorListParams> {
        /// <summary>
        /// Callbacks and their leading arguments are cleared at the start of Load and set again at
        /// its end, so a reloaded window never keeps the previous caller's handlers.
        /// </summary>
        Delegate eventClick;
        object[] eventParams;
        Delegate eventDblClick;
        object[] eventDblParams;

        public ErrorListWindow() : base() {
        }

        /// <summary>
        /// Looks up an existing window by the name "ErrorListWindow". If one is found, it is
        /// rebuilt with the new arg and restored to normal size. Otherwise a new one is created
        /// under owner, and its OnLoad does the first build.
        /// </summary>
        public static ErrorListWindow Show(Htmlayout.Window owner, ErrorListParams arg) {
            var win = (ErrorListWindow)Window.FromName("ErrorListWindow");
            if (win != null) {
                win.Load(arg);
                win.ShowWindow(SW_SHOWNORMAL);
                return win;
            }
            return (ErrorListWindow)owner.MakeWindow("ErrorListWindow", arg);
        }

        public void Hide() {
            ShowWindow(SW_HIDE);
        }

        protected override void OnLoad() {
            Load(args);
        }

        /// <summary>
        /// Rebuilds the whole window from arg. It runs from OnLoad on first display and from Show
        /// on reuse, so every section is cleared or reset before it is refilled.
        /// </summary>
        void Load(ErrorListParams arg) {
            eventClick = null;
            eventParams = null;
            eventDblClick = null;
            eventDblParams = null;

            // An empty title leaves the current one in place, so a reused window keeps the
            // previous caller's title.
            if (!string.IsNullOrEmpty(arg.Title)) {
                SetTitle(arg.Title);
            }

            // The message span is shown only when Span has text, and hidden otherwise.
            if (!string.IsNullOrEmpty(arg.Span)) {
                Q("#span_msg").SetStyleAttr("display", "block");
                Q("#span_msg").SetValue(arg.Span, true);
            } else {
                Q("#span_msg").SetStyleAttr("display", "none");
            }

            // Each button item is either (id, caption) or (id, caption, code). A three-item tuple
            // whose code is null is always added. A non-null code is trimmed and the button is
            // added only when the rights lookup for that code returns a row. When Buttons is null,
            // the bar is left empty with its current display style.
            Element bar = Q(".flat_bar");
            bar.Clear();
            if (arg.Buttons != null) {
                bar.SetStyleAttr("display", "block");
                foreach (var item in arg.Buttons) {
                    if (item is Tuple<string, string, string>) {
                        var btn = (Tuple<string, string, string>)item;
                        string code = btn.Item3 != null ? btn.Item3.Trim() : null;
                        if (code == null) {
                            bar.Append(new Element("btn", btn.Item2).SetAttr("id", btn.Item1));
                        }
                        else {//item3 is a code
                            Row rightRow = DB.Row("cfg_employee_rights_get_by_code", code);
                            if (rightRow != null) {
                                bar.Append(new Element("btn", btn.Item2).SetAttr("id", btn.Item1));
                            }
                        }
                    }
                    else {
                        var btn3 = (Tuple<string, string>)item;
                        bar.Append(new Element("btn", btn3.Item2).SetAttr("id", btn3.Item1));
                    }
                }
            }

            Element table = Q("#error_list");
            table.Clear();

            // Each Head tuple is (field, caption). The field goes into the header cell's "hf"
            // attribute and the caption is shown. The same list fixes the order of the cells in
            // every body row.
            Element tr = new Element("tr").SetAttr("class", "header");
            foreach (Tuple<string, string> tuple in arg.Head) {
                tr.Append(new Element("td", tuple.Item2).SetAttr("hf", tuple.Item1));
            }
            table.Append(tr);

            // Rows may be a list of dictionaries or a list of Row, and both branches build
            // identical rows. When Key is set, that field's value becomes the row's rec_id
            // attribute.
            string key = arg.Key;
            bool single = arg.Single;
            if (arg.Rows is IList<IDictionary<string, object>>) {
                foreach (var row in (IList<IDictionary<string, object>>)arg.Rows) {
                    tr = new Element("tr");
                    if (key != null) {
                        tr.SetAttr("rec_id", row[key]);
                    }
                    // When Single is false, only the first cell of each row gets the "first"
                    // attribute. With three Head columns, cell one is marked and cells two and
                    // three are not. When Single is true, no cell is marked.
                    bool first = true;
                    foreach (Tuple<string, string> tuple in arg.Head) {
                        string field = tuple.Item1;
                        Element td = new Element("td", row[field]).SetAttr("field", field);
                        if (first && !single) {
                            td.SetAttr("first", string.Empty);
                            first = false;
                        }
                        tr.Append(td);
                    }
                    table.Append(tr);
                }
            }
            else {
                foreach (var row in (IList<Row>)arg.Rows) {
                    tr = new Element("tr");
                    if (key != null) {
                        tr.SetAttr("rec_id", row[key]);
                    }
                    bool first = true;
                    foreach (Tuple<string, string> tuple in arg.Head) {
                        string field = tuple.Item1;
                        Element td = new Element("td", row[field]).SetAttr("field", field);
                        if (first && !single) {
                            td.SetAttr("first", string.Empty);
                            first = false;
                        }
                        tr.Append(td);
                    }
                    table.Append(tr);
                }
            }

            eventClick = arg.Click;
            eventDblClick = arg.DblClick;
            eventParams = arg.Params;
            eventDblParams = arg.DblParams;
        }

        /// <summary>
        /// Handles any "btn" element, including the buttons built in Load. The delegate receives
        /// Params, then this window, then the button id. For example, Params {42} leads to
        /// DynamicInvoke(42, window, id), so the delegate must take exactly that many arguments.
        /// </summary>
        [Click("btn")]
        void OnClickBtn(Element e) {
            if (eventClick != null) {
                if (eventParams != null) {
                    object[] param = new object[eventParams.Length + 2];
                    Array.Copy(eventParams, 0, param, 0, eventParams.Length);
                    param[eventParams.Length] = this;
                    param[eventParams.Length + 1] = e.Attr("id");
                    try {
                        eventClick.DynamicInvoke(param);
                    }
                    catch (TargetInvocationException ex) {
                        // Rethrows the handler's own exception instead of the reflection wrapper,
                        // so callers see the error type the handler raised.
                        throw ex.InnerException;
                    }
                }
                else {
                    try {
                        eventClick.DynamicInvoke(this, e.Attr("id"));
                    }
                    catch (TargetInvocationException ex) {
                        throw ex.InnerException;
                    }
                }
            }
        }

        /// <summary>
        /// Works like OnClickBtn for a row double-click in the list. The trailing arguments are
        /// this window and the event target, placed after DblParams when they are given.
        /// </summary>
        [DblClickTR("#error_list")]
        void OnDblClick(Element e, BehaviorArguments evt) {
            if (eventDblClick != null) {
                object[] param;
                if (eventDblParams != null) {
                    param = new object[eventDblParams.Length + 2];
                    Array.Copy(eventDblParams, 0, param, 0, eventDblParams.Length);
                    param[eventDblParams.Length] = this;
                    param[eventDblParams.Length + 1] = evt.Target;
                }
                else {
                    param = new object[] { this, evt.Target };
                }
                try {
                    eventDblClick.DynamicInvoke(param);
                }
                catch (TargetInvocationException ex) {
                    throw ex.InnerException;
                }
            }
        }
    }

    /// <summary>
    /// Picks an operation reason of a given class. The keys title, type, stockout and show_mode in
    /// args shape the view, and the chosen id and any extra fields are written back into args.
    /// </summary>
    [Window(View = "common/reason_select.html", Title = "原因选择", Width = 400, Height = 160)]
    class ReasonSelectWindow : BaseWindow<Dictionary<string, Object>> {
        int type;

        public ReasonSelectWindow() : base() { }

        protected override void OnLoad() {
            if (args.ContainsKey("title")) {
                SetTitle((string)args["title"]);
            }
            if (args.ContainsKey("type")) {
                // The cast needs a boxed int under "type". The select is then bound to the reasons
                // of that class.
                type = (int)args["type"];
                Q("#sel_item").Xcall("bind_select", "cfg_oper_reason_get_by_class", type);
            }
            // For stockout and show_mode, only the presence of the key matters here, so their
            // sections appear whatever value is stored.
            if (args.ContainsKey("stockout")) {
                Q("#tmp_div").SetStyleAttr("display", "block");
            }
            if (args.ContainsKey("show_mode")) {
                Q("#edit_box").SetStyleAttr("display", "block");
            }
        }

        [Click("#btn_add")]
        void OnClickAdd() {
            Dictionary<string, Object> param = new Dictionary<string, Object>();
            param["reason_type"] = type;
            DoModal<ReasonListWindow, Dictionary<string, Object>>(null, param);
            Q("#sel_item").Xcall("refresh");
        }

        [Click("#btn_save")]
        void OnClickSave() {
            // An id of 0 means nothing is selected. It is refused unless show_mode equals 1, so a
            // show_mode key holding another value still requires a reason.
            int id = Q("#sel_item").GetValue().ToInteger();
            bool show_mode = false;
            if (args.ContainsKey("show_mode") && args["show_mode"].ToInteger() == 1) /*the window is for show, which no need to select a reason.*/
            {
                show_mode = true;
            }
            if(!show_mode)
            {
                if (id == 0) {
                    Alert("请选择原因", false, "仓储管家");
                    return;
                }
            }

            // Print statuses are returned only for stockout callers. pick_remark is returned
            // whenever the show_mode key exists, matching the sections OnLoad made visible.
            args["id"] = id;
            if (args.ContainsKey("stockout")) {
                args["logistics_status"] = Q("#logistics_print_status").GetValue();
                args["sendbill_status"] = Q("#sendbill_print_status").GetValue();
            }
            if (args.ContainsKey("show_mode")) {
                args["pick_remark"] = Q("#pick_remark").GetValue().ToString();
            }

            EndDialog(1);
        }  
        
        [SelectChanged("#sel_item")]
        void OnChangedItem(Element e)
        {
            // In show mode 1, choosing a reason copies its title into the remark box, where the
            // user can still edit it before saving.
            object val = e.GetValue();//the reason id.

            if (args.ContainsKey("show_mode") && args["show_mode"].ToInteger() == 1) /*the window is for show, which no need to select a reason.*/
            {
                var row = DB.Row("cfg_oper_reason_get_name", val);
                if (row != null && row.Count > 0)
                {
                    Q("#pick_remark").SetValue(row["title"].ToString(), true);
                }
            }
        }        
        
    }

    /// <summary>
    /// Confirms returning a rejected repair to stock. It shows optional title, msg and check_msg,
    /// and returns the checkbox state in args["is_revoke"].
    /// </summary>
    [Window(View = "common/refusal_repair_stockin.html", Title = "驳回入库确认", Width = 400, Height = 200)]
    class RefusalRepairStockinWindow : BaseWindow<Dictionary<string, object>> {

        public RefusalRepairStockinWindow() : base() { }

        protected override void OnLoad() {
            if (args.ContainsKey("title")) {
                SetTitle((string)args["title"]);
            }
            if (args.ContainsKey("msg")) {
                Q("#msg").SetValue(args["msg"], true);
            }
            if (args.ContainsKey("check_msg")) {
                Q("#check_msg").SetValue(args["check_msg"], true);
            }
        }

        [Click("#btn_save")]
        void OnClickSave() {
            args["is_revoke"] = Q("#cancle_all_handle").GetValue();
            EndDialog(1);
        }
    }

    #region 打印预览
    /// <summary>
    /// Input to PrintPreviewWindow. GetPrintData turns a template, a list of order ids and Other
    /// into one PrintData per document, and a null result stops the fill. More turns on paging of
    /// the preview after five orders.
    /// </summary>
    class PrintPreviewParams {
        public int Template;
        public List<long> Orders;
        public bool More;
        public object Other;
        public Func<PrintTemplate, List<long>, object, List<PrintData>> GetPrintData;
    }

    [Window(View = "common/print_preview.html", Title = "打印预览", Style = Style.WS_POPUP, Width = 1000, Height = 700)]
    class PrintPreviewWindow : BaseWindow<PrintPreviewParams> {
        /// <summary>
        /// The template loaded into the main #template element. The width and height strings are
        /// kept so that OnClickDown can size the frames it adds later.
        /// </summary>
        PrintTemplate template;
        string width, height;

        public PrintPreviewWindow() : base() { }

        protected override void OnLoad() {
            var docs = Q("#template");

            // The template is loaded with its background shown or hidden according to the current
            // #show_bg state.
            template = RaldeRix.Service.PrintTemplate.Load(args.Template, docs, (bool)Q("#show_bg").GetValue());

            List<long> doc_orders = args.Orders;
            // With More set, only the first five orders are previewed now. For 12 orders, indexes
            // 0 to 4 appear here and indexes 5 to 11 appear after OnClickDown.
            if (args.More && doc_orders.Count > 5) {
                doc_orders = doc_orders.GetRange(0, 5);
            }

            List<PrintData> list = args.GetPrintData(template, doc_orders, args.Other);
            // The data query has shown its error and handed back null; the preview stays empty.
            if (list == null) return;

            var pr_settings = template.PrinterSetting();
            // Printer sizes are divided by 10 and given a millimetre unit. In landscape the two
            // strings are swapped, so the page element is laid out wider than tall.
            width = (pr_settings.Width / 10m).ToString(2, true) + "mm";
            height = (pr_settings.Height / 10m).ToString(2, true) + "mm";
            if (pr_settings.Landscape) {
                var tmp = width;
                width = height;
                height = tmp;
            }

            docs.SetStyleAttr("width", width);
            docs.SetStyleAttr("height", height);

            // The first document fills the existing #template element. Setting docs to null makes
            // Load create a new frame for every later document.
            foreach (var orderData in list) {
                Load(args.Template, width, height, template, docs, orderData);
                docs = null;
            }

            if (args.More && args.Orders.Count > 5) {
                Q("#docs").Append(Q("#btn_more"));
            }
        }

        /// <summary>
        /// When frame is null, a new frame is made from print.html and appended to #docs. A fresh
        /// template is then loaded into that frame and sized like the main page. Each frame fills
        /// its own template instance, while the field template stays the first one.
        /// </summary>
        void Load(int templateId, string width, string height, PrintTemplate template, Element frame, PrintData orderData) {
            if (frame == null) {
                frame = new Element("frame").SetAttr("src", "print.html");
                Q("#docs").Append(frame);

                var iframeRoot = frame.Q("html");
                iframeRoot.SetStyleAttr("overflow-y", "auto");

               
                template = RaldeRix.Service.PrintTemplate.Load(templateId, frame, (bool)Q("#show_bg").GetValue());


                frame.SetStyleAttr("width", width);
                frame.SetStyleAttr("height", height);
            }

            template.FillMainDoc(orderData.Order, orderData.Tables);
        }

        [ButtonStateChanged("#show_bg")]
        void OnShowBgImg(Element e) {
            string url = template.BackgroundImage;
            if (string.IsNullOrEmpty(url)) return;
            bool show = (bool)e.GetValue();
            string img = show ? url : "none";
            Q("#docs").ForEach(new Action<Element>(element => {
                var iframeRoot = element.Q("html > body");
                iframeRoot.SetStyleAttr("background-image", img);
            }), ":root > frame");
        }

        [Click("#btn_print")]
        void OnPrint() {
            EndDialog(1);
        }

        [Click("#btn_down")]
        void OnClickDown() {
            // Loads the orders from index 5 onward, using the width and height cached by OnLoad,
            // then hides the more button so the rest cannot be added twice.
            var doc_orders = args.Orders.GetRange(5, args.Orders.Count - 5);
     
            var list = args.GetPrintData(template, doc_orders, args.Other);
            if (list == null) return;
            foreach (var orderData in list) {
                Load(args.Template, width, height, template, null, orderData);
            }

            Q("#btn_more").SetStyleAttr("display", "none");
        }
    }
    #endregion

    #region  打印设置
    /// <summary>
    /// Chooses a printer and a template for one document type. The choices are kept in LDB.Cfg
    /// under print_printer_&lt;name&gt;, print_temp_&lt;name&gt; and print_&lt;name&gt;_auto.
    /// </summary>
    [Window(View = "common/print_setting.html", Title = "打印设置", Width = 600, Height = 300, Style = Style.WS_POPUP)]
    class CommonPrintSettingWindow : BaseWindow<Dictionary<string, object>> {
        public CommonPrintSettingWindow() : base() { }

        private string type = string.Empty;
        private string tempKey = string.Empty;

        /// <summary>
        /// Maps the numeric type to the name used in the config keys, for example 1 to "stockout"
        /// and 6 to "stockout_pack". Unknown numbers give an empty name, so the keys lose their
        /// type part.
        /// </summary>
        private static string TypeToName(int t) {
            switch (t) {
                case 1:
                    return "stockout";
                case 2:
                    return "stockin";
                case 3:
                    return "stock_pd";
                case 4:
                    return "stock_transfer";
                case 5:
                    return "stock_position_adjust";
                case 6:
                    return "stockout_pack";
                case 7:
                    return "consume_stockin";
                case 8:
                    return "consume_stockout";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// In silent mode with auto printing on, a saved printer and a non-zero template are
        /// returned with action "print" and no dialog is shown. Otherwise the dialog opens, and
        /// null is returned unless it ends with 1. For type 2 the auto flag is read from
        /// "print_stockin_auto".
        /// </summary>
        public static Dictionary<string, object> Get(Htmlayout.Window win, int type, bool slient = true) {
            string t = TypeToName(type);
            var param = new Dictionary<string, object> { { "type", t } };

            if (slient && LDB.Cfg.Get("print_" + t + "_auto", 0) != 0) {
                param["printer"] = LDB.Cfg.Get("print_printer_" + t, string.Empty);
                param["template"] = LDB.Cfg.Get("print_temp_" + t, 0);
                if (!string.IsNullOrEmpty((string)param["printer"])
                    && param["template"].ToInteger() != 0) {
                    param["action"] = "print";
                    return param;
                }
            }

            if (win.DoModal("CommonPrintSettingWindow", param) != 1)
                return null;

            return param;
        }

        /// <summary>
        /// Restores the last template and printer for this type from LDB.Cfg. The template select
        /// is bound before its value is set, so the saved option already exists when it is
        /// selected.
        /// </summary>
        protected override void OnLoad() {
            type = (string)args["type"];

            string printerKey = "print_printer_" + type;
            tempKey = "print_temp_" + type;

            Element list = Q("#template_list");
            list.DbBindSelect("cfg_print_template_by_type", type);

            string val = (string)LDB.Cfg[tempKey];
            if (!string.IsNullOrEmpty(val)) {
                list.SetValue(val, true);
            }

            val = (string)LDB.Cfg[printerKey];
            if (!string.IsNullOrEmpty(val)) {
                Q("#printer_list").SetValue(val, true);
            }
        }

        protected override void OnUnload() {
        }

        /// <summary>
        /// Selection changes are saved as soon as they happen, so they persist even if the dialog
        /// is then cancelled.
        /// </summary>
        [SelectChanged("#printer_list")]
        void OnPrinterChange(Element e) {
            LDB.Cfg["print_printer_" + type] = e.GetValue();
        }

        [SelectChanged("#template_list")]
        void OnTemplateChange(Element e) {
            LDB.Cfg[tempKey] = e.GetValue();
        }

        [ButtonStateChanged("#print_auto")]
        void OnPrintAutoChange(Element e) {
            LDB.Cfg["print_" + type + "_auto"] = (bool)e.GetValue() ? 1 : 0;
        }

        [Click("#btn_print,#btn_preview")]
        void OnContinue(Element e) {
            if (!Validate()) return;

            // The action is the button id without its four-character prefix, so "btn_print" gives
            // "print" and "btn_preview" gives "preview".
            args["action"] = e.Attr("id").Substring(4);
            args["printer"] = Q("#printer_list").GetValue();
            args["template"] = Q("#template_list").GetValue();

            LDB.Cfg["print_printer_" + type] = args["printer"];
            LDB.Cfg[tempKey] = args["template"];

            EndDialog(1);
        }
    }

    /// <summary>
    /// Picks a printer and remembers it as "default_printer" in LDB.Cfg for the next time the
    /// window opens.
    /// </summary>
    [Window(View = "common/select_printer.html", Title = "选择打印机", Width = 400, Height = 300, Style = Style.WS_POPUP)]
    class SelectPrinterWindow : BaseWindow<Dictionary<string, object>> {
        public SelectPrinterWindow() : base() { }

        /// <summary>
        /// Opens this window modally and returns the chosen printer, or an empty string when the
        /// dialog does not end with 1.
        /// </summary>
        private string Get<T>(BaseWindow<T> win) {
            var param = new Dictionary<string, object>();
            if (win.DoModal<SelectPrinterWindow, Dictionary<string, object>>(null, param) != 1)
                return string.Empty;

            return (string)param["printer"];
        }

        protected override void OnLoad() {
            string val = (string)LDB.Cfg["default_printer"];
            if (!string.IsNullOrEmpty(val)) {
                Q("#printer_list").SetValue(val, true);
            }
        }

        protected override void OnUnload() {
        }

        [Click("#btn_print")]
        void OnContinue(Element e) {
            if (!Validate()) return;

            args["printer"] = Q("#printer_list").GetValue();
            LDB.Cfg["default_printer"] = args["printer"];

            EndDialog(1);
        }
    }
    #endregion

    #region 便签
    /// <summary>
    /// Edits an order note. A non-zero recId updates that note. Otherwise a new note is inserted
    /// for type and orderId, and the count returned by the insert is handed back in noteCount.
    /// </summary>
    [Window(View = "common/note.html", Title = "便签", Width = 600, Height = 400, Style = Style.WS_OVERLAPPEDWINDOW)]
    class NoteEditWindow : BaseWindow<Dictionary<string, object>> {
        public NoteEditWindow() : base() { }

        protected override void OnLoad() {
            if (args.ContainsKey("recId") && args["recId"].ToInteger() != 0) {
                Q("#message").SetValue(args["message"], true);
            }
        }

        [Click("#btn_save")]
        void OnSave() {
            // The text is trimmed first, so whitespace-only input counts as empty and is refused.
            string msg = ((string)Q("#message").GetValue()).Trim();
            if (msg == string.Empty) {
                Alert("请输入便签内容");
                return;
            }

            if (args.ContainsKey("recId") && args["recId"].ToInteger() != 0) {
                DB.Exec("common_order_note_update", new Dictionary<string, object> {
                    { "rec_id", args["recId"] },
                    { "message", msg }
                });
            }
            else {
                Row row = DB.Row("common_order_note_insert", new Dictionary<string, object> {
                    { "type", args["type"] },
                    { "order_id", args["orderId"] },
                    { "message", msg }
                });
                args["noteCount"] = row["note_count"];
            }

            EndDialog(1);
        }
    }

    /// <summary>
    /// Reuses the note view to edit or view free text passed in txt. Read-only mode is checked only
    /// when txt is present, and it then requires a "readonly" key.
    /// </summary>
    [Window(View = "common/note.html", Title = "编辑扩展框", Width = 600, Height = 400, Style = Style.WS_OVERLAPPEDWINDOW)]
    class ExpandEditDisplayWindow : BaseWindow<Dictionary<string, object>> {
        public ExpandEditDisplayWindow() : base() { }

        protected override void OnLoad() {
            if(args.ContainsKey("txt"))
            {
                Q("#message").SetValue(args["txt"], true);
                if(args["readonly"].ToBool()==true)
                {
                    Q("#message").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("body").SetAttr("show_mode", "view");
                }
            }
        }

        [Click("#btn_save")]
        void OnSave() {
            // Returns the box's value as it is, without trimming or an empty check.
            object val = Q("#message").GetValue();
            args["txt"] = val;
            EndDialog(1);
        }
    }
    #endregion

    /// <summary>
    /// Lists storage positions to pick from. A given warehouseId fixes and locks the warehouse and
    /// loads its zones, and an "all" key locks the zone list.
    /// </summary>
    [Window(View = "common/select_position.html", Title = "选择货位", Width = 800, Height = 600, Style = Style.WS_OVERLAPPEDWINDOW)]
    class PositionSelectWindow : BaseWindow<Dictionary<string, object>> {
        int warehouseId;
        public PositionSelectWindow() : base() { }

        protected override void OnLoad() {
            if (args.ContainsKey("warehouseId")) {
                warehouseId = (int)args["warehouseId"];
                Q("#warehouse_id").SetValue(warehouseId, true);
                Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#zone_list").DbBindSelect("cfg_warehouse_zone_get_list", warehouseId);
            }
            if (args.ContainsKey("all")) {
                Q("#zone_list").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            if (args.ContainsKey("spec_id")) {
                int specId = (int)args["spec_id"];
                Q("#spec_id").SetValue(specId, true);
                // With a spec given, the list starts in the caller's show type, else 1; without one,
                // option 1 is hidden because it needs a spec.
                Q("[qp='show_type']").SetValue(args.ContainsKey("show_type") ? args["show_type"] : 1, true);
            }
            else {
                Q("#show_type").Q("option[value='1']").SetStyleAttr("display", "none");
            }
            // Runs the first search at once, using the filters just set above.
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch() {
            // Builds the query from every [qp] element inside .flat_bar and binds the result to
            // the position list with paging.
            string json = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#position_list").DbPageBind("cfg_warehouse_position_select", json);
        }

        [DblClickTR("#position_list")]
        void OnSave() {
            // Takes the checked row of the list; its record id and number become the chosen position.
            Element tr = Q("#position_list>tr:checked");
            args["position_id"] = tr.RecId();
            // Callers also read the position's number and warehouse, the checked rows' ids, and
            // the stock row's expiry and batch.
            args["position_no"] = tr.Field("position_no").StringValue;
            args["warehouse_id"] = tr.GetData("warehouse_id", 0);
            args["position_ids"] = Q("#position_list").SelectedRowsId(false);
            args["expire_date"] = tr.GetData("expire_date", "");
            args["batch_id"] = tr.GetData("batch_id", 0);
            EndDialog(1);
        }
    }
}
