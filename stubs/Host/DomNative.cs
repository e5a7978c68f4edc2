// Part of the stand-in host: the htmlayout/user32 entry points and Htmlayout.Element's internal calls, served from Dom.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using AngleSharp.Dom;

namespace Host
{
    public static partial class Dom
    {
        // Called for HTMLayoutSendEvent and HTMLayoutPostEvent (he, code, heSource, reason) -> handled
        public static Func<IntPtr, uint, IntPtr, uint, bool> OnSendEvent;

        [StructLayout(LayoutKind.Sequential)] struct RECT { public int left, top, right, bottom; }
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int x, y; }

        const int OK = 0, INVALID_HANDLE = 2;

        // Strings handed out through out IntPtr: freed after the ring comes round
        static readonly IntPtr[] strings = new IntPtr[1024];
        static int nextString;

        static IntPtr Keep(IntPtr p)
        {
            if (strings[nextString] != IntPtr.Zero) Marshal.FreeHGlobal(strings[nextString]);
            strings[nextString] = p;
            nextString = (nextString + 1) % strings.Length;
            return p;
        }
        static IntPtr Uni(string s) { return s == null ? IntPtr.Zero : Keep(Marshal.StringToHGlobalUni(s)); }
        static IntPtr Ansi(string s) { return s == null ? IntPtr.Zero : Keep(Marshal.StringToHGlobalAnsi(s)); }

        delegate int CreateFn([MarshalAs(UnmanagedType.LPStr)] string tag, [MarshalAs(UnmanagedType.LPWStr)] string text, out IntPtr phe);
        delegate int HeFn(IntPtr he);
        delegate int HeOutIntFn(IntPtr he, out int v);
        delegate int HeOutPtrFn(IntPtr he, out IntPtr v);
        delegate int HeIntOutPtrFn(IntPtr he, int n, out IntPtr v);
        delegate int HeNameOutPtrFn(IntPtr he, [MarshalAs(UnmanagedType.LPStr)] string name, out IntPtr v);
        delegate int HeNthAttrFn(IntPtr he, int n, out IntPtr name, out IntPtr val);
        delegate int HeSetFn(IntPtr he, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string val, bool update);
        delegate int SelectParentFn(IntPtr he, [MarshalAs(UnmanagedType.LPWStr)] string sel, int depth, out IntPtr found);
        delegate int LocationFn(IntPtr he, out RECT rc, int areas);
        delegate int HwndFn(IntPtr he, out IntPtr hwnd, bool root);
        delegate int HeBoolFn(IntPtr he, bool b);
        delegate int HeIntFn(IntPtr he, int n);
        delegate int HeOut2IntFn(IntPtr he, out int a, out int b);
        delegate int HeIntOutIntFn(IntPtr he, int n, out int v);
        delegate int HeOutUintFn(IntPtr he, out uint v);
        delegate int SetHtmlFn(IntPtr he, IntPtr html, int len, int where);
        delegate int SetTextFn(IntPtr he, [MarshalAs(UnmanagedType.LPWStr)] string text, int len, bool update);
        delegate int SetStateFn(IntPtr he, uint set, uint clear, bool update);
        delegate int HeOutBoolFn(IntPtr he, out bool v);
        delegate int HePtrFn(IntPtr he, IntPtr p);
        delegate int SendEventFn(IntPtr he, uint code, IntPtr source, uint reason, out bool handled);
        delegate int PostEventFn(IntPtr he, uint code, IntPtr source, uint reason);
        delegate int Move2Fn(IntPtr he, int x, int y);
        delegate int Move4Fn(IntPtr he, int x, int y, int w, int h);
        delegate int TrackPopupFn(IntPtr he, ref POINT pos, uint mode, out IntPtr item);
        delegate int CallMethodFn(IntPtr he, IntPtr prms);
        delegate int ShowPopupFn(IntPtr he, ref POINT pos, uint mode);
        delegate int SortFn(IntPtr he, int first, int last, IntPtr cmp, IntPtr param);
        delegate int CompareFn(IntPtr a, IntPtr b, IntPtr param);
        delegate int ByUidFn(IntPtr hwnd, uint uid, out IntPtr phe);
        delegate int InvalidateRectFn(IntPtr hwnd, ref RECT rc, int erase);
        delegate bool PtInRectFn(ref RECT rc, ref POINT p);
        delegate bool ReleaseCaptureFn();

