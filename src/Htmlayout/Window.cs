/*
 * Wraps a window that lives in native code and is reached through runtime internal calls.
 * CreateInstance resolves a controller class by name and creates it. It then wraps each method
 * carrying an EventAttribute in one of four native callback shapes and registers it with
 * InternalAddMessageEntry. Only after that does it store the native pointer and creation
 * parameters and call OnPreLoad. Later instance methods pass that pointer (instRef) on to open
 * dialogs and child windows or reach controls. The ToQueryParam family encodes form fields as a
 * length-prefixed string, and the BindTab and Rebind helpers reload tab panels and table rows.
 */
using System.Runtime.InteropServices;
using CommonUtil;
using System.Collections.Generic;
using System.Reflection;
using System;
using System.Linq;
using System.Text;

using Param = System.Object;
using RaldeRix.Model;
using RuntimeBinder = Microsoft.CSharp.RuntimeBinder;

namespace Htmlayout
{
    /// <summary>
    /// CheckWindowClass accepts a class only if it derives from Window and its WindowAttribute
    /// names a non-empty View. Subclasses are built by CreateInstance through their parameterless
    /// constructor.
    /// </summary>
    public class Window : Element
    {
        /// <summary>
        /// Native pointer of this window's instance. It stays zero while the subclass constructor
        /// runs, is set by CreateInstance just before OnPreLoad, and is set back to zero by
        /// Dispose. DoModal, MakeWindow, Container and AxCtrl pass it to internal calls.
        /// </summary>
        private IntPtr instRef;
        /// <summary>
        /// Parameters given when the window was created; CreateInstance stores them and
        /// InternalGetArgs returns them as JSON.
        /// </summary>
        protected object initArgs;
        /// <summary>
        /// Holds every callback delegate CreateInstance registers for this window, so each one
        /// stays reachable for as long as the Window object itself is.
        /// </summary>
        private HashSet<object> delegateSet = new HashSet<object>();

