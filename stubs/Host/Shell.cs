// Part of the stand-in host: the window manager and the typed commands of the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Htmlayout;
using Newtonsoft.Json;

namespace Host
{
    public static class Shell
    {
        public static TextWriter Out = Console.Out;
        public static string ViewsDir = "views";
        public const string MainView = "main.html";

        // One open window: its object, its view's root element and the handlers it registered.
        public class Win
        {
            public int Id;
            public string Class;
            public Window Window;
            public IntPtr Root;
            public string View;
            public int? EndCode;
            public readonly List<Entry> Entries = new List<Entry>();
        }

        public class Entry
        {
            public uint Code, Cmd;
            public string Target;
            public Delegate Callback;
        }

        static readonly Dictionary<int, Win> windows = new Dictionary<int, Win>();
        static readonly List<Win> stack = new List<Win>();
        static readonly Queue<bool> answers = new Queue<bool>();
        static int lastId;
        static bool quitting;
        static TextReader input = TextReader.Null;
        static readonly Func<IntPtr, string, object, Window> createInstance = (Func<IntPtr, string, object, Window>)Delegate.CreateDelegate(
            typeof(Func<IntPtr, string, object, Window>), typeof(Window).GetMethod("CreateInstance", BindingFlags.NonPublic | BindingFlags.Static));
        static readonly MethodInfo setHandle = typeof(Element).GetMethod("SetHandle", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly MethodInfo onLoad = typeof(Window).GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly MethodInfo onUnload = typeof(Window).GetMethod("OnUnload", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly MethodInfo onClosing = typeof(Window).GetMethod("OnWindowClosing", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo handleField = typeof(Element).GetField("handle", BindingFlags.NonPublic | BindingFlags.Instance);

        public static void Print(string line)
        {
            Out.WriteLine(line);
            Out.Flush();
        }

        public static IntPtr H(Element e)
        {
            return e == null ? IntPtr.Zero : ((System.Runtime.InteropServices.HandleRef)handleField.GetValue(e)).Handle;
        }

        public static Win Current { get { return stack.Count == 0 ? null : stack[stack.Count - 1]; } }

        public static Win ById(IntPtr inst)
        {
            Win w;
            windows.TryGetValue((int)inst, out w);
            return w;
        }

        public static Win Of(Window window)
        {
            return windows.Values.FirstOrDefault(w => ReferenceEquals(w.Window, window));
        }

        /// <summary>
        /// What the native program did for a window: create it by class name (which registers its
        /// handlers), load its view as its own element, then OnLoad.
        /// </summary>
        public static Win Open(string className, object args, string title = null)
        {
            var win = new Win { Id = ++lastId, Class = className };
            windows[win.Id] = win;
            var w = createInstance((IntPtr)win.Id, className, args);
            // An Element without a handle yet compares equal to null.
            if (ReferenceEquals(w, null))
            {
                windows.Remove(win.Id);
                Print("NO WINDOW " + className);
                return null;
            }
            var attr = (WindowAttribute)Attribute.GetCustomAttribute(w.GetType(), typeof(WindowAttribute));
            win.Window = w;
            var view = Path.Combine(ViewsDir, string.IsNullOrEmpty(attr?.View) ? MainView : attr.View.TrimStart('/'));
            if (!File.Exists(view))
            {
                windows.Remove(win.Id);
                Print("NO VIEW " + view);
                return null;
            }
            win.View = view;
            win.Root = Dom.Load(view);
            Printing.FillPrinters(win.Root);
            Printing.LoadFrames(win.Root);
            Behaviors.LoadSources(win.Root);
            // The tabs behavior: in each .strip the [panel] tab marked selected, else the first, is current.
            Dom.FindAll(win.Root, ".strip", strip =>
            {
                var tab = Dom.FindFirst(strip, ":root > [panel][selected]");
                Dom.SetState(tab != IntPtr.Zero ? tab : Dom.FindFirst(strip, ":root > [panel]"), (uint)ElementState.STATE_CURRENT, 0);
                return false;
            });
            setHandle.Invoke(w, new object[] { win.Root });
            stack.Add(win);
            Print("OPEN " + className);
            Guard(() => onLoad.Invoke(w, null));
            return win;
        }

        public static void Close(Win win, int code)
        {
            if (!stack.Contains(win))
                return;
            Guard(() => onUnload.Invoke(win.Window, null));
            stack.Remove(win);
            windows.Remove(win.Id);
            Print("CLOSE " + win.Class + " " + code);
        }

        /// <summary>
        /// A nested command loop that runs until the dialog ends; its code is returned.
        /// </summary>
        public static int DoModal(string className, object args, string title)
        {
            var win = Open(className, args, title);
            if (win == null)
                return 0;
            modal.Add(win);
            Services.RunPending();
            while (win.EndCode == null && !quitting)
            {
                var line = input.ReadLine();
                if (line == null)
                    break;
                Execute(line);
            }
            modal.Remove(win);
            var code = win.EndCode ?? Window.IDCANCEL;
            Close(win, code);
            return code;
        }

        /// <summary>
        /// A dialog's loop closes it once its code is set; any other window closes at once.
        /// </summary>
        public static void EndDialog(Win win, int code)
        {
            if (win == null)
                return;
            win.EndCode = code;
            if (!modal.Contains(win))
                Close(win, code);
        }
        static readonly HashSet<Win> modal = new HashSet<Win>();


        public static bool Confirm(string message)
        {
            var yes = answers.Count == 0 || answers.Dequeue();
            Print("CONFIRM " + message + " -> " + (yes ? "yes" : "no"));
            return yes;
        }

        public static void Run(TextReader reader)
        {
            input = reader;
            string line;
            while (!quitting && (line = input.ReadLine()) != null)
                Execute(line);
        }

        /// <summary>
        /// Runs a handler or OnLoad as the native program did: an exception that escapes it is
        /// printed, and the program goes on.
        /// </summary>
        internal static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                // An AlertException (or PrintException) is the code's way to show an alert: the
                // native program showed it as the window's ShowException does.
                if ((ex.GetType().Name == "AlertException" || ex is PrintException) && Current != null)
                {
                    Current.Window.ShowException(ex);
                    return;
                }
                var site = ex.TargetSite == null ? "" : " (in " + ex.TargetSite.DeclaringType?.Name + "." + ex.TargetSite.Name + ")";
                Print("EXCEPTION " + ex.GetType().Name + ": " + ex.Message + site);
                if (Environment.GetEnvironmentVariable("WMS_TRACE") != null)
                    Print(ex.StackTrace);
            }
        }

        // "SEL rest": a selector with spaces is written in quotes.
        static string[] SplitSelector(string rest)
        {
            rest = rest.Trim();
            if (rest.StartsWith("\"") || rest.StartsWith("'"))
            {
                int end = rest.IndexOf(rest[0], 1);
                return new[] { rest.Substring(1, end - 1), rest.Substring(end + 1).Trim() };
            }
            int sp = rest.IndexOf(' ');
            return sp < 0 ? new[] { rest, "" } : new[] { rest.Substring(0, sp), rest.Substring(sp + 1).Trim() };
        }

        // Typed init arguments as the window's BaseWindow<T> takes them (a dictionary, a number, a params class,
        // rows); a dictionary's values take the types that the window's code casts them to.
        public static object Args(string className, string json)
        {
            var value = CommonUtil.JSON.Decode(json);
            var type = typeof(Window).Assembly.GetTypes().FirstOrDefault(c => c.Name == className);
            var dict = value as Dictionary<string, object>;
            if (dict != null && type != null)
                foreach (var cast in Casts(type).Where(c => dict.ContainsKey(c.Key) && dict[c.Key] != null && !c.Value.IsInstanceOfType(dict[c.Key])))
                    dict[cast.Key] = Typed(JsonConvert.SerializeObject(dict[cast.Key]), cast.Value);
            for (var t = type; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition().Name == "BaseWindow`1")
                {
                    var arg = t.GetGenericArguments()[0];
                    return value == null || arg.IsInstanceOfType(value) ? value : Typed(json, arg);
                }
            return value;
        }

        // A list of rows is made of the project's Row; an array holds what the project's JSON reads; anything else as Json.NET reads it.
        static object Typed(string json, Type type)
        {
            if (type == typeof(object[]))
                return ((List<object>)CommonUtil.JSON.Decode(json)).ToArray();
            if (type != typeof(List<RaldeRix.Model.Row>))
                return JsonConvert.DeserializeObject(json, type);
            return ((List<object>)CommonUtil.JSON.Decode(json)).Cast<Dictionary<string, object>>().Select(d => new RaldeRix.Model.Row(d.Keys.ToArray(), d.Values.ToArray())).ToList();
        }

        // What the window's code casts args["KEY"] to: ldstr KEY, callvirt get_Item, castclass/isinst T in its IL.
        static Dictionary<string, Type> Casts(Type window)
        {
            var casts = new Dictionary<string, Type>();
            foreach (var t in new[] { window }.Concat(window.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public)))
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var il = m.GetMethodBody()?.GetILAsByteArray() ?? new byte[0];
                    for (int i = 0; i + 15 <= il.Length; i++)
                        if (il[i] == 0x72 && il[i + 5] == 0x6F && (il[i + 10] == 0x74 || il[i + 10] == 0x75))
                            try
                            {
                                if (m.Module.ResolveMethod(BitConverter.ToInt32(il, i + 6)).Name == "get_Item")
                                    casts[m.Module.ResolveString(BitConverter.ToInt32(il, i + 1))] = m.Module.ResolveType(BitConverter.ToInt32(il, i + 11));
                            }
                            catch (ArgumentException) { }
                }
            return casts;
        }