        static Dictionary<string, Delegate> Entries()
        {
            var d = new Dictionary<string, Delegate>();
            d["HTMLayoutCreateElement"] = new CreateFn((string tag, string text, out IntPtr phe) => { phe = Create(tag, text); return OK; });
            d["HTMLayoutGetChildrenCount"] = new HeOutIntFn((IntPtr he, out int n) => { IElement e = Caption(Get(he)); n = e == null ? 0 : e.Children.Length; return e == null ? INVALID_HANDLE : OK; });
            d["HTMLayoutGetNthChild"] = new HeIntOutPtrFn((IntPtr he, int n, out IntPtr r) =>
            {
                IElement e = Caption(Get(he));
                r = e != null && n >= 0 && n < e.Children.Length ? Handle(e.Children[n]) : IntPtr.Zero;
                return OK;
            });
            d["HTMLayoutGetParentElement"] = new HeOutPtrFn((IntPtr he, out IntPtr r) => { IElement e = Get(he); r = e == null ? IntPtr.Zero : Handle(e.ParentElement); return OK; });
            d["HTMLayoutGetElementIndex"] = new HeOutIntFn((IntPtr he, out int n) =>
            {
                IElement e = Get(he);
                n = e == null || e.ParentElement == null ? 0 : Array.IndexOf(e.ParentElement.Children.ToArray(), e);
                return OK;
            });
            d["HTMLayoutGetAttributeCount"] = new HeOutIntFn((IntPtr he, out int n) => { IElement e = Get(he); n = e == null ? 0 : e.Attributes.Length; return OK; });
            // A select's data-NAME is that of its current option, as the code reads it (Element.GetData).
            d["HTMLayoutGetAttributeByName"] = new HeNameOutPtrFn((IntPtr he, string name, out IntPtr v) =>
            {
                IElement e = Get(he);
                v = e == null || name == null ? IntPtr.Zero : Uni(e.GetAttribute(name) ?? (name.StartsWith("data-") && IsSelect(CtrlType(e)) ? CurrentOption(e)?.GetAttribute(name) : null));
                return OK;
            });
            d["HTMLayoutGetNthAttribute"] = new HeNthAttrFn((IntPtr he, int n, out IntPtr name, out IntPtr val) =>
            {
                IElement e = Get(he);
                IAttr a = e != null && n >= 0 && n < e.Attributes.Length ? e.Attributes[n] : null;
                name = a == null ? IntPtr.Zero : Ansi(a.Name);
                val = a == null ? IntPtr.Zero : Uni(a.Value);
                return OK;
            });
            d["HTMLayoutSetAttributeByName"] = new HeSetFn((he, name, val, update) =>
            {
                IElement e = Get(he);
                if (e == null) return INVALID_HANDLE;
                // HTMLayout takes any attribute name; one that is no HTML name (a date, say) is not
                // held by this DOM, and nothing can select it.
                try { if (val == null) e.RemoveAttribute(name); else e.SetAttribute(name, val); }
                catch (AngleSharp.Dom.DomException) { }
                // A dropdown behavior given to an element brings its popup, as HTMLayout's did.
                if (name == "type" && val == "dropdown" && e.QuerySelector("popup") == null) e.AppendChild(e.Owner.CreateElement("popup"));
                if (name == "src" && val != null && e.LocalName == "frame") Printing.LoadFrame(e, val);
                return OK;
            });
            d["HTMLayoutGetStyleAttribute"] = new HeNameOutPtrFn((IntPtr he, string name, out IntPtr v) => { IElement e = Get(he); v = e == null ? IntPtr.Zero : Uni(GetStyle(e, name)); return OK; });
            d["HTMLayoutSetStyleAttribute"] = new HeSetFn((he, name, val, update) => { IElement e = Get(he); if (e != null) SetStyle(e, name, val); return OK; });
            d["HTMLayoutSelectParentW"] = new SelectParentFn((IntPtr he, string sel, int depth, out IntPtr found) => { found = SelectParent(he, sel, depth); return OK; });
            // HTMLayoutGetElementLocation gives an all-zero rectangle here for any element and any
            // area flags, unlike HTMLayout, which reports where the element lies.
            d["HTMLayoutGetElementLocation"] = new LocationFn((IntPtr he, out RECT rc, int areas) => { rc = new RECT(); return OK; });
            // HTMLayoutGetElementHwnd gives a null window handle here whatever the element or the
            // root flag, unlike HTMLayout, which gives the window holding the element.
            d["HTMLayoutGetElementHwnd"] = new HwndFn((IntPtr he, out IntPtr hwnd, bool root) => { hwnd = IntPtr.Zero; return OK; });
            // HTMLayoutUpdateElement and HTMLayoutUpdateElementEx only report success here;
            // HTMLayout would remeasure and redraw the element, and here there is no layout to
            // refresh.
            d["HTMLayoutUpdateElement"] = new HeBoolFn((he, b) => OK);
            d["HTMLayoutUpdateElementEx"] = new HeIntFn((he, n) => OK);
            // HTMLayoutGetElementIntrinsicWidths gives zero for both the minimum and maximum width
            // here, and HTMLayoutGetElementIntrinsicHeight gives zero for any width, since nothing
            // is measured.
            d["HTMLayoutGetElementIntrinsicWidths"] = new HeOut2IntFn((IntPtr he, out int a, out int b) => { a = b = 0; return OK; });
            d["HTMLayoutGetElementIntrinsicHeight"] = new HeIntOutIntFn((IntPtr he, int w, out int h) => { h = 0; return OK; });
            // HTMLayoutScrollToView does nothing and succeeds here; no element is scrolled.
            d["HTMLayoutScrollToView"] = new HeIntFn((he, n) => OK);
            // Behavior methods (text selection...) act on layout state that the DOM stand-in has not.
            d["HTMLayoutGetElementUID"] = new HeOutUintFn((IntPtr he, out uint uid) => { uid = (uint)(long)he; return OK; });
            d["HTMLayoutGetElementType"] = new HeOutPtrFn((IntPtr he, out IntPtr t) => { IElement e = Get(he); t = e == null ? IntPtr.Zero : Ansi(e.LocalName); return OK; });
            d["HTMLayoutSetElementHtml"] = new SetHtmlFn((he, html, len, where) =>
            {
                IElement e = Get(he);
                if (e == null) return INVALID_HANDLE;
                var bytes = new byte[Math.Max(len, 0)];
                if (len > 0) Marshal.Copy(html, bytes, 0, len);
                SetHtml(e, Encoding.UTF8.GetString(bytes), where);
                return OK;
            });
            d["HTMLayoutSetElementInnerText16"] = new SetTextFn((he, text, len, update) =>
            {
                SetText(he, text == null ? "" : text.Substring(0, Math.Max(0, Math.Min(len, text.Length))));
                return OK;
            });
            d["HTMLayoutGetElementState"] = new HeOutUintFn((IntPtr he, out uint bits) => { bits = GetState(he); return OK; });
            // A behavior method (text selection and the like): no layout or caret here, it succeeds.
            d["HTMLayoutCallBehaviorMethod"] = new CallMethodFn((he, prms) => Get(he) == null ? INVALID_HANDLE : OK);
            d["HTMLayoutSetElementState"] = new SetStateFn((he, set, clear, update) => { SetState(he, set, clear); return OK; });
            d["HTMLayoutIsElementEnabled"] = new HeOutBoolFn((IntPtr he, out bool v) => { IElement e = Get(he); v = e != null && IsEnabled(e); return OK; });
            d["HTMLayoutIsElementVisible"] = new HeOutBoolFn((IntPtr he, out bool v) => { IElement e = Get(he); v = e != null && IsVisible(e); return OK; });
            d["HTMLayoutCloneElement"] = new HeOutPtrFn((IntPtr he, out IntPtr r) =>
            {
                IElement e = Get(he);
                r = e == null ? IntPtr.Zero : Handle((IElement)e.Clone(true));
                // The copy keeps the states of the element and its descendants (focus aside).
                if (e != null)
                {
                    IElement[] from = new[] { e }.Concat(e.Descendants<IElement>()).ToArray(), to = new[] { Get(r) }.Concat(Get(r).Descendants<IElement>()).ToArray();
                    for (int k = 0; k < from.Length && k < to.Length; k++) Of(to[k]).State = Of(from[k]).State & ~FOCUS;
                }
                return OK;
            });
            // A behavior method (the edit's text selection and the like): nothing to draw here.
            d["HTMLayoutCallBehaviorMethod"] = new HePtrFn((he, p) => OK);
            d["HTMLayoutSendEvent"] = new SendEventFn((IntPtr he, uint code, IntPtr src, uint reason, out bool handled) =>
            {
                // The event goes to OnSendEvent alone, and handled is false when no hook is set;
                // no element's handlers are walked here, as HTMLayout's dispatch would do.
                handled = OnSendEvent != null && OnSendEvent(he, code, src, reason);
                return OK;
            });
            // PostEvent calls the same hook at once, before returning, where HTMLayout queues a
            // posted event for later delivery; the hook's answer is dropped.
            d["HTMLayoutPostEvent"] = new PostEventFn((he, code, src, reason) => { if (OnSendEvent != null) OnSendEvent(he, code, src, reason); return OK; });
            // Moving or resizing an element, and showing, tracking or hiding a popup, succeed
            // without effect here; TrackPopupAt always yields no chosen item.
            d["HTMLayoutMoveElement"] = new Move2Fn((he, x, y) => OK);
            d["HTMLayoutMoveElementEx"] = new Move4Fn((he, x, y, w, h) => OK);
            d["HTMLayoutTrackPopupAt"] = new TrackPopupFn((IntPtr he, ref POINT p, uint mode, out IntPtr item) => { item = IntPtr.Zero; return OK; });
            d["HTMLayoutShowPopupAt"] = new ShowPopupFn((IntPtr he, ref POINT p, uint mode) => OK);
            d["HTMLayoutHidePopup"] = new HeFn(he => OK);
            d["HTMLayoutSortElements"] = new SortFn((he, first, last, cmp, param) =>
            {
                IElement e = Get(he);
                if (e == null || cmp == IntPtr.Zero) return INVALID_HANDLE;
                // Mono hands back the caller's own delegate (a Func<IntPtr,IntPtr,IntPtr,int>) for its function pointer
                Delegate compare = Marshal.GetDelegateForFunctionPointer(cmp, typeof(CompareFn));
                IElement[] kids = e.Children.ToArray();
                if (last < 0 || last > kids.Length) last = kids.Length;
                if (first < 0) first = 0;
                if (first >= last) return OK;
                INode after = last < kids.Length ? kids[last] : null;
                var sorted = kids.Skip(first).Take(last - first)
                    .OrderBy(x => x, Comparer<IElement>.Create((a, b) => (int)compare.DynamicInvoke(Handle(a), Handle(b), param))).ToList();
                foreach (IElement x in sorted) e.InsertBefore(x, after);
                return OK;
            });
            d["HTMLayoutControlGetType"] = new HeOutUintFn((IntPtr he, out uint t) => { t = CtrlType(he); return OK; });
            d["HTMLayoutEnqueueMeasure"] = new HeFn(he => OK);
            d["HTMLayoutSetCapture"] = new HeFn(he => OK);
            // HTMLayoutGetRootElement gives a null handle here whatever window is passed, unlike
            // HTMLayout, which gives that window's root element.
            d["HTMLayoutGetRootElement"] = new HeOutPtrFn((IntPtr hwnd, out IntPtr r) => { r = IntPtr.Zero; return OK; });
            d["HTMLayoutGetFocusElement"] = new HeOutPtrFn((IntPtr hwnd, out IntPtr r) => { r = focus; return OK; });
            d["HTMLayoutGetElementByUID"] = new ByUidFn((IntPtr hwnd, uint uid, out IntPtr r) => { r = Get((IntPtr)uid) == null ? IntPtr.Zero : (IntPtr)uid; return OK; });
            return d;
        }