        /// <summary>
        /// Forgets the native pointer before the base Element cleanup runs, for both values of
        /// disposing; calls made afterwards that use instRef pass a zero pointer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (instRef != IntPtr.Zero)
            {
                instRef = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        #region IsDialogMessage

        /// <summary>
        /// Dialog result codes with their Win32 values; EndDialog takes one of them and defaults to
        /// IDOK.
        /// </summary>
        public const int IDOK = 1;
        public const int IDCANCEL = 2;
        public const int IDABORT = 3;
        public const int IDRETRY = 4;
        public const int IDIGNORE = 5;
        public const int IDYES = 6;
        public const int IDNO = 7;

        #endregion

        #region ShowWindow

        /// <summary>
        /// Show commands with their Win32 values, for the ShowWindow method below. Several names
        /// share a value: SW_NORMAL equals SW_SHOWNORMAL, SW_MAXIMIZE equals SW_SHOWMAXIMIZED, and
        /// SW_MAX equals SW_FORCEMINIMIZE as the highest command.
        /// </summary>
        public const int SW_HIDE = 0;
        public const int SW_SHOWNORMAL = 1;
        public const int SW_NORMAL = 1;
        public const int SW_SHOWMINIMIZED = 2;
        public const int SW_SHOWMAXIMIZED = 3;
        public const int SW_MAXIMIZE = 3;
        public const int SW_SHOWNOACTIVATE = 4;
        public const int SW_SHOW = 5;
        public const int SW_MINIMIZE = 6;
        public const int SW_SHOWMINNOACTIVE = 7;
        public const int SW_SHOWNA = 8;
        public const int SW_RESTORE = 9;
        public const int SW_SHOWDEFAULT = 10;
        public const int SW_FORCEMINIMIZE = 11;
        public const int SW_MAX = 11;

        #endregion

        #region P/Invoke Callbacks
        /// <summary>
        /// Native callback shapes. CreateInstance wraps each event handler in one of these and
        /// registers it. Every shape gets the element the handler is bound to as self, plus a
        /// target pointer. It returns the bool a handler gives back, or true for a void handler.
        /// </summary>
        private delegate bool EventBehaviorCallback(IntPtr self, IntPtr target, IntPtr source, uint reason, Param data);
        private delegate bool EventKeyCallback(IntPtr self, IntPtr target, uint keyCode, uint altState);
        /// <summary>
        /// cancel is passed by reference: a two-parameter focus handler can change
        /// FocusArguments.Cancel, and the wrapper writes that value back through it.
        /// </summary>
        private delegate bool EventFocusCallback(IntPtr self, IntPtr target, bool byMouseClick, ref bool cancel);
        /// <summary>OnMouse: buttonState =     MOUSE_BUTTONS, altState = KEYBOARD_STATES</summary>
        private delegate bool EventMouseCallback(IntPtr self, IntPtr target, uint buttonState, uint altState, bool isOnIcon, int x, int y, IntPtr dragging);
        #endregion
        /// <summary>
        /// Called by CreateInstance after every handler is registered and after instRef and
        /// initArgs are set, so an override can already use the native instance and the creation
        /// parameters.
        /// </summary>
        protected virtual void OnPreLoad() { }
        protected virtual void OnLoad() { }
        protected virtual void OnUnload() { }
        protected virtual bool OnWindowClosing()
        {
            return true; // to allow close
        }

        /// <summary>
        /// Default reply to a call given by name with an argument array: null for every name.
        /// </summary>
        protected virtual object OnScriptCall(string name, object[] ps)
        {
            return null;
        }

        /// <summary>
        /// Object handed to native code through InternalGetExternal; the default null makes that a
        /// zero pointer.
        /// </summary>
        protected virtual object GetExternal() { return null;  }

        #region Exported C# function.
        #region Sync
        /// <summary>
        /// Adds the fields of the element Q(selector) gives to dict, then encodes the whole
        /// dictionary. Dictionary.Add throws ArgumentException when a field name is already a key
        /// of dict, so the caller's entries and the form's must not share names. dict is changed in
        /// place.
        /// </summary>
        public String ToQueryParam(String selector, Dictionary<String, object> dict, String qpselector = "[qp]")
        {
            var qp = Q(selector).ToQueryParam(qpselector);
            foreach (var kv in qp)
            {
                dict.Add(kv.Key, kv.Value);
            }
            return ToQueryParam(dict);
        }

        public String ToQueryParam(String selector, String qpselector = "[qp]")
        {
            Dictionary<String, object> qp = null;
            // Merges the fields of every matching element. A later element overwrites an earlier
            // one on a duplicate key. If nothing matches, an empty string is returned.
            ForEach(e =>
            {
                var q = e.ToQueryParam(qpselector);
                // The first element's own dictionary becomes the accumulator, so later elements'
                // fields are written into that object rather than into a copy.
                if (qp == null)
                {
                    qp = q;
                }
                else
                {
                    foreach (var kv in q)
                    {
                        qp[kv.Key] = kv.Value;
                    }
                }
            }, selector);
            return qp == null ? String.Empty : ToQueryParam(qp);
        }

        /// <summary>
        /// Encodes the fields of a single element; selector is handed to Element.ToQueryParam and
        /// is "[qp]" by default.
        /// </summary>
        public static String ToQueryParam(Element e, String selector = "[qp]")
        {
            var dict = e.ToQueryParam(selector);
            return ToQueryParam(dict);
        }

        /// <summary>
        /// Encodes each entry as a two-digit key length, '-', the key, ':', a four-digit value
        /// length, '-', the value, with ';' between entries. Example: {id: 42, ok: true} gives
        /// "02-id:0002-42;02-ok:0001-1". An empty dictionary gives an empty string.
        /// </summary>
        public static String ToQueryParam(Dictionary<String, object> dict)
        {
            var sb = new StringBuilder();
            // start is false only before the first entry, so ';' goes between entries and never
            // before the first or after the last.
            var start = false;
            foreach (var kv in dict)
            {
                if (start)
                {
                    sb.Append(';');
                }
                else
                {
                    start = true;
                }
                String value;
                var v = kv.Value;
                // null becomes an empty value, true and false become "1" and "0", and arrays join
                // their elements with ',' ([1,2,3] gives "1,2,3", length 5). Anything else goes
                // through Convert.ToString, which formats numbers and dates with the current
                // culture.
                if (v == null)
                    value = string.Empty;
                else if (v is String)
                    value = (String)v;
                else if (v is Boolean)
                    value = (bool)(v) ? "1" : "0";
                else if (v is Array)
                    value = String.Join(",", ((Array)v).Cast<object>());
                else
                    value = Convert.ToString(v);

                // D2 and D4 only set minimum widths: a 5-character key gives "05", but a
                // 120-character key gives "120" and a 12345-character value gives "12345", so the
                // field grows past its usual width.
                sb.AppendFormat("{0:D2}", kv.Key.Length).Append('-').Append(kv.Key).Append(':');
                sb.AppendFormat("{0:D4}", value.Length).Append('-').Append(value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same encoding as the dictionary overload, but the fields are the public instance
        /// properties declared directly on obj's runtime type; properties inherited from a base
        /// class are left out. obj must not be null, since GetType is called on it.
        /// </summary>
        public static String ToQueryParam(Param obj)
        {
            var sb = new StringBuilder();
            var start = false;
            var t = obj.GetType();
            var ps = t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            foreach (var p in ps)
            {
                if (start)
                {
                    sb.Append(';');
                }
                else
                {
                    start = true;
                }
                var v = p.GetValue(obj);
                var name = p.Name;
                String value;

                // Same value rules as the dictionary overload, tested in another order with the
                // same outcome for each kind of value.
                if (v is Boolean)
                    value = (bool)(v) ? "1" : "0";
                else if (v == null)
                    value = string.Empty;
                else if (v is Array)
                    value = String.Join(",", ((Array)v).Cast<object>());
                else
                    value = Convert.ToString(v);

                sb.AppendFormat("{0:D2}", name.Length).Append('-').Append(name).Append(':');
                sb.AppendFormat("{0:D4}", value.Length).Append('-').Append(value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the native container pointer in a new Element on each call, and returns null when
        /// the internal call gives a zero pointer.
        /// </summary>
        public Element Container()
        {
            IntPtr p = InternalContainer(instRef);
            if (p == IntPtr.Zero)
                return null;
            return new Element(p);
        }

        /// <summary>
        /// Wraps the native pointer of the control found by selector in a DynamicScriptObject,
        /// whose members are reached by late-bound calls; null when the internal call gives a zero
        /// pointer.
        /// </summary>
        public object AxCtrl(String selector)
        {
            IntPtr p = InternalAxCtrl(instRef, selector);
            if (p == IntPtr.Zero)
                return null;
            var obj = new DynamicScriptObject(p);
            // Marshal.Release drops one COM reference on p once the wrapper has been built from
            // it.
            Marshal.Release(p);
            return obj;
        }

        /// <summary>
        /// Methods marked InternalCall have no C# body; the hosting runtime supplies their
        /// implementation.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void Queue(Action cb);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        static extern IntPtr InternalContainer(IntPtr inst);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        static extern IntPtr InternalAxCtrl(IntPtr inst, String selector);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern bool ExportListView(String selector, bool fromUI = false);


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern bool ExportBySQL(String sql, bool selectField = false, Param p0 = null, Param p1 = null, Param p2 = null, Param p3 = null);

        /// <summary>
        /// The default title is the same fixed string that ShowException passes explicitly.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void Alert(String message, bool warning = false, String title = "仓储管理系统");

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern bool Confirm(String message, String title = "仓储管理系统");

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void SetTitle(String title);

        /// <summary>
        /// The window's title as its [Window] attribute gives it.
        /// </summary>
        public String Title
        {
            // Read by reflection from the runtime type's WindowAttribute, so a subclass gets the
            // attribute that applies to it; null when there is none. SetTitle does not change this
            // value.
            get
            {
                var attr = (WindowAttribute)Attribute.GetCustomAttribute(GetType(), typeof(WindowAttribute));
                return attr == null ? null : attr.Title;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public static extern int SetTimeout(Action cb, int nMillsec);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public static extern int SetInterval(Action cb, int nMillsec);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public static extern void ClearTimer(int nTimerId);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern int WatchPrinter(String name, Action<int, int, int> cb);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void UnwatchPrinter(int threadId);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void SetVideoCB(Action<String> cb);

        /// <summary>
        /// Only for dialog
        /// </summary>
        /// <param name="code"> default=IDOK </param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void EndDialog(int code = IDOK);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern bool Validate(String selector = null, bool skipHidden = true);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern bool ShowWindow(int show);
        #endregion
        #region Static Sync
        /// <summary>
        /// Both internal calls take either this window's instRef or an explicit native parent
        /// handle; each public wrapper below passes zero for the other one.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        static extern int InternalDoModal(IntPtr inst, String className, Param initParams, IntPtr parentWindow, String title = null);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        static extern Element InternalMakeWindow(IntPtr inst, String className, Param initParams, IntPtr parentWindow, String instName = null, bool active = true, String title = null);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public static extern Element FromName(string name);
        #endregion
        #region Async
        /// <summary>
        /// Registers cb with the native instance under an event group code, a command and a target.
        /// CreateInstance calls it once per EventAttribute, passing one of the four callback
        /// delegates as cb.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        static extern void InternalAddMessageEntry(IntPtr inst, uint code, uint cmd, String target, Param cb);

        #endregion
        #endregion
        #region Exported C# function.

        #region Show Message without UI
        /// <summary>
        /// Picks text and style by type. DbException uses its ToString(null), and PrintException
        /// and AlertException show only Message. A dictionary with an "error" key shows that value
        /// without the warning flag. Anything else shows its full ToString() as a warning. ex must
        /// not be null, since the last branch calls ToString on it.
        /// </summary>
        public void ShowException(object ex)
        {
            if (ex is DbException)
            {
                Alert(((DbException)ex).ToString(null), true, "仓储管理系统");
            }
            else if (ex is PrintException || ex is AlertException)
            {
                Alert(((Exception)ex).Message, true, "仓储管理系统");
            }
            else if (ex is Dictionary<String, Param> && ((Dictionary<String, Param>)ex).ContainsKey("error"))
            {
                // The cast needs the "error" value to be a string or null; any other type throws
                // InvalidCastException here.
                Alert((String)((Dictionary<String, Param>)ex)["error"], false, "仓储管理系统");
            }
            else
            {
                Alert(ex.ToString(), true, "仓储管理系统");
            }
        }
        #endregion
        #region BindTab
        /// <param name="action">(string panel, Element body, object cxt, p0..pn)</param>
        /// <param name="ctx">( key: o.field1, f(key) = table[key] |  search: o.field1 | null)</param>
        public void BindTab(String tabSelector, Delegate action, Param ctx, params Param[] ext)
        {
            // Loads the current panel of a tab control only when needed. The tab_key attribute on
            // the panel body remembers the context it was last loaded for. Switching back to a tab
            // with the same ctx does nothing, while a new ctx or a null ctx reloads it. Without a
            // current strip item there is nothing to load.
            Element body = Q(tabSelector);
            Element paper = body.Q(".strip > [panel]:current");
            if (paper == null)
                return;

            // clear tab_key flag from current tab element
            var panel = (String)paper.Attr("panel");
            // The panel body is the direct child of the tab whose name equals the strip item's
            // panel attribute.
            var panelBody = body.Q(string.Format(":root > [name='{0}']", panel));
            // ctx is compared through ToString(), so two different context objects with the same
            // text count as the same context.
            if (ctx != null && (String)panelBody.Attr("tab_key") == ctx.ToString())
            {
                // same context, do not reload this tab
                return;
            }
            // Cleared before the handler runs, so if the handler throws, the panel has no tab_key
            // and the next call loads it again.
            panelBody.RemoveAttr("tab_key", true);

            // Handler arguments are panel name, panel body, ctx, then ext; with two ext values the
            // array has five slots and ext lands at indexes 3 and 4.
            var a = new object[ext.Length + 3];
            a[0] = panel;
            a[1] = panelBody;
            a[2] = ctx;
            Array.Copy(ext, 0, a, 3, ext.Length);
            try
            {
                // DynamicInvoke checks argument count and types against the handler at run time,
                // so the handler's parameters must match this layout.
                action.DynamicInvoke(a);
                if (ctx != null)
                {
                    // Recorded only after the handler returns normally; a null ctx is never
                    // recorded, so such a tab reloads on every call.
                    panelBody.SetAttr("tab_key", ctx.ToString(), true);
                }
            }
            catch (System.Reflection.TargetInvocationException tiex)
            {
                // DynamicInvoke wraps anything the handler throws; rethrowing the inner exception
                // lets callers catch the handler's own exception type.
                throw tiex.InnerException;
            }
        }

        /// <summary>
        /// Clears tab_key from every named direct child of the tab, so the next BindTab reloads
        /// whichever panel is current.
        /// </summary>
        public void UnbindTab(String tabSelector, Element tr = null)
        {
            Q(tabSelector).S(":root > [name]").RemoveAttr("tab_key");
            // When a row is given, SetState is called with 0 and the current and checked flags
            // together; the tab markers are cleared either way.
            if (tr != null)
            {
                tr.SetState(0, ElementState.STATE_CURRENT | ElementState.STATE_CHECKED, true);
            }
        }
        #endregion
        #region Destroy
        /// <summary>
        /// Removes every element of a set that S() gave, e.g. Destroy(S("#list > tr:checked")).
        /// </summary>
        public void Destroy(ElementSet set)
        {
            ((dynamic)set).Destroy();
        }
        #endregion
        #region RebindSelected 
        /// <summary>
        /// Rebinds the checked, visible rows of a table in order, pairing the n-th such row with
        /// the n-th row of rs. Rows must come back in the same order as the table, and each pair's
        /// rec id must equal row[keyName] converted to long.
        /// </summary>
        public void RebindSelected(String selector, String sql, String keyName, String refSQL = "", bool force = true)
        {
            var rs = DB.Rows(sql);
            // One enumerator is shared by all callback calls, and each call advances it once, so
            // each table row takes exactly one result row.
            var er = ((IEnumerable<Row>)rs).GetEnumerator();
            Q(selector).ForEach(e =>
            {
                // The callback returns true when results run out or, with force false, on a
                // mismatched id, and false after a bind. Example: with three checked rows and two
                // results, rows one and two are bound and the third call finds no result. A
                // mismatched result row is still consumed.
                if (!er.MoveNext())
                {
                    return true;
                }
                var row = er.Current;
                if (e.RecId() != row[keyName].ToLong())
                {
                    // With force true a mismatch throws; rows bound before it stay rebound and
                    // later rows are left as they were.
                    if (force)
                        throw new Exception("invalid rowset");
                    return true;
                }
                e.Bind(row, keyName, refSQL);
                return false;
            }, ":root > tr:checked:not([hidden])");
        }

        /// <summary>
        /// Matches by key rather than by order: for each result row, the direct child tr whose
        /// rec_id equals row[keyName] is rebound. Result rows with no such tr are skipped, and
        /// table rows with no result keep their old content.
        /// </summary>
        public void RebindCurrent(String selector, String sql, String keyName, String refSql = "")
        {
            var rs = DB.Rows(sql);
            var tab = Q(selector);
            foreach (var row in rs)
            {
                var recId = row[keyName];
                var tr = tab.Q(string.Format(":root > tr[rec_id = {0}]", recId));
                if (tr != null)
                {
                    tr.Bind(row, keyName, refSql);
                }
            }
        }
        #endregion
        #region Validate
        /// <summary>
        /// Forwards to the internal Validate with a null selector.
        /// </summary>
        public bool Validate(bool skipHidden)
        {
            return Validate((string)null, skipHidden);
        }

        #endregion
        #region ModalDialog
        /// <summary>
        /// Runs className as a modal dialog owned by this window and returns the int the internal
        /// call gives back.
        /// </summary>
        public int DoModal(String className, Param initParams = null, String title = null)
        {
            return Window.InternalDoModal(this.instRef, className, initParams, IntPtr.Zero, title);
        }

        /// <summary>
        /// Same, for a caller that has only a native parent window handle and no Window object.
        /// </summary>
        public static int DoModal(IntPtr parentWindow, String className, Param initParams = null, String title = null)
        {
            return Window.InternalDoModal(IntPtr.Zero, className, initParams, parentWindow, title);
        }
        #endregion
        #region MakeWindow
        /// <summary>
        /// Unlike the internal call, whose active default is true, both wrappers default active to
        /// false.
        /// </summary>
        public Element MakeWindow(String className, Param initParams = null, String instName = null, bool active = false, String title = null)
        {
            return Window.InternalMakeWindow(this.instRef, className, initParams, IntPtr.Zero, instName, active, title);
        }

        public static Element MakeWindow(IntPtr parentWindow, String className, Param initParams = null, String instName = null, bool active = false, String title = null)
        {
            return Window.InternalMakeWindow(IntPtr.Zero, className, initParams, parentWindow, instName, active, title);
        }
        #endregion
        #endregion

        #region OOSD Extended Functions
        #region Build
        /// <summary>
        /// Resolves a class name to a Type, or null when it cannot be found. Example:
        /// "OrderController" becomes "RaldeRix.Control.OrderController", while "A.B" is used as
        /// given.
        /// </summary>
        private static Type FindWindowClass(string className)
        {
            // A name with no dot is resolved in RaldeRix.Control. Type.GetType without an assembly
            // name only searches the calling assembly and mscorlib.
            if (className.IndexOf('.') < 0)
            {
                // The default namaspace is RaldeRix.Control.XXXController
                className = "RaldeRix.Control." + className;
            }
            return Type.GetType(className);
        }

        /// <summary>
        /// Returns the WindowAttribute only when all four checks pass: the type exists, carries the
        /// attribute, has a non-empty View, and derives from Window. Any failed check gives null.
        /// </summary>
        private static WindowAttribute CheckWindowClass(string className)
        {
            Type t = FindWindowClass(className);
            if (t == null)
                return null;
            WindowAttribute a = (WindowAttribute)Attribute.GetCustomAttribute(t, typeof(WindowAttribute));
            if (a == null)
                return null;
            if (String.IsNullOrEmpty(a.View))
                return null;
            if (!t.IsSubclassOf(typeof(Window)))
                return null;
            return a;
        }

        /// <param name="cppInst"> C#--->   C++(internal call -> IntPtr) </param>
        /// <param name="className"></param>
        /// <param name="ps"></param>
        /// <returns></returns>
        private static Window CreateInstance(IntPtr cppInst, String className, Param ps)
        {
            // Creates the window object for a class name and wires its handlers to cppInst; null
            // when the class is not found. A found class not derived from Window makes the cast
            // throw InvalidCastException, and it needs a parameterless constructor. Only methods
            // declared directly on that class are scanned, public or not, so handlers inherited
            // from a base window class are not registered.
            var t = FindWindowClass(className);
            if (t == null)
            {
                // ignore
                return null;
            }
            // The subclass constructor runs here, before any handler is wired and while instRef is
            // still zero.
            var win = (Window)Activator.CreateInstance(t);
            var methods = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            foreach (var m in methods)
            {
                // EventAttribute supplies Code (the event group), Cmd and Target, which go
                // unchanged to InternalAddMessageEntry.
                var attrbts = (EventAttribute[])Attribute.GetCustomAttributes(m, typeof(EventAttribute));
                if (attrbts == null || attrbts.Length == 0)
                    continue;
                // The handler's shape is chosen by its parameter count (0, 1 or 2) and by whether
                // it returns void or bool. Delegate.CreateDelegate throws ArgumentException if the
                // method's parameter or return types do not match the chosen shape.
                var length = m.GetParameters().Length;
                // A method with several EventAttributes gets one callback, and one registration,
                // per attribute.
                foreach (var a in attrbts)
                {
                    Delegate d;
                    switch (a.Code)
                    {
                        case (int)EventGroups.HANDLE_BEHAVIOR_EVENT:
                            switch (length)
                            {
                                case 0:
                                    if (m.ReturnType.Equals(typeof(void)))
                                    {
                                        var action = (Action)Delegate.CreateDelegate(typeof(Action), win, m);
                                        d = new EventBehaviorCallback((self, target, source, reason, data) => { action(); return true; });
                                    }
                                    else
                                    {
                                        var func = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), win, m);
                                        d = new EventBehaviorCallback((self, target, source, reason, data) => func());
                                    }
                                    break;
                                case 1:
                                    if (m.ReturnType.Equals(typeof(void)))
                                    {
                                        var action = (Action<Element>)Delegate.CreateDelegate(typeof(Action<Element>), win, m);
                                        // The one-parameter form receives the element the handler
                                        // is bound to (self), not the event target.
                                        d = new EventBehaviorCallback((self, target, source, reason, data) => { action(new Element(self)); return true; });
                                    }
                                    else
                                    {
                                        var func = (Func<Element, bool>)Delegate.CreateDelegate(typeof(Func<Element, bool>), win, m);
                                        d = new EventBehaviorCallback((self, target, source, reason, data) => func(new Element(self)));
                                    }
                                    break;
                                case 2:
                                    // Exactly one of action_ and func_ is set, depending on the
                                    // handler's return type.
                                    Action<Element, BehaviorArguments> action_ = null; Func<Element, BehaviorArguments, bool> func_ = null;
                                    if (m.ReturnType.Equals(typeof(void)))
                                        action_ = (Action<Element, BehaviorArguments>)Delegate.CreateDelegate(typeof(Action<Element, BehaviorArguments>), win, m);
                                    else
                                        func_ = (Func<Element, BehaviorArguments, bool>)Delegate.CreateDelegate(typeof(Func<Element, BehaviorArguments, bool>), win, m);
                                    // Pointer comparisons reuse Element wrappers: a target equal
                                    // to self gets e itself, and a source equal to self or to
                                    // target shares that wrapper. Example: source == target !=
                                    // self gives Target and Source the same Element object. A zero
                                    // pointer leaves the property unset.
                                    d = new EventBehaviorCallback((self, target, source, reason, data) =>
                                    {
                                        var arg = new BehaviorArguments { Reason = reason, Data = data };
                                        Element e = new Element(self);
                                        // (target != 0) => ok
                                        if (target != IntPtr.Zero)
                                            arg.Target = target == self /* same as e.HITCPP */ ? e : new Element(target);
                                        // (source != 0) =>  ok
                                        if (source != IntPtr.Zero)
                                            arg.Source = source == self ? e : (source == target ? arg.Target : new Element(source));

                                        if (action_ != null)
                                        {
                                            action_(e, arg);
                                            return true;
                                        }
                                        return func_(e, arg);
                                    });
                                    break;
                                default:
                                    // Any other parameter count aborts window creation with this
                                    // exception.
                                    throw new ArgumentException("wrong paramster count for event handler: " + m.Name);
                            }
                            break;
                        case (int)EventGroups.HANDLE_KEY:
                            switch (length)
                            {
                                case 0:
                                    if (m.ReturnType.Equals(typeof(void)))
                                    {
                                        var action = (Action)Delegate.CreateDelegate(typeof(Action), win, m);
                                        d = new EventKeyCallback((self, target, keyCode, altState) => { action(); return true; });
                                    }
                                    else
                                    {
                                        var func = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), win, m);
                                        d = new EventKeyCallback((self, target, keyCode, altState) => func());
                                    }
                                    break;
                                case 1:
                                    if (m.ReturnType.Equals(typeof(void)))
                                    {
                                        var action = (Action<Element>)Delegate.CreateDelegate(typeof(Action<Element>), win, m);
                                        d = new EventKeyCallback((self, target, keyCode, altState) => { action(new Element(self)); return true; });
                                    }
                                    else
                                    {
                                        var func = (Func<Element, bool>)Delegate.CreateDelegate(typeof(Func<Element, bool>), win, m);
                                        d = new EventKeyCallback((self, target, keyCode, altState) => func(new Element(self)));
                                    }
                                    break;
                                case 2:
                                    Action<Element, KeyArguments> action_ = null; Func<Element, KeyArguments, bool> func_ = null;
                                    if (m.ReturnType.Equals(typeof(void)))
                                        action_ = (Action<Element, KeyArguments>)Delegate.CreateDelegate(typeof(Action<Element, KeyArguments>), win, m);
                                    else
                                        func_ = (Func<Element, KeyArguments, bool>)Delegate.CreateDelegate(typeof(Func<Element, KeyArguments, bool>), win, m);
                                    d = new EventKeyCallback((self, target, keyCode, altState) =>
                                    {
                                        var arg = new KeyArguments { KeyCode = keyCode, AltState = altState };
                                        Element e = new Element(self);
                                        // (target != 0) => ok
                                        if (target != IntPtr.Zero)
                                            arg.Target = target == self /* same as e.HITCPP */ ? e : new Element(target);
                                        if (action_ != null)
                                        {
                                            action_(e, arg);
                                            return true;
                                        }
                                        return func_(e, arg);
                                    });
                                    break;
                                default:
                                    throw new ArgumentException("wrong paramster count for event handler: " + m.Name);
                            }
                            break;
                        case (int)EventGroups.HANDLE_FOCUS:
                            switch (length)
                            {
                                // The zero- and one-parameter focus forms never touch cancel, so
                                // it keeps the value the caller passed in.
                                case 0:
                                    if (m.ReturnType.Equals(typeof(void)))
                                    {
                                        var action = (Action)Delegate.CreateDelegate(typeof(Action), win, m);
                                        d = new EventFocusCallback((IntPtr self, IntPtr target, bool byMouseClick, ref bool cancel) => { action(); return true; });
                                    }
                                    else
                                    {
                                        var func = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), win, m);
                                        d = new EventFocusCallback((IntPtr self, IntPtr target, bool byMouseClick, ref bool cancel) => func());
                                    }
                                    break;
                                case 1:
                                    if (m.ReturnType.Equals(typeof(void)))
                                    {
                                        var action = (Action<Element>)Delegate.CreateDelegate(typeof(Action<Element>), win, m);
                                        d = new EventFocusCallback((IntPtr self, IntPtr target, bool byMouseClick, ref bool cancel) => { action(new Element(self)); return true; });
                                    }
                                    else
                                    {
                                        var func = (Func<Element, bool>)Delegate.CreateDelegate(typeof(Func<Element, bool>), win, m);
                                        d = new EventFocusCallback((IntPtr self, IntPtr target, bool byMouseClick, ref bool cancel) => func(new Element(self)));
                                    }
                                    break;
                                case 2:
                                    Action<Element, FocusArguments> action_ = null; Func<Element, FocusArguments, bool> func_ = null;
                                    if (m.ReturnType.Equals(typeof(void)))
                                        action_ = (Action<Element, FocusArguments>)Delegate.CreateDelegate(typeof(Action<Element, FocusArguments>), win, m);
                                    else
                                        func_ = (Func<Element, FocusArguments, bool>)Delegate.CreateDelegate(typeof(Func<Element, FocusArguments, bool>), win, m);
                                    d = new EventFocusCallback((IntPtr self, IntPtr target, bool byMouseClick, ref bool cancel) =>
                                    {
                                        // Cancel starts as the incoming value; after the handler
                                        // returns, whatever it left in arg.Cancel is written back
                                        // through the ref parameter.
                                        var arg = new FocusArguments { ByMouseClick = byMouseClick, Cancel = cancel };
                                        Element e = new Element(self);
                                        // (target != 0) => ok
                                        if (target != IntPtr.Zero)
                                            arg.Target = target == self /* same as e.HITCPP */ ? e : new Element(target);
                                        if (action_ != null)
                                        {
                                            action_(e, arg);
                                            cancel = arg.Cancel;
                                            return true;
                                        }
                                        else
                                        {
                                            var r = func_(e, arg);
                                            cancel = arg.Cancel;
                                            return r;
                                        }
                                    });
                                    break;
                                default:
                                    throw new ArgumentException("wrong paramster count for event handler: " + m.Name);
                            }
                            break;
                        case (int)EventGroups.HANDLE_MOUSE:
                            switch (length)
                            {
                                case 0:
                                    if (m.ReturnType.Equals(typeof(void)))
                                    {
                                        var action = (Action)Delegate.CreateDelegate(typeof(Action), win, m);
                                        d = new EventMouseCallback((self, target, buttonState, altState, isOnIcon, x, y, dragging) => { action(); return true; });
                                    }
                                    else
                                    {
                                        var func = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), win, m);
                                        d = new EventMouseCallback((self, target, buttonState, altState, isOnIcon, x, y, dragging) => func());
                                    }
                                    break;
                                case 1:
                                    if (m.ReturnType.Equals(typeof(void)))
                                    {
                                        var action = (Action<Element>)Delegate.CreateDelegate(typeof(Action<Element>), win, m);
                                        d = new EventMouseCallback((self, target, buttonState, altState, isOnIcon, x, y, dragging) => { action(new Element(self)); return true; });
                                    }
                                    else
                                    {
                                        var func = (Func<Element, bool>)Delegate.CreateDelegate(typeof(Func<Element, bool>), win, m);
                                        d = new EventMouseCallback((self, target, buttonState, altState, isOnIcon, x, y, dragging) => func(new Element(self)));
                                    }
                                    break;
                                case 2:
                                    Action<Element, MouseArguments> action_ = null; Func<Element, MouseArguments, bool> func_ = null;
                                    if (m.ReturnType.Equals(typeof(void)))
                                        action_ = (Action<Element, MouseArguments>)Delegate.CreateDelegate(typeof(Action<Element, MouseArguments>), win, m);
                                    else
                                        func_ = (Func<Element, MouseArguments, bool>)Delegate.CreateDelegate(typeof(Func<Element, MouseArguments, bool>), win, m);
                                    d = new EventMouseCallback((self, target, buttonState, altState, isOnIcon, x, y, dragging) =>
                                    {
                                        // Mouse arguments are copied from the native call;
                                        // dragging is wrapped by the same reuse rule as source in
                                        // behaviour events.
                                        var arg = new MouseArguments { ButtonState = buttonState, AltState = altState, IsOnIcon = isOnIcon, X = x, Y = y };
                                        Element e = new Element(self);
                                        // (target != 0) => ok
                                        if (target != IntPtr.Zero)
                                            arg.Target = target == self /* same as e.HITCPP */ ? e : new Element(target);
                                        // (dragging != 0) =>  ok
                                        if (dragging != IntPtr.Zero)
                                            arg.Dragging = dragging == self ? e : (dragging == target ? arg.Target : new Element(dragging));

                                        if (action_ != null)
                                        {
                                            action_(e, arg);
                                            return true;
                                        }
                                        return func_(e, arg);
                                    });
                                    break;
                                default:
                                    // Unlike the other groups, a mouse handler with another
                                    // parameter count is skipped: continue moves to the next
                                    // attribute without registering anything.
                                    continue;
                            }
                            break;
                        default:
                            // An attribute code outside the four handled groups throws here, with
                            // the same message as a bad parameter count.
                            throw new ArgumentException("wrong paramster count for event handler: " + m.Name);
                    }
                    // cppInst is passed directly because instRef is not set yet at this point.
                    InternalAddMessageEntry(cppInst, a.Code, a.Cmd, a.Target, d);
                    // delay delegate gc on windows, reason unkown
                    win.delegateSet.Add(d);
                }
            }

            // Assigned only after every handler is registered, so if registration throws, no
            // Window is returned and OnPreLoad never runs.
            win.initArgs = ps;
            win.instRef = cppInst;
            win.OnPreLoad();
            return win;
        }

        /// <summary>
        /// Copies the top-level keys of a JSON object into p, replacing existing keys and keeping
        /// the others. Nothing happens when p is not a Dictionary&lt;String, Param&gt; or the JSON
        /// does not decode to one. Example: p with a:1 and b:2 and json {"b":3,"c":4} leave p with
        /// a:1, b:3 and c:4.
        /// </summary>
        private static void InternalSyncArgs(String json, Param p)
        {
            if (p is Dictionary<String, Param>)
            {
                var params_ = (Dictionary<String, Param>)(p);
                var t = JSON.Decode(json);
                if (t is Dictionary<String, Param>)
                {
                    foreach (var kv in (Dictionary<String, Param>)t)
                    {
                        params_[kv.Key] = kv.Value;
                    }
                }
            }
        }
        /// <summary>
        /// Serialises the creation parameters stored by CreateInstance with JSON.Stringify;
        /// InternalSyncArgs does the opposite step, decoding JSON into a dictionary.
        /// </summary>
        private String InternalGetArgs()
        {
            return JSON.Stringify(initArgs);
        }

        /// <summary>
        /// Turns the object from GetExternal into an IDispatch pointer, or zero when there is none.
        /// GetIDispatchForObject adds a COM reference to the pointer it returns, which the receiver
        /// then owns.
        /// </summary>
        private IntPtr InternalGetExternal()
        {
            var r = GetExternal();
            if (r == null)
                return IntPtr.Zero;
            return Marshal.GetIDispatchForObject(r);
        }
        #endregion

        #endregion
    }
}