        /// <summary>
        /// An open window by its name (Window.FromName): its class name; the main frame is "MainWindow".
        /// </summary>
        public static Win Named(string name)
        {
            return stack.LastOrDefault(w => w.Class == (name == "MainWindow" ? "MainWindowHook" : name));
        }

        static IntPtr Find(string sel, Win frame = null)
        {
            sel = sel.Trim('"', '\'');
            var win = Current;
            var h = win == null ? IntPtr.Zero : (sel == "" ? win.Root : Dom.FindFirst(win.Root, sel));
            if (h == IntPtr.Zero && frame != null)
                h = Dom.FindFirst(frame.Root, sel);
            if (h == IntPtr.Zero)
                Print("NOT FOUND " + sel);
            return h;
        }

        public static void Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
                return;
            int sp = line.IndexOf(' ');
            var verb = sp < 0 ? line : line.Substring(0, sp);
            var rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            IntPtr h;
            switch (verb)
            {
                case "open":
                    var parts = SplitSelector(rest);
                    Open(parts[0], parts[1] == "" ? null : Args(parts[0], parts[1]));
                    break;
                case "reply":
                    var r = SplitSelector(rest);
                    Server.Reply(r[0], r[1]);
                    break;
                case "bartender":
                    BarTenderHost.Command(rest);
                    break;
                case "components":
                    if (rest.Trim() == "on") PrintComponents.Start(); else PrintComponents.Stop();
                    break;
                case "weigh":
                    Guard(() => Devices.Weigh(int.Parse(rest)));
                    break;
                case "tick":
                    Services.Tick();
                    break;
                case "push":
                    var push = SplitSelector(rest);
                    Services.Push(int.Parse(push[0]), CommonUtil.JSON.Decode(push[1]));
                    break;
                case "machine":
                    var m = rest.Split(' ');
                    PackMachine.Start(int.Parse(m[0]), m.Length > 1 ? m[1] : "/SmartPack/Examine");
                    break;
                case "file":
                    Files.Answer(rest.Trim('"', '\''));
                    break;
                case "pda":
                    Guard(() => Pda.Request(rest));
                    break;
                case "yes":
                case "no":
                    answers.Enqueue(verb == "yes");
                    break;
                case "show":
                    if ((h = Find(rest)) != IntPtr.Zero)
                        Print(Dom.Show(h));
                    break;
                case "close":
                    // As the window's close box: the window may refuse (OnWindowClosing says no).
                    var closing = true;
                    var shut = Current;
                    if (shut != null)
                        Guard(() => closing = (bool)onClosing.Invoke(shut.Window, null));
                    // One that ended itself as it closed keeps its code.
                    if (closing && shut != null && shut.EndCode == null)
                        EndDialog(shut, Window.IDCANCEL);
                    break;
                case "quit":
                    quitting = true;
                    break;
                case "click":
                    if ((h = Find(rest)) != IntPtr.Zero)
                        Guard(() => Click(h));
                    break;
                case "dblclick":
                    if ((h = Find(rest)) != IntPtr.Zero)
                        Guard(() => DblClick(h));
                    break;
                case "select":
                    if ((h = Find(rest)) != IntPtr.Zero)
                        Guard(() => Select(h));
                    break;
                case "menu":
                    // `menu ITEM on OWNER`: the item of the context menu opened on OWNER, which the
                    // handler gets as the event's source (as HTMLayout gave the menu's owner).
                    var on = rest.IndexOf(" on ", StringComparison.Ordinal);
                    IntPtr owner = IntPtr.Zero;
                    if (on >= 0 && (owner = Find(rest.Substring(on + 4))) == IntPtr.Zero)
                        break;
                    // The main frame's menu is there whatever window is current.
                    if ((h = Find(on >= 0 ? rest.Substring(0, on) : rest, Named("MainWindow"))) == IntPtr.Zero)
                        break;
                    // Before the menu shows, the window updates it (its popup request).
                    var popup = IntPtr.Zero;
                    for (var p = h; (p = Dom.SelectParent(p, "menu,popup", 0)) != IntPtr.Zero; p = Dom.Handle(Dom.Get(p).ParentElement))
                        popup = p;
                    Guard(() => Dispatch(popup, Behavior_, PopupRequest, owner != IntPtr.Zero ? owner : h, 0));
                    // A disabled item (by that update or by the code) does not run.
                    if (!Dom.IsEnabled(Dom.Get(h)))
                    {
                        Print("DISABLED " + rest);
                        break;
                    }
                    var handled = false;
                    Guard(() => handled = Dispatch(h, Behavior_, (uint)BehaviorEvents.MENU_ITEM_CLICK, owner != IntPtr.Zero ? owner : h, 0));
                    // An item that names a screen opens it, as the main frame's menu did.
                    if (!handled && Dom.Get(h).GetAttribute("target") != null)
                        Guard(() => Behaviors.Xcall(h, "ReOpen", new object[] { Dom.Get(h).GetAttribute("target") }));
                    break;
                case "press":
                    // `press SEL [icon]`: the main mouse button pressed and released on SEL (on its icon).
                    var icon = rest.EndsWith(" icon");
                    if ((h = Find(icon ? rest.Substring(0, rest.Length - 5) : rest)) != IntPtr.Zero)
                        Guard(() =>
                        {
                            MouseEvent(h, (uint)MouseEvents.MOUSE_DOWN, icon, IntPtr.Zero);
                            MouseEvent(h, (uint)MouseEvents.MOUSE_UP, icon, IntPtr.Zero);
                        });
                    break;
                case "drop":
                    // `drop SEL on TARGET [copy]`: SEL dragged into TARGET (a copy of it when copy), as the last child there.
                    var copy = rest.EndsWith(" copy");
                    var d = (copy ? rest.Substring(0, rest.Length - 5) : rest).Split(new[] { " on " }, 2, StringSplitOptions.None);
                    IntPtr dragged, onto;
                    if (d.Length == 2 && (dragged = Find(d[0])) != IntPtr.Zero && (onto = Find(d[1])) != IntPtr.Zero)
                        Guard(() =>
                        {
                            var e = copy ? (AngleSharp.Dom.IElement)Dom.Get(dragged).Clone(true) : Dom.Get(dragged);
                            Dom.Get(onto).AppendChild(e);
                            MouseEvent(Dom.Handle(e), (uint)MouseEvents.DROP, false, dragged);
                        });
                    break;
                case "focus":
                    if ((h = Find(rest)) != IntPtr.Zero)
                        Guard(() => Focus(h));
                    break;
                case "set":
                    var s = SplitSelector(rest);
                    if ((h = Find(s[0])) != IntPtr.Zero)
                        Guard(() => Set(h, s[1]));
                    break;
                case "check":
                    var c = SplitSelector(rest);
                    if ((h = Find(c[0])) != IntPtr.Zero)
                        Guard(() => Check(h, c[1] != "off"));
                    break;
                case "key":
                    var k = SplitSelector(rest);
                    if ((h = Find(k[0])) != IntPtr.Zero)
                        Guard(() => Key(h, k[1]));
                    break;
                default:
                    Print("UNKNOWN COMMAND " + verb);
                    break;
            }
            Guard(Services.RunPending);
        }

        const uint Behavior_ = 0x100, Mouse = 1, KeyGroup = 2, PopupRequest = 7;

        // Focus events (HANDLE_FOCUS, got 32769 / lost 32768, as HTMLayout sends them):
        // `focus SEL` moves the focus, the element that had it loses it first.
        const uint FocusGroup = 4, GotFocus = 32769, LostFocus = 32768;
        static IntPtr focused;

        static void Focus(IntPtr h)
        {
            if (focused != IntPtr.Zero && focused != h && Dom.Get(focused) != null)
                Dispatch(focused, FocusGroup, LostFocus, focused, 0);
            focused = h;
            // An editor of a table cell focused: that cell becomes the table's current cell
            // (td:current), as HTMLayout's grid made it.
            var td = Dom.SelectParent(h, "td", 0);
            if (td != IntPtr.Zero)
            {
                var table = Dom.SelectParent(td, "table", 0);
                if (table != IntPtr.Zero)
                    Dom.FindAll(table, "td", cell => { Dom.SetState(cell, 0, (uint)ElementState.STATE_CURRENT); return false; });
                Dom.SetState(td, (uint)ElementState.STATE_CURRENT, 0);
            }
            Dispatch(h, FocusGroup, GotFocus, h, 0);
        }

        static void Click(IntPtr h)
        {
            Dispatch(h, Mouse, (uint)MouseEvents.MOUSE_CLICK, h, 0);
            // An option of a multiple list toggles, as a check box does.
            if (Dom.Get(h).LocalName == "option" && Dom.SelectParent(h, "[multiple]", 0) != IntPtr.Zero)
            {
                Check(h, (Dom.GetState(h) & (uint)ElementState.STATE_CHECKED) == 0);
                return;
            }
            if (IsToggle(h))
            {
                Dom.SetState(h, ~Dom.GetState(h) & (uint)ElementState.STATE_CHECKED, Dom.GetState(h) & (uint)ElementState.STATE_CHECKED);
                if ((Dom.GetState(h) & (uint)ElementState.STATE_CHECKED) == 0 && IsRadio(h))
                    Dom.SetState(h, (uint)ElementState.STATE_CHECKED, 0);
                // A radio button checked: the others of its group are not.
                if (IsRadio(h) && Dom.Get(h).GetAttribute("name") != null)
                    Dom.SetValue(h, true);
                Behavior(h, (uint)BehaviorEvents.BUTTON_STATE_CHANGED);
            }
            Behavior(h, (uint)BehaviorEvents.BUTTON_CLICK);
        }

        // A mouse event in each form a handler may listen for: sinking, bubbling, handled (0x8000, 0, 0x10000).
        static void MouseEvent(IntPtr h, uint cmd, bool icon, IntPtr dragging)
        {
            foreach (var phase in new uint[] { 0x8000, 0, 0x10000 })
                if (Dispatch(h, Mouse, cmd | phase, h, (uint)MouseButtons.MAIN_MOUSE_BUTTON, icon, dragging))
                    return;
        }

        static void DblClick(IntPtr h)
        {
            Dispatch(h, Mouse, (uint)MouseEvents.MOUSE_DCLICK, h, 0);
            var tr = Dom.SelectParent(h, "tr", 0);
            if (tr != IntPtr.Zero)
            {
                SelectRow(tr);
                Behavior(tr, (uint)BehaviorEvents.TABLE_ROW_DBL_CLICK);
            }
        }

        // A row click checks and makes current that row alone; an option becomes its select's value.
        static void Select(IntPtr h)
        {
            var tr = Dom.SelectParent(h, "tr", 0);
            if (tr != IntPtr.Zero)
            {
                SelectRow(tr);
                Behavior(tr, (uint)BehaviorEvents.TABLE_ROW_CLICK);
                return;
            }
            var select = Dom.SelectParent(h, "select,widget,[type=select],[type=dropdown],[type=select-dropdown]", 0);
            if (select != IntPtr.Zero && select != h)
            {
                var option = Dom.Get(h);
                // In a multiple list the option picked becomes the current one; the ticks stay as they are.
                if (Dom.Get(select).HasAttribute("multiple"))
                {
                    Dom.FindAll(select, "option", o => { Dom.SetState(o, 0, (uint)ElementState.STATE_CURRENT); return false; });
                    Dom.SetState(h, (uint)ElementState.STATE_CURRENT, 0);
                }
                else
                    Dom.SetValue(select, option.GetAttribute("value") ?? option.TextContent);
                // As HTMLayout gave it, the source of a selection change is the option picked.
                Dispatch(select, Behavior_, (uint)BehaviorEvents.SELECT_SELECTION_CHANGED, h, 0);
                return;
            }
            if (Dom.Get(h).HasAttribute("panel"))
            {
                // A tab of a tab strip: it alone becomes current, it and its panel alone are
                // [selected], and its panel is announced expanded.
                var tabs = Dom.Get(h).ParentElement.Children.Where(c => c.HasAttribute("panel")).ToList();
                foreach (var tab in tabs)
                {
                    Dom.SetState(Dom.Handle(tab), 0, (uint)(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT));
                    tab.RemoveAttribute("selected");
                    foreach (var panel in Dom.Get(h).ParentElement.ParentElement.Children.Where(c => c.GetAttribute("name") == tab.GetAttribute("panel")))
                        if (tab == Dom.Get(h)) panel.SetAttribute("selected", ""); else panel.RemoveAttribute("selected");
                }
                Dom.SetState(h, (uint)(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT), 0);
                Dom.Get(h).SetAttribute("selected", "");
                Behavior(h, (uint)BehaviorEvents.ELEMENT_EXPANDED);
                return;
            }
            Dom.SetState(h, (uint)(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT), 0);
            Behavior(h, (uint)BehaviorEvents.SELECT_SELECTION_CHANGED);
        }

        static void SelectRow(IntPtr tr)
        {
            var bits = (uint)(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT);
            var table = Dom.Handle(Dom.Get(tr).ParentElement);
            Dom.FindAll(table, ":root > tr", row => { Dom.SetState(row, 0, bits); return false; });
            Dom.SetState(tr, bits, 0);
        }

        static void Set(IntPtr h, string value)
        {
            var type = (CtlType)Dom.CtrlType(h);
            if (type == CtlType.CTL_CHECKBOX || type == CtlType.CTL_RADIO)
            {
                Check(h, value == "on" || value == "1" || value == "true");
                return;
            }
            Dom.SetValue(h, value);
            // HTMLayout's number edits mark typed text that is no number as [invalid].
            decimal number;
            if (type == CtlType.CTL_NUMERIC || type == CtlType.CTL_DECIMAL || type == CtlType.CTL_CURRENCY)
            {
                if (value.Trim() == "" || decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out number))
                    Dom.Get(h).RemoveAttribute("invalid");
                else
                    Dom.Get(h).SetAttribute("invalid", "");
            }
            MarkChanged(h);
            // A select, and a date control (its calendar's pick), sends a selection change; a menu
            // button (the item picked from its popup) a button state change.
            var select = type == CtlType.CTL_SELECT_SINGLE || type == CtlType.CTL_SELECT_MULTIPLE || type == CtlType.CTL_DD_SELECT || type == CtlType.CTL_DATE;
            Behavior(h, (uint)(select && Dom.Get(h).LocalName == "button" ? BehaviorEvents.BUTTON_STATE_CHANGED : select ? BehaviorEvents.SELECT_SELECTION_CHANGED : BehaviorEvents.EDIT_VALUE_CHANGED));
        }

        static void Check(IntPtr h, bool on)
        {
            var bit = (uint)ElementState.STATE_CHECKED;
            // A radio button: checking it unchecks the others of its group (same name).
            var radio = Dom.Get(h);
            if (on && radio.LocalName == "input" && radio.GetAttribute("type") == "radio" && radio.HasAttribute("name"))
                foreach (var other in radio.Owner.QuerySelectorAll("input[type=radio]").Where(r => r != radio && r.GetAttribute("name") == radio.GetAttribute("name")))
                    Dom.SetState(Dom.Handle(other), 0, bit);
            Dom.SetState(h, on ? bit : 0, on ? 0 : bit);
            // A checkmark tree (the nested options of a multiple list): the tick goes to the options
            // below, and each option above is checked (all below), incomplete (some) or clear (none).
            var incomplete = (uint)ElementState.STATE_INCOMPLETE;
            var option = Dom.Get(h);
            if (option.LocalName == "option" && Dom.SelectParent(h, "[multiple]", 0) != IntPtr.Zero)
            {
                Dom.SetState(h, 0, incomplete);
                foreach (var below in option.QuerySelectorAll("option"))
                    Dom.SetState(Dom.Handle(below), on ? bit : 0, on ? incomplete : bit | incomplete);
                for (var above = option.ParentElement; above != null && above.LocalName == "option"; above = above.ParentElement)
                {
                    var states = above.Children.Where(c => c.LocalName == "option").Select(c => Dom.GetState(Dom.Handle(c))).ToList();
                    var state = states.All(x => (x & bit) != 0) ? bit : states.Any(x => (x & (bit | incomplete)) != 0) ? incomplete : 0;
                    Dom.SetState(Dom.Handle(above), state, (bit | incomplete) & ~state);
                }
            }
            MarkChanged(h);
            Behavior(h, (uint)BehaviorEvents.BUTTON_STATE_CHANGED);
        }

        // An edit inside a list row marks the row and its list "changed", as the native list did.
        static void MarkChanged(IntPtr h)
        {
            // A settings form's control (or the [key] element it sits in) is marked "changed" too, and
            // so is the tab panel ([name] beside a .strip) that holds it, as the settings views did.
            var key = Dom.Get(Dom.SelectParent(h, "[key]", 0));
            key?.SetAttribute("changed", "");
            // An option of a multiple list that is toggled is marked "changed", as HTMLayout's list did.
            if (Dom.Get(h).LocalName == "option" && Dom.SelectParent(h, "[multiple]", 0) != IntPtr.Zero)
                Dom.Get(h).SetAttribute("changed", "");
            for (var p = Dom.Get(h); p != null; p = p.ParentElement)
                if (p.HasAttribute("name") && p.ParentElement != null && p.ParentElement.Children.Any(c => c.ClassList.Contains("strip")))
                {
                    p.SetAttribute("changed", "");
                    break;
                }
            var tr = Dom.Get(Dom.SelectParent(h, "tr", 0));
            if (tr == null || tr == Dom.Get(h))
                return;
            tr.SetAttribute("changed", "");
            tr.ParentElement?.SetAttribute("changed", "");
        }

        static void Key(IntPtr h, string key)
        {
            uint code;
            if (!uint.TryParse(key, out code))
                code = key == "Enter" ? 13u : key == "Escape" ? 27u : key == "Tab" ? 9u : (uint)char.ToUpperInvariant(key[0]);
            Dispatch(h, KeyGroup, (uint)KeyEvents.KEY_DOWN, h, code);
            Dispatch(h, KeyGroup, (uint)KeyEvents.KEY_UP, h, code);
        }

        static bool IsToggle(IntPtr h)
        {
            var type = (CtlType)Dom.CtrlType(h);
            return type == CtlType.CTL_CHECKBOX || type == CtlType.CTL_RADIO;
        }

        static bool IsRadio(IntPtr h)
        {
            return (CtlType)Dom.CtrlType(h) == CtlType.CTL_RADIO;
        }

        public static bool Behavior(IntPtr target, uint cmd)
        {
            return Dispatch(target, Behavior_, cmd, target, 0);
        }

        /// <summary>
        /// The event goes from the target up to the root; at each element, the handlers of the
        /// current window whose group, command and selector fit it run, until one handles it.
        /// </summary>
        static bool Dispatch(IntPtr target, uint group, uint cmd, IntPtr source, uint arg, bool icon = false, IntPtr dragging = default(IntPtr))
        {
            var win = Current;
            if (win == null)
                return false;
            for (var e = target; e != IntPtr.Zero; e = Dom.Handle(Dom.Get(e).ParentElement))
            {
                foreach (var entry in win.Entries.ToList())
                {
                    if (entry.Code != group || entry.Cmd != cmd)
                        continue;
                    if (!string.IsNullOrEmpty(entry.Target) && !Dom.Matches(e, entry.Target))
                        continue;
                    object handled;
                    switch (group)
                    {
                        case Mouse:
                            handled = entry.Callback.DynamicInvoke(e, target, arg, 0u, icon, 0, 0, dragging);
                            break;
                        case KeyGroup:
                            handled = entry.Callback.DynamicInvoke(e, target, arg, 0u);
                            break;
                        case FocusGroup:
                            handled = entry.Callback.DynamicInvoke(e, target, false, false);
                            break;
                        default:
                            handled = entry.Callback.DynamicInvoke(e, target, source, 0u, null);
                            break;
                    }
                    if ((bool)handled)
                        return true;
                }
                if (e == win.Root)
                    break;
            }
            return false;
        }

        public static string Json(object o)
        {
            return JsonConvert.SerializeObject(o);
        }
    }
}