        static Dictionary<string, Delegate> htmlayout, user32;

        public static void Register()
        {
            htmlayout = Entries();
            // PtInRect here returns false for any point, unlike user32's, which is true when the
            // point lies inside the rectangle; InvalidateRect and ReleaseCapture report success
            // without repainting or releasing any capture.
            user32 = new Dictionary<string, Delegate>
            {
                ["InvalidateRect"] = new InvalidateRectFn((IntPtr hwnd, ref RECT rc, int erase) => 1),
                ["PtInRect"] = new PtInRectFn((ref RECT rc, ref POINT p) => false),
                ["ReleaseCapture"] = new ReleaseCaptureFn(() => true),
            };
            Native.ServeLibrary("htmlayout", n => { Delegate f; return htmlayout.TryGetValue(n, out f) ? f : null; });
            Native.ServeLibrary("user32", n => { Delegate f; return user32.TryGetValue(n, out f) ? f : null; });
        }

        // ---- Htmlayout.Element's InternalCall members ----

        delegate IntPtr SelfFn(IntPtr self);
        delegate IntPtr SelfBoolFn(IntPtr self, [MarshalAs(UnmanagedType.I1)] bool b);
        delegate void SelfVoidFn(IntPtr self);
        delegate void SelfBoolVoidFn(IntPtr self, [MarshalAs(UnmanagedType.I1)] bool b);
        delegate IntPtr SelfObjFn(IntPtr self, IntPtr o);
        delegate IntPtr SelfObjObjFn(IntPtr self, IntPtr a, IntPtr b);
        delegate IntPtr InsertFn(IntPtr self, IntPtr child, int index, [MarshalAs(UnmanagedType.I1)] bool update);
        delegate IntPtr SetValueFn(IntPtr self, IntPtr val, [MarshalAs(UnmanagedType.I1)] bool update);

        static FieldInfo handleField;

        // HELEMENT of a raw Htmlayout.Element pointer
        static IntPtr H(IntPtr obj)
        {
            object o = Native.Obj(obj);
            if (o == null) return IntPtr.Zero;
            if (handleField == null) handleField = typeof(Htmlayout.Element).GetField("handle", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((HandleRef)handleField.GetValue(o)).Handle;
        }

        public static void RegisterElementCalls()
        {
            const string C = "Htmlayout.Element::";
            Native.Icall(C + "GetText", new SelfFn(self => Native.Ptr(GetText(H(self)))));
            Native.Icall(C + "GetHtml", new SelfBoolFn((self, outer) =>
            {
                IElement e = Get(H(self));
                // A <text> run gives its text alone, as HTMLayout's did, in its parent's markup too.
                return Native.Ptr(e == null ? null : (outer && e.LocalName != "text" ? e.OuterHtml : e.InnerHtml).Replace("<text>", "").Replace("</text>", ""));
            }));
            Native.Icall(C + "ListViewClear", new SelfVoidFn(self =>
            {
                IElement e = Get(H(self));
                if (e == null) return;
                int fixedRows; int.TryParse(e.GetAttribute("fixedrows") ?? "0", out fixedRows);
                foreach (IElement row in e.Children.Skip(fixedRows).ToArray()) e.RemoveChild(row);
            }));
            Native.Icall(C + "InternalFindFirst", new SelfObjFn((self, sel) => FindFirst(H(self), (string)Native.Obj(sel))));
            Native.Icall(C + "InternalFindAll", new SelfObjObjFn((self, sel, cb) =>
            {
                var f = (Func<IntPtr, bool>)Native.Obj(cb);
                IntPtr stop = IntPtr.Zero;
                FindAll(H(self), (string)Native.Obj(sel), h => { if (!f(h)) return false; stop = h; return true; });
                return stop;
            }));
            Native.Icall(C + "Insert", new InsertFn((self, child, index, update) =>
            {
                IElement p = Get(H(self)), c = Get(H(child));
                if (p != null && c != null) { TextRuns(p); InsertAt(p, c, index); }
                return self;
            }));
            Native.Icall(C + "Detach", new SelfBoolFn((self, update) => { Detach(Get(H(self))); return self; }));
            Native.Icall(C + "Swap", new SelfObjFn((self, other) =>
            {
                IElement a = Get(H(self)), b = Get(H(other));
                if (a == null || b == null || a == b || a.Parent == null && b.Parent == null) return self;
                // One not in the document takes the other's place.
                if (a.Parent == null || b.Parent == null) { (a.Parent ?? b.Parent).ReplaceChild(a.Parent == null ? a : b, a.Parent == null ? b : a); return self; }
                INode mark = a.Owner.CreateComment("");
                a.Parent.ReplaceChild(mark, a);
                b.Parent.ReplaceChild(a, b);
                mark.Parent.ReplaceChild(b, mark);
                return self;
            }));
            Native.Icall(C + "GetExpando", new SelfFn(self => { Info i = InfoOf(H(self)); return Native.Ptr(i == null ? null : i.Expando); }));
            Native.Icall(C + "SetExpando", new SelfObjFn((self, val) => { Info i = InfoOf(H(self)); if (i != null) i.Expando = Native.Obj(val); return self; }));
            Native.Icall(C + "GetValue", new SelfFn(self => Native.Ptr(GetValue(H(self)))));
            Native.Icall(C + "SetValue", new SetValueFn((self, val, update) => { SetValue(H(self), Native.Obj(val)); return self; }));
            Native.Icall(C + "Destroy", new SelfBoolVoidFn((self, update) => Detach(Get(H(self)))));
        }
    }
}
