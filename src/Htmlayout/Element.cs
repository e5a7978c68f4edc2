/*
 * Wraps a native HTMLayout element handle in a managed Element so callers can walk, query, edit
 * and lay out the DOM through chained methods. Each constructor that stores a non-zero handle
 * takes a reference with HTMLayout_UseElement, and Dispose or the finalizer releases it once, so
 * every Element returned by a lookup holds its own reference until it is released. Most members
 * are thin P/Invoke wrappers over the nested HtmlayoutNative class, while search, value, binding
 * and Xcall work goes through InternalCall externs with no managed body. On top of these sit form
 * helpers that collect query parameters and field values, read rec_id attributes from checked
 * table rows, fill option lists, and forward SQL to behavior methods whose dictionary results are
 * checked for a non-zero code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

using CommonUtil;
using RaldeRix.Model;

namespace Htmlayout {

    /// <summary>
    /// Equality, hashing and the == / != operators compare the native handle rather than the
    /// managed object, so two wrappers obtained separately for the same DOM node are equal, and an
    /// Element with a zero handle compares equal to null.
    /// </summary>
    public class Element : IDisposable
    {
        /// <summary>
        /// Each htmlayout import returns an int status matching the HLDOM_* constants below; among
        /// the wrappers in this class only Call inspects it, and the rest rely on their out values,
        /// usually testing them for IntPtr.Zero.
        /// </summary>
        private static class HtmlayoutNative
        {

        /// <summary>
        /// The tag name is marshaled as a narrow string and the optional text as UTF-16; the new
        /// handle arrives through phe and is zero when nothing was created.
        /// </summary>
        [DllImport("htmlayout")]
        public static extern int HTMLayoutCreateElement([MarshalAs(UnmanagedType.LPStr)]string tagname, [MarshalAs(UnmanagedType.LPWStr)]string textOrNull, out IntPtr phe);

        /// <summary>
        /// HTMLayout_UseElement and HTMLayout_UnuseElement are the reference-count pair that the
        /// constructors, SetHandle and Dispose keep balanced.
        /// </summary>
        [DllImport("htmlayout")]
        public static extern int HTMLayout_UseElement(HandleRef he);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutCallBehaviorMethod(HandleRef he, ref METHOD_ID prms);

        [DllImport("htmlayout")]
        public static extern int HTMLayout_UnuseElement(HandleRef he);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetChildrenCount(HandleRef he, out int count);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetNthChild(HandleRef he, int n, out IntPtr phe);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetParentElement(HandleRef he, out IntPtr phe);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetElementIndex(HandleRef he, out int index);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetAttributeCount(HandleRef he, out int index);

        /// <summary>
        /// Attribute names travel as narrow strings and values as wide ones, which is why the
        /// wrappers read names with PtrToStringAnsi and values with PtrToStringUni.
        /// </summary>
        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetAttributeByName(HandleRef he, [MarshalAs(UnmanagedType.LPStr)]string name, out IntPtr val);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetNthAttribute(HandleRef he, int n, out IntPtr name, out IntPtr val);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutSetAttributeByName(
            /*HELEMENT*/HandleRef he,
            /* LPCSTR*/[MarshalAs(UnmanagedType.LPStr)]string name,
            /* LPCWSTR */[MarshalAs(UnmanagedType.LPWStr)]string value,bool update);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetStyleAttribute(/*HELEMENT*/HandleRef he,
          /* LPCSTR*/[MarshalAs(UnmanagedType.LPStr)]string name, out IntPtr val);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutSetStyleAttribute(
          /*HELEMENT*/HandleRef he,
          /*LPCSTR*/[MarshalAs(UnmanagedType.LPStr)]string name,
          /*LPCWSTR*/[MarshalAs(UnmanagedType.LPWStr)]string val, bool bUpdate);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutSelectParentW(/*HELEMENT*/         HandleRef he,
          /*LPCWSTR*/[MarshalAs(UnmanagedType.LPWStr)]string selector, int depth,
          out IntPtr/*HELEMENT*/ found);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetElementLocation(/*HELEMENT*/HandleRef he, out RECT location, int areas);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetElementHwnd(/*HELEMENT*/HandleRef he, out IntPtr hwnd, bool rootWindow);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutUpdateElement(/*HELEMENT*/HandleRef he, bool remeasure);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutUpdateElementEx(/*HELEMENT*/HandleRef he, int flags);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetElementIntrinsicWidths(/*HELEMENT*/ HandleRef he, out int minWidth, out int maxWidth);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetElementIntrinsicHeight(/*HELEMENT*/ HandleRef he, int forWidth, out int pHeight);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutScrollToView(/*HELEMENT*/HandleRef he, int flags);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetElementUID(/*HELEMENT*/HandleRef he, out uint uid);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetElementType(
          /*HELEMENT*/HandleRef he,
          /*LPCSTR * */out IntPtr type);   // string like "div", etc.

        /// <summary>
        /// The html argument is a byte buffer with an explicit length; SetHtml fills it with UTF-8
        /// and passes the byte count, not the character count.
        /// </summary>
        [DllImport("htmlayout")]
        public static extern int HTMLayoutSetElementHtml(/*HELEMENT*/HandleRef he,
          byte[] html, int htmlLength, int where);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutSetElementInnerText16(/*HELEMENT*/HandleRef he,
          /*LPCWSTR*/ [MarshalAs(UnmanagedType.LPWStr)]string utf16words, int length, bool bUpdate);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetElementState(/*HELEMENT*/HandleRef he, out uint bits);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutSetElementState(/*HELEMENT*/HandleRef he, uint stateBitsToSet, uint stateBitsToClear, bool updateView);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutIsElementEnabled(/*HELEMENT*/HandleRef he, out bool enabled);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutIsElementVisible(/*HELEMENT*/ HandleRef he, out bool enabled);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutCloneElement(/*HELEMENT*/ HandleRef he, out IntPtr phe);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutSendEvent(/*HELEMENT*/ HandleRef he, BehaviorEvents appEventCode, IntPtr heSource, uint reason, out bool handled);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutPostEvent(/*HELEMENT*/ HandleRef he, BehaviorEvents appEventCode, IntPtr heSource, uint reason);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutMoveElement(/*HELEMENT*/HandleRef he, int xView, int yView);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutMoveElementEx(/*HELEMENT*/ HandleRef he, int xView, int yView, int width, int height);

        // DWORD mode Low WORD stands for alignment and must be one of POPUP_* constants defined in htmlayout_x.h 
        // High WORD (placement) also is a combination of bits, where lowest bits stand for vertical alignment, 
        // and Second & Third bits stand for horizontal alignment of popup window:
        [DllImport("htmlayout")]
        public static extern int HTMLayoutTrackPopupAt(/*HELEMENT*/ HandleRef hePopup, ref POINT posRoot, uint mode, out IntPtr pheItem);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutShowPopupAt(/*HELEMENT*/ HandleRef hePopup, ref POINT pos, uint mode);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutHidePopup(/*HELEMENT*/ HandleRef he);

        /// <summary>
        /// The managed comparer is marshaled as a native callback that receives two element handles
        /// and the param pointer; Sort wraps each handle in a new Element before calling the user's
        /// comparison.
        /// </summary>
        [DllImport("htmlayout")]
        public static extern int HTMLayoutSortElements(/*HELEMENT*/HandleRef he, int firstIndex, int lastIndex, Func<IntPtr /*HELEMENT*/, IntPtr /*HELEMENT*/, IntPtr/*LPVOID*/, int> cb, IntPtr param);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutControlGetType(/*HELEMENT*/HandleRef he, out uint type);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutEnqueueMeasure(/*HELEMENT*/HandleRef he);

        [DllImport("htmlayout")]
        public static extern int HTMLayoutSetCapture(/*HELEMENT*/HandleRef he);

        /// <summary>
        /// These three lookups take a window handle instead of an element and back the static
        /// RootElement, FocusElement and ElementByUID factories.
        /// </summary>
        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetRootElement(IntPtr hwnd, out IntPtr phe);
        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetFocusElement(IntPtr hwnd, out IntPtr phe);
        [DllImport("htmlayout")]
        public static extern int HTMLayoutGetElementByUID(IntPtr hwnd, uint uid, out IntPtr phe);

        /// <summary>
        /// InvalidateRect and PtInRect come from user32 and are applied by Refresh and IsInside to
        /// the rectangle that HTMLayoutGetElementLocation returns.
        /// </summary>
        [DllImport("user32")]
        public static extern int InvalidateRect(IntPtr hWnd, ref RECT rect, int bErase);
        [DllImport("user32")]
        public static extern bool PtInRect(ref RECT r, ref POINT p);

        }
        /// <summary>
        /// Status codes returned by the htmlayout imports; HLDOM_OK_NOT_HANDLED is negative, so it
        /// differs from HLDOM_OK even though it reports success.
        /// </summary>
        public const int HLDOM_OK = 0; //operation succeeded
        public const int HLDOM_INVALID_HWND = 1;
        public const int HLDOM_INVALID_HANDLE = 2;
        public const int HLDOM_PASSIVE_HANDLE = 3; // operation cannot be performed on 'passive' handle
        public const int HLDOM_INVALID_PARAMETER = 4; // one of parameters has invalid value 
        public const int HLDOM_OPERATION_FAILED = 5; // operation failed for some reasons
        public const int HLDOM_OK_NOT_HANDLED = (-1);   // operation succeeded but event was not handled

        // where:
        public const int SIH_REPLACE_CONTENT = 0;  // replace content of the element with new html (html), old content will be destroyed
        public const int SIH_INSERT_AT_START = 1;  // insert html (html) before first child of the element, first child will be element if there is any
        public const int SIH_APPEND_AFTER_LAST = 2;  // insert html (html) after last child of the element, last one will be element if there is any

        // where:
        public const int SOH_REPLACE = 3; // replace element with html (element(s) in html), element will be destoryed.
        public const int SOH_INSERT_BEFORE = 4; // insert html (element(s) in html) before element.
        public const int SOH_INSERT_AFTER = 5; // insert html (element(s) in html) after element.
        



        /// <summary>
        /// HandleRef pairs the raw handle with this wrapper so the garbage collector keeps the
        /// wrapper alive until a P/Invoke call that uses it returns; a zero Handle marks an invalid
        /// or disposed Element.
        /// </summary>
        private System.Runtime.InteropServices.HandleRef handle;
        
        /// <summary>
        /// This extern and every other one marked InternalCall has no managed body; the hosting
        /// runtime has to bind an implementation before the method is called.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern string GetText();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern string GetHtml(bool outer = true);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void ListViewClear();

        /// <summary>
        /// Returns a raw handle, IntPtr.Zero when nothing matches; Q wraps it so callers get null
        /// instead of an invalid Element.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern IntPtr InternalFindFirst(string selector);
        
        /// <summary>
        /// Hands each match to cb as a raw handle and takes cb's bool back; each caller decides
        /// whether to wrap the handle in an Element or read it directly.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern IntPtr InternalFindAll(string selector, Func<IntPtr, bool> cb);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern Element Insert(Element child, int index, bool update = true);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern Element Detach(bool update = true);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern Element Swap(Element e);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern object GetExpando();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern Element SetExpando(object val);

        /// <summary>
        /// Receives the JSON text built by the Bind(Row) and Bind(Dictionary) overloads, with
        /// recIdKey already upper-cased to match the upper-cased keys.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern void InternalBind1(string rowJson,string recIdKey,string refSQL,string[] attrs);

        /// <summary>
        /// Receives the SQL and its parameters serialized to JSON by the two Bind(string, ...)
        /// overloads.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern void InternalBind2(string sql, string psJson);
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern object GetValue();
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern Element SetValue(object val,bool update = true);

        /// <summary>
        /// Entry point for the DbBind family and FillDelay; its result is what CheckDbBindException
        /// inspects.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern object Xcall(string method, params object[] ps);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void Destroy(bool update = true);

        // e.g. embed in the on_PRESSED event handler before PostMessage for forms with no title (child forms)
        [DllImport("user32", EntryPoint = "ReleaseCapture")]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// Leaves the handle zero so a subclass can attach one later through SetHandle; until then
        /// IsValid is false and Dispose does nothing.
        /// </summary>
        protected Element()
        {
            this.handle = new HandleRef(this, IntPtr.Zero);
        }

        /// <summary>
        /// Takes its own reference on an existing handle, so this Element stays usable
        /// independently of whoever supplied the handle; a zero handle yields an invalid Element
        /// without any native call.
        /// </summary>
        public Element(IntPtr h)
        {
            this.handle = new HandleRef(this, h);
            if( h != IntPtr.Zero )
                HtmlayoutNative.HTMLayout_UseElement(handle);
        }

        /// <summary>
        /// Creates a new element that is not yet in any tree; if creation fails the handle field
        /// keeps its default zero value, so the result is an invalid Element and no exception is
        /// thrown.
        /// </summary>
        public Element(string tag, string text = null)
        {
            IntPtr h = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutCreateElement(tag, text, out h);
            if (h != IntPtr.Zero){
                this.handle = new HandleRef(this, h);
                HtmlayoutNative.HTMLayout_UseElement(handle);
            }
            
        }

        /// <summary>
        /// text.ToString() runs before the chained constructor, so a null text throws
        /// NullReferenceException here, while the string overload accepts null.
        /// </summary>
        public Element(string tag, object text) : this( tag, text.ToString() ) {}

        /// <summary>
        /// Releases the reference on the old handle before taking one on the new handle, so the
        /// count stays balanced when the handle changes; passing IntPtr.Zero just detaches.
        /// </summary>
        protected void SetHandle(IntPtr h)
        {
            if (this.handle.Handle != IntPtr.Zero) {
                HtmlayoutNative.HTMLayout_UnuseElement(handle);
            }
            this.handle = new HandleRef(this, h);
            if (h != IntPtr.Zero) {
                HtmlayoutNative.HTMLayout_UseElement(handle);
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization; it
        /// releases the native reference the same way.
        /// </summary>
        ~Element()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted: both paths release the reference and zero the
        /// handle, so a second Dispose finds a zero handle and does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (handle.Handle != IntPtr.Zero)
            {
                HtmlayoutNative.HTMLayout_UnuseElement(handle);
                handle = new HandleRef(this, IntPtr.Zero);
            }

        }

        /// <summary>
        /// Uses the handle value so Elements that are Equal hash alike; every invalid Element
        /// hashes to 0.
        /// </summary>
        public override int GetHashCode()
        { return handle.Handle.ToInt32(); }

        /// <summary>
        /// Comparing with null answers whether this Element is invalid; any other argument is cast
        /// to Element, so a non-Element argument throws InvalidCastException.
        /// </summary>
        public override bool Equals(Object a)
        {
            if (a == null)
                return !IsValid();
            return this.handle.Handle == ((Element)a).handle.Handle;
        }

        /// <summary>
        /// Null and an invalid Element count as the same value: null == e is true when e has a zero
        /// handle, two nulls are equal, and otherwise the handles are compared.
        /// </summary>
        public static bool operator == (Element a, Element b)
        {
            if (System.Object.ReferenceEquals(a, null)) {
                if (System.Object.ReferenceEquals(b, null))
                    return true;
                return !b.IsValid();
            }
            if (System.Object.ReferenceEquals(b, null)) {
                if (System.Object.ReferenceEquals(a, null))
                    return true;
                return !a.IsValid();
            }

            return a.handle.Handle == b.handle.Handle;
        }

        /// <summary>
        /// Mirror of ==, giving the opposite answer in each case, e.g. null != e is true only when
        /// e holds a non-zero handle.
        /// </summary>
        public static bool operator != (Element a, Element b)
        {
            if (System.Object.ReferenceEquals(a, null)) {
                if (System.Object.ReferenceEquals(b, null))
                    return false;
                return b.IsValid();
            }
            if (System.Object.ReferenceEquals(b, null)) {
                if (System.Object.ReferenceEquals(a, null))
                    return false;
                return a.IsValid();
            }
            return a.handle.Handle != b.handle.Handle;
        }

        public bool IsValid() { return handle.Handle != IntPtr.Zero; }

        /// <summary>
        /// Asks the native side on every read with nothing cached, so the count reflects inserts
        /// and removals done in between.
        /// </summary>
        public int ChildrenCount
        {
            get { int count = 0;  HtmlayoutNative.HTMLayoutGetChildrenCount(handle, out count);  return count;  }
        }

        public int Length { get { return ChildrenCount; } }

        /// <summary>
        /// Returns null, not an invalid Element, when the index has no child; each call makes a new
        /// wrapper holding its own reference.
        /// </summary>
        public Element Child(int index)
        {
            IntPtr h;
            HtmlayoutNative.HTMLayoutGetNthChild(handle, index, out h);
            if (h == IntPtr.Zero) { return null; }
            return new Element(h);
        }

        public Element this[int index]
        {
            get { return Child(index); }
        }

        /// <summary>
        /// Builds a fresh list on each read, re-reading Length on every loop pass and creating one
        /// new Element per child; an entry is null for any index Child cannot resolve.
        /// </summary>
        public List<Element> Children
        {
            get
            {
                List<Element> arr = new List<Element>();
                for (int i = 0; i < this.Length; ++i) { arr.Add(Child(i)); }
                return arr;
            }
        }

        /// <summary>
        /// Returns null for an element without a parent, such as the root; otherwise a new wrapper
        /// with its own reference.
        /// </summary>
        public Element Parent
        {
            get { IntPtr h;  HtmlayoutNative.HTMLayoutGetParentElement(handle, out h);
                if (h == IntPtr.Zero) { return null; }
                return new Element(h);
            }
        }

        /// <summary>
        /// Position among the parent's children, as used by Prev, Next and the fixed-row checks in
        /// AllRowsId and SelectMultipleCheck.
        /// </summary>
        public int Index
        {
            get { int index = 0;  HtmlayoutNative.HTMLayoutGetElementIndex(handle, out index);  return index; }
        }

        public int AttrCount
        {
            get { int count = 0; HtmlayoutNative.HTMLayoutGetAttributeCount(handle, out count);  return count;}
        }

        /// <summary>
        /// A missing attribute leaves val zero and PtrToStringUni turns that into null, which
        /// callers such as GetData and ToQueryParam test for.
        /// </summary>
        public string Attr(string name)
        {
            IntPtr val;
            HtmlayoutNative.HTMLayoutGetAttributeByName(handle,name,out val);
            return Marshal.PtrToStringUni(val);
        }

        /// <summary>
        /// Value of the nth attribute; AttrName with the same index gives its name.
        /// </summary>
        public string Attr(int index)
        {
            IntPtr skey, sval;
            HtmlayoutNative.HTMLayoutGetNthAttribute(handle, index, out skey, out sval);
            return Marshal.PtrToStringUni(sval);
        }

        /// <summary>
        /// Tests the raw pointer rather than the string, so an attribute with an empty value counts
        /// as present; FillDelay and ToQueryParam use this for marker attributes such as loaded,
        /// local and send_qp.
        /// </summary>
        public bool AttrExists(string name)
        {
            IntPtr val;
            HtmlayoutNative.HTMLayoutGetAttributeByName(handle, name, out val);
            return val != IntPtr.Zero;
        }

        /// <summary>
        /// The default value "" makes the attribute present but empty, which is how FillDelay marks
        /// loaded; update false leaves the redraw to a later Update.
        /// </summary>
        public Element SetAttr(string name, string val = "",bool update = true)
        {
            HtmlayoutNative.HTMLayoutSetAttributeByName(handle, name, val,update);
            return this;
        }

        public Element SetAttr(string name, bool val, bool update = true)
        {
            return SetAttr(name, val ? "true" : "false", update);
        }

        /// <summary>
        /// A null object sends a null value to the native setter, the same value RemoveAttr sends,
        /// while any other object is written through ToString.
        /// </summary>
        public Element SetAttr(string name, object val, bool update = true)
        {
            return SetAttr(name, (string)(val == null ? val : val.ToString()), update);
        }

        /// <summary>
        /// Removal is a set with a null value.
        /// </summary>
        public Element RemoveAttr(string name, bool update = true)
        {
            HtmlayoutNative.HTMLayoutSetAttributeByName(handle, name, null,update);
            return this;
        }

        public string AttrName(int index)
        {
            IntPtr skey, sval;
            HtmlayoutNative.HTMLayoutGetNthAttribute(handle, index,out skey,out sval);
            return Marshal.PtrToStringAnsi(skey);
        }

        /// <summary>
        /// A missing or empty attribute gives defVal; any other text must parse as an int, e.g.
        /// "42" gives 42 while "4.2" or "abc" throws FormatException.
        /// </summary>
        public int AttrInt(string name,int defVal = 0)
        {
            IntPtr sval;
            HtmlayoutNative.HTMLayoutGetAttributeByName(handle, name, out sval);
            string val = Marshal.PtrToStringUni(sval);
            if (string.IsNullOrEmpty(val)) { return defVal; }
            return int.Parse(val);
        }

        /// <summary>
        /// Same rules as the name-based overload, reading the attribute by position.
        /// </summary>
        public int AttrInt(int index, int defVal = 0)
        {
            IntPtr skey, sval;
            HtmlayoutNative.HTMLayoutGetNthAttribute(handle, index, out skey, out sval);
            string val = Marshal.PtrToStringUni(sval);
            if (string.IsNullOrEmpty(val)) { return defVal; }
            return int.Parse(val);
        }

        /// <summary>
        /// Long variant for record ids that may exceed int range; RecId reads rec_id with a default
        /// of 0.
        /// </summary>
        public long AttrLong(string name, long defVal = 0)
        {
            IntPtr sval;
            HtmlayoutNative.HTMLayoutGetAttributeByName(handle, name, out sval);
            string val = Marshal.PtrToStringUni(sval);
            if (string.IsNullOrEmpty(val)) { return defVal; }
            return long.Parse(val);
        }

        public long RecId() { return AttrLong("rec_id", 0); }

        /// <summary>
        /// Reads a style attribute as a wide string; a zero pointer from the native side becomes
        /// null.
        /// </summary>
        public string StyleAttr(string name)
        {
            IntPtr val;
            HtmlayoutNative.HTMLayoutGetStyleAttribute(handle, name, out val);
            return Marshal.PtrToStringUni(val);
        }

        public Element SetStyleAttr(string name, string val, bool update = true)
        {
            HtmlayoutNative.HTMLayoutSetStyleAttribute(handle, name, val, update);
            return this;
        }

        /// <summary>
        /// A null object sends null to the native setter; any other value goes through ToString,
        /// e.g. 10 becomes "10".
        /// </summary>
        public Element SetStyleAttr(string name, object val, bool update = true)
        {
            HtmlayoutNative.HTMLayoutSetStyleAttribute(handle, name, val == null ? null : val.ToString(), update);
            return this;
        }

        public Element SelectParent(string selector, int depth = 0)
        {   // return first parent that matches the selector or null. depth == 0 - self
            IntPtr found;
            HtmlayoutNative.HTMLayoutSelectParentW(handle, selector, depth, out found);
            if (found == IntPtr.Zero) { return null; }
            return new Element(found);
        }

        /// <summary>
        /// Skips the element itself: it looks up the parent first and runs the same selector lookup
        /// as SelectParent from there, so a matching element can still find a matching ancestor;
        /// null when there is no parent or no match.
        /// </summary>
        public Element P(string selector, int depth = 0)
        {   // 从父元素开始查找
           IntPtr h;
            HtmlayoutNative.HTMLayoutGetParentElement(handle, out h);
            if (h == IntPtr.Zero) { return null; }

            IntPtr found;
            // The parent handle is wrapped in a HandleRef only for this call and gets no Use/Unuse
            // reference of its own.
            HtmlayoutNative.HTMLayoutSelectParentW(new HandleRef(this, h), selector, depth, out found);
            
            if (found == IntPtr.Zero) { return null; }
            return new Element(found);
        }

        /// <summary>
        /// Calls a method of the element's behavior; p heads its parameter block (e.g. SELECTION_PARAMS).
        /// </summary>
        public bool Call(ref METHOD_ID p)
        {
            // Success means exactly HLDOM_OK; any other status, including HLDOM_OK_NOT_HANDLED,
            // gives false.
            return HtmlayoutNative.HTMLayoutCallBehaviorMethod(handle, ref p) == HLDOM_OK;
        }

        /// <summary>
        /// The ElementAreas value is passed through as an int flag word.
        /// </summary>
        public RECT GetLocation(ElementAreas area)
        {
          RECT loc;
          HtmlayoutNative.HTMLayoutGetElementLocation(handle, out loc, (int)area);
          return loc;
        }

        /// <summary>
        /// Repaints without re-layout: gets the element's rectangle with the REFRESH_AREAS flag,
        /// finds the element's own window (rootWindow false) and invalidates that rectangle with
        /// bErase 0 so the background is not erased first.
        /// </summary>
        public Element Refresh()
        {
            const int REFRESH_AREAS = 0x00000020;
              RECT loc;
              HtmlayoutNative.HTMLayoutGetElementLocation(handle, out loc, REFRESH_AREAS);
              IntPtr hwnd;
              HtmlayoutNative.HTMLayoutGetElementHwnd(handle, out hwnd, false);
              HtmlayoutNative.InvalidateRect(hwnd, ref loc, 0);
              return this;
        }

        /// <summary>
        /// remeasure true asks for layout to be recomputed, not only redrawn; TrDestroy calls this
        /// once after all its deletions.
        /// </summary>
        public Element Update( bool remeasure = true )
        {
            HtmlayoutNative.HTMLayoutUpdateElement(handle,remeasure);
            return this;
        }

        /// <summary>
        /// Forwards UpdateElementFlags as an int to the Ex variant.
        /// </summary>
        public Element Update( UpdateElementFlags flags )
        {
            HtmlayoutNative.HTMLayoutUpdateElementEx(handle, (int)flags );
            return this;
        }

        /// <summary>
        /// Climbs parent links until none is left and keeps the last non-zero one, e.g. for a div
        /// inside body inside html it visits body, then html, then stops and returns html; an
        /// element with no parent returns null, not itself.
        /// </summary>
        public Element Root()
        {
            IntPtr found = IntPtr.Zero;
            IntPtr h = handle.Handle;

            do
            {
                HtmlayoutNative.HTMLayoutGetParentElement(new HandleRef(this, h), out h);
                if (h != IntPtr.Zero) 
                    found = h; // last parent found
            } while (h != IntPtr.Zero); 

            if (found == IntPtr.Zero) { return null; }
            return new Element(found);
        }

        /// <summary>
        /// Both width methods make the same native call and each keeps one of its two results.
        /// </summary>
        public int MinIntrinsicWidth()
        {
          int minWidth, maxWidth;
          HtmlayoutNative.HTMLayoutGetElementIntrinsicWidths(handle, out minWidth, out maxWidth);
          return minWidth;
        }

        public int MaxIntrinsicWidth()
        {
            int minWidth, maxWidth;
            HtmlayoutNative.HTMLayoutGetElementIntrinsicWidths(handle, out minWidth, out maxWidth);
            return maxWidth;
        }

        /// <summary>
        /// Height the element needs when laid out at the given width.
        /// </summary>
        public int IntrinsicHeight(int width)
        {
            int h;
            HtmlayoutNative.HTMLayoutGetElementIntrinsicHeight(handle, width, out h);
            return h;
        }

        /// <summary>
        /// x and y must be in the same coordinate space as the rectangle returned for this area
        /// mask; PtInRect counts the left and top edges as inside but not the right and bottom
        /// ones.
        /// </summary>
        public bool IsInside(int x, int y)
        {
            RECT loc;
            HtmlayoutNative.HTMLayoutGetElementLocation(handle, out loc, 0x00000021);
            POINT p = new POINT();
            p.x = x;
            p.y = y;
            return HtmlayoutNative.PtInRect(ref loc, ref p);
        }

        /// <summary>
        /// Builds the flag word from two bits: toTop adds 1 and smooth adds 0x10, so both true
        /// gives 0x11 and both false gives 0.
        /// </summary>
        public Element ScrollToView( bool toTop = false, bool smooth = false)
        {
            HtmlayoutNative.HTMLayoutScrollToView(handle, (toTop ? 1 : 0) | (smooth ? 0x10 : 0));
            return this;
        }

        /// <summary>
        /// The native side returns the tag as a narrow string, e.g. "div".
        /// </summary>
        public String TagName
        {
            get { IntPtr ptr; HtmlayoutNative.HTMLayoutGetElementType(handle, out ptr); return Marshal.PtrToStringAnsi(ptr); }
        }

        /// <summary>
        /// root true asks for the top-level window of the layout; Refresh passes false to get the
        /// element's own window.
        /// </summary>
        public IntPtr Hwnd(bool root = true)
        {
            IntPtr hwnd; HtmlayoutNative.HTMLayoutGetElementHwnd(handle, out hwnd, root);
            return hwnd;
        }

        /// <summary>
        /// Passing this UID with the window handle to ElementByUID yields a wrapper for the same
        /// element later.
        /// </summary>
        public uint UID
        {
            get { uint uid = 0;  HtmlayoutNative.HTMLayoutGetElementUID(handle, out uid); return uid; }
        }

        
        /// <summary>
        /// The length passed is text.Length in UTF-16 code units, matching the wide native
        /// function, so a null text throws before the native call.
        /// </summary>
        public Element SetText(string text,bool update = true)
        {
            HtmlayoutNative.HTMLayoutSetElementInnerText16(handle, text, text.Length,update);
            return this;
        }

        public Element SetText(object text, bool update = true)
        {
            return SetText(text.ToString(), update);
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public String Text
        {
            // The setter always passes update true; DebuggerBrowsable Never stops the debugger
            // from evaluating this property, and with it the native call.
            get { return GetText();}
            set { SetText(value); }
        }

        /// <summary>
        /// Encodes to UTF-8 and passes the byte length, e.g. "é" is 1 char but 2 bytes; place takes
        /// an SIH_* value, which puts the HTML inside the element, or an SOH_* value, which puts it
        /// in the element's place or beside it.
        /// </summary>
        public Element SetHtml(string html, int place)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(html);
            HtmlayoutNative.HTMLayoutSetElementHtml(handle, bytes, bytes.Length, place);
            return this;
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public String Html
        {
            // The getter uses GetHtml's default argument and the setter always uses
            // SIH_REPLACE_CONTENT.
            get { return GetHtml(); }
            set { SetHtml(value, SIH_REPLACE_CONTENT); }
        }

        /// <summary>
        /// Renders only the start tag with every attribute, e.g. &lt;input type="text"
        /// qp="name"&gt;; children and text are not included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<");
            sb.Append(this.TagName);
            for (int i = 0; i < this.AttrCount; ++i)
            {
                sb.Append(" ");
                IntPtr skey, sval;
                HtmlayoutNative.HTMLayoutGetNthAttribute(handle, i, out skey, out sval);
                sb.Append(Marshal.PtrToStringAnsi(skey));
                sb.Append("=\"");
                sb.Append(Marshal.PtrToStringUni(sval));
                sb.Append("\"");
            }
            sb.Append(">");

            return sb.ToString();
        }

        /// <summary>
        /// Empties the content by setting empty inner text with length 0.
        /// </summary>
        public Element Clear(bool update = true)
        {
            HtmlayoutNative.HTMLayoutSetElementInnerText16(handle, string.Empty, 0,update);
            return this;
        }

        // search functions:
        public Element Q(string selector)
        {
            // Q and FindFirst are the same search; a zero handle becomes null.
            IntPtr found = InternalFindFirst(selector);
            if (found == IntPtr.Zero) { return null; }
            return new Element(found);
        }

        public Element FindFirst(string selector)
        {
            return Q(selector);
        }

        


        public List<Element> FindAll(string selector)
        {
            return this.A(selector);
        }

        /// <summary>
        /// The callback wraps each handle in an Element, adds it and always answers false, so the
        /// list holds the matches in the order the search reports them.
        /// </summary>
        public List<Element> A(string selector)
        {
            List<Element> found = new List<Element>();
            InternalFindAll(selector, (IntPtr e) => { found.Add(new Element(e)); return false; });
            return found;
        }

        /// <summary>
        /// The caller's answer is passed straight back to the search, unlike the Action overload,
        /// which always answers false.
        /// </summary>
        public void ForEach(Func<Element, bool> cb, string selector)
        {
            InternalFindAll(selector, (IntPtr e) => { return cb(new Element(e)); });
        }

        public void ForEach(Action<Element> cb, string selector)
        {
            InternalFindAll(selector, (IntPtr e) => { cb(new Element(e)); return false; });
        }

        /// <summary>
        /// Pre-order and depth-first: the callback sees this element before any child, and each
        /// child's whole subtree before the next child, e.g. ul, li1, li1's span, li2; recursion
        /// depth equals tree depth.
        /// </summary>
        public void Traverse(Action<Element> cb)
        {
            cb(this);
            for (int i = 0; i < this.Length; ++i)
            {
                this.Child(i).Traverse(cb);
            }
        }

        /// <summary>
        /// Returns an ElementSet over this element and the selector, typed dynamic so its members
        /// are resolved at run time.
        /// </summary>
        public dynamic S(string selector)
        {
            return new ElementSet(this, selector);
        }

        /// <summary>
        /// Whether an element under this one matches the selector.
        /// </summary>
        public bool Exists(string selector)
        {
            // Runs the full Q search and relies on Q turning a zero handle into null; the wrapper
            // Q creates is not kept.
            return Q(selector) != null;
        }

        /// <summary>
        /// Removes the rows under this list that match the selector (those marked deleted).
        /// </summary>
        public Element TrDestroy(string selector)
        {
            // Each row is destroyed with update false and a single Update runs after the loop, so
            // layout is recomputed once instead of once per row; A gathers all matches before any
            // is destroyed.
            foreach (Element tr in A(selector))
                tr.Destroy(false);
            Update();
            return this;
        }

        /// <summary>
        /// Index 0 means first child, so null comes back without touching the parent; otherwise the
        /// parent's child at index - 1 is returned, e.g. index 3 gives the child at 2.
        /// </summary>
        public Element Prev()
        {
            int idx = 0;
            HtmlayoutNative.HTMLayoutGetElementIndex(handle, out idx);
            if (idx == 0) { return null; }

            IntPtr phepnt;
            HtmlayoutNative.HTMLayoutGetParentElement(handle, out phepnt);
            if( phepnt == IntPtr.Zero)  { return null; }

            IntPtr h;
            HtmlayoutNative.HTMLayoutGetNthChild(new HandleRef(this, phepnt), idx - 1, out h);
            if (h == IntPtr.Zero) { return null; }
            return new Element(h);
        }

        /// <summary>
        /// Reads the parent's child at index + 1; for the last child that position is past the end
        /// and the result is settled by the zero-handle check below.
        /// </summary>
        public Element Next()
        {
            int idx = 0;
            HtmlayoutNative.HTMLayoutGetElementIndex(handle, out idx);

            IntPtr phepnt;
            HtmlayoutNative.HTMLayoutGetParentElement(handle, out phepnt);
            if (phepnt == IntPtr.Zero) { return null; }
            HandleRef hpnt = new HandleRef(this, phepnt);

            int childCount = 0;
            HtmlayoutNative.HTMLayoutGetChildrenCount(hpnt, out childCount);
            if (idx >= childCount) { return null; }

            IntPtr h;
            HtmlayoutNative.HTMLayoutGetNthChild(hpnt, idx + 1, out h);
            if (h == IntPtr.Zero) { return null; }
            return new Element(h);
        }

        /// <summary>
        /// Uses the same parent-selector lookup as SelectParent but with depth 1, and reports only
        /// whether a handle came back.
        /// </summary>
        public bool Test(string selector)
        {
            IntPtr found;
            HtmlayoutNative.HTMLayoutSelectParentW(handle, selector, 1, out found);
            return found != IntPtr.Zero;
        }

        /// <summary>
        /// Returns the whole state word cast to ElementState, so several flags can be set in the
        /// result at once.
        /// </summary>
        public ElementState GetState()
        {
            uint bits;
            HtmlayoutNative.HTMLayoutGetElementState(handle, out bits);
            return (ElementState)bits;
        }

        /// <summary>
        /// True if any requested bit is set, e.g. asking for A|B when only A is on gives true.
        /// </summary>
        public bool GetState( ElementState bits)
        {
            uint all;
            HtmlayoutNative.HTMLayoutGetElementState(handle, out all);
            return (all & (uint)bits) != 0;
        }

        public Element SetState(ElementState stateBitsToSet, ElementState stateBitsToClear = 0, bool updateView = true)
        {
            HtmlayoutNative.HTMLayoutSetElementState(handle, (uint)stateBitsToSet,(uint)stateBitsToClear,updateView);
            return this;
        }

        /// <summary>
        /// Chooses which argument carries the bits: true sets them with nothing cleared, false
        /// clears them with nothing set.
        /// </summary>
        public Element ChangeState(bool setOrClear, ElementState bits, bool updateView = true)
        {
            HtmlayoutNative.HTMLayoutSetElementState(handle, (uint)(setOrClear ? bits : 0), (uint)(setOrClear ? 0 : bits), updateView);
            return this;
        }

        public bool IsEnabled()
        {
            bool enabled = false;
            HtmlayoutNative.HTMLayoutIsElementEnabled(handle, out enabled);
            return enabled;
        }

        public bool IsVisible()
        {
            bool visible;
            HtmlayoutNative.HTMLayoutIsElementVisible(handle, out visible);
            return visible;
        }

        /// <summary>
        /// A failed clone yields a zero handle and therefore an invalid Element, not null as Child
        /// or Parent would give.
        /// </summary>
        public Element Clone()
        {
            IntPtr phe;
            HtmlayoutNative.HTMLayoutCloneElement(handle, out phe);
            return new Element(phe);
        }

        /// <summary>
        /// int.MaxValue as index puts the child at the end; Append returns Insert's result while
        /// AppendTo returns the child itself for further chaining.
        /// </summary>
        public Element Append(Element child, bool update = true) { return Insert(child, int.MaxValue, update); }

        public Element AppendTo(Element parent, bool update = true)
        {
            parent.Insert(this, int.MaxValue, update);
            return this;
        }

        /// <summary>
        /// Sends the event synchronously and returns the handled flag; heSource defaults to a zero
        /// handle.
        /// </summary>
        public bool SendEvent(BehaviorEvents appEventCode, IntPtr heSource = default(IntPtr), uint reason = 0)
        {
            bool handled = false;
            HtmlayoutNative.HTMLayoutSendEvent(handle, appEventCode, heSource, reason, out handled);
            return handled;
        }

        /// <summary>
        /// Posts the event and returns without a handled result.
        /// </summary>
        public void PostEvent(BehaviorEvents appEventCode, IntPtr heSource, uint reason = 0)
        {
            HtmlayoutNative.HTMLayoutPostEvent(handle, appEventCode, heSource, reason);
        }

        /// <summary>
        /// A negative width selects the move-only call; when a width is given, h is passed as is,
        /// including -1.
        /// </summary>
        public Element Move(int x, int y, int w = -1, int h = -1)
        {
            if (w < 0 )
                HtmlayoutNative.HTMLayoutMoveElement(handle, x, y);
            else
                HtmlayoutNative.HTMLayoutMoveElementEx(handle, x, y,w,h);
            return this;
        }

        /// <summary>
        /// Packs placement into the high word and the animate bit into the low word, e.g. placement
        /// 2 with animate gives 0x00020001; the out handle is wrapped even when zero, giving an
        /// invalid Element rather than null.
        /// </summary>
        public Element TrackPopup(int x, int y, int placement, bool animate = true)
        {
            IntPtr found;
            POINT p = new POINT();
            p.x = x;
            p.y = y;
            HtmlayoutNative.HTMLayoutTrackPopupAt(handle, ref p, (uint)((placement << 16) | (animate ? 1 : 0)), out found);
            return new Element(found);
        }

        /// <summary>
        /// Same packing as TrackPopup, with no result.
        /// </summary>
        public void ShowPopup(int x, int y, int placement, bool animate = true)
        {
            POINT p = new POINT();
            p.x = x;
            p.y = y;
            HtmlayoutNative.HTMLayoutShowPopupAt(handle, ref p, (uint)((placement << 16) | (animate ? 1 : 0)));
        }

        public void HidePopup()
        {
            HtmlayoutNative.HTMLayoutHidePopup(handle);
        }

        public object Expando
        {
            get { return GetExpando(); }
            set { SetExpando(value); }
        }

        /// <summary>
        /// Serializes the row into a JSON-like object by hand, e.g. NAME "a" and PRICE 12.50m
        /// become roughly {"NAME":"a","PRICE":'12.50'}: keys are upper-cased, decimals are written
        /// with ToString inside single quotes and every other value goes through JSON.Stringify; an
        /// empty row gives {}.
        /// </summary>
        public Element Bind(Row row, string recIdKey = null, string refSQL = null, string[] attrs = null)
        {
            StringBuilder sb = new StringBuilder();
            bool start = true;

            sb.Append('{');
            // start suppresses the comma before the first pair only.
            foreach (KeyValuePair<string, object> pair in row)
            {
                if (start)
                    start = false;
                else
                    sb.Append(',');
                sb.Append(JSON.Stringify(pair.Key.ToUpper()));
                sb.Append(':');
                if (pair.Value is decimal)
                {
                    // 不让 fastJson 来转换, 这样他就以字符串显示了
                    sb.Append('\'');
                    sb.Append(pair.Value.ToString());
                    sb.Append('\'');
                }
                else
                    sb.Append(JSON.Stringify(pair.Value));
            }
            sb.Append('}');

            string json = sb.ToString();

            // recIdKey is upper-cased so it matches the upper-cased keys in the JSON.
            if (recIdKey != null) { recIdKey = recIdKey.ToUpper(); }
            // 运行状态绑定到dom
            InternalBind1(json, recIdKey, refSQL, attrs);
            return this;
        }

        /// <summary>
        /// Same serialization as the Row overload, taken from a plain dictionary.
        /// </summary>
        public Element Bind(Dictionary<string, object> row, string recIdKey = null, string refSQL = null, string[] attrs = null)
        {

            StringBuilder sb = new StringBuilder();
            bool start = true;

            sb.Append('{');
            foreach (KeyValuePair<string, object> pair in row)
            {   
                if (start)
                    start = false;
                else
                    sb.Append(',');
                sb.Append(JSON.Stringify(pair.Key.ToUpper()));
                sb.Append(':');
                if (pair.Value is decimal)
                {
                    // 不让 fastJson 来转换, 这样他就以字符串显示了
                    sb.Append('\'');
                    sb.Append(pair.Value.ToString());
                    sb.Append('\'');
                }
                else
                    sb.Append(JSON.Stringify(pair.Value));
            }
            sb.Append('}');

            string json = sb.ToString();

            if (recIdKey != null) { recIdKey = recIdKey.ToUpper(); }
            // 运行状态绑定到dom
            InternalBind1(json, recIdKey, refSQL, attrs);
            return this;
        }

        /// <summary>
        /// All positional parameters go as one JSON array, e.g. Bind(sql, 5, "x") sends them as
        /// [5,"x"].
        /// </summary>
        public Element Bind(string sql, params object[] ps)
        {
            string json = JSON.Stringify(ps);
            InternalBind2(sql, json);
            return this;
        }

        /// <summary>
        /// Named parameters are sent as one JSON object keyed by name.
        /// </summary>
        public Element Bind(string sql, Dictionary<string,object> nps)
        {
            string json = JSON.Stringify(nps);
            InternalBind2(sql, json);
            return this;
        }

        /// <summary>
        /// end -1 is passed through unchanged; the comparer gets two new wrappers on every
        /// comparison, so a large sort creates many short-lived Elements.
        /// </summary>
        public void Sort(Func<Element, Element, int> cmp, int start = 0, int end = -1)
        {
            HtmlayoutNative.HTMLayoutSortElements(handle, start, end, (IntPtr hx1, IntPtr hx2, IntPtr param) =>
            {
                return cmp(new Element(hx1), new Element(hx2));
            }, IntPtr.Zero);
        }

        public CtlType CtrlType()
        {
            uint type = 0;
            HtmlayoutNative.HTMLayoutControlGetType(handle,out type);
            return (CtlType)type;
        }

        public Object Value
        {
            get { return GetValue(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Converts the value to text: strings as is, ints with ToString, int arrays joined with
        /// commas (e.g. [1,2,3] gives "1,2,3"), bools as "1" or "0", null as an empty string,
        /// anything else with ToString.
        /// </summary>
        public string StringValue
        {
            get {
                Object v = GetValue();
                if (v is string) { return (string)v; }
                if (v is int) { return v.ToString(); }
                if (v is int[]) { return string.Join<int>(",", (int[])v); }
                if( v is bool ) { return ((bool)v) ? "1":"0"; }
                if (v == null) { return string.Empty; }
                return v.ToString();
            }
        }

        /// <summary>
        /// null gives 0; any other value goes through the ToInteger extension.
        /// </summary>
        public int IntegerValue
        { get { Object v = GetValue(); if (v == null) { return 0; } return v.ToInteger(); } }

        /// <summary>
        /// An int comes back directly; anything else goes through its text and double.Parse first,
        /// so "3.0" is accepted where int.Parse would throw, and non-numeric text throws
        /// FormatException.
        /// </summary>
        public int StrToIntValue
        {
            get {
                Object v = GetValue();
                if (v == null) { return 0; }
                if (v is int) { return (int)v; }
                return ExtensionMethods.ToInteger(double.Parse(v.ToString()));
            }
        }

        /// <summary>
        /// null gives 0; any other value goes through ToDecimal.
        /// </summary>
        public decimal DecimalValue
        { get { Object v = GetValue(); if (v == null) { return 0; }
            return v.ToDecimal();
        } }

        /// <summary>
        /// null gives false; any other value goes through ToBool.
        /// </summary>
        public bool BoolValue
        { get {  Object v = GetValue(); if (v == null) { return false; } return v.ToBool(); } }

        /// <summary>
        /// Queues a measure instead of measuring now.
        /// </summary>
        public void DelayMeasure()
        {
            HtmlayoutNative.HTMLayoutEnqueueMeasure(handle);
        }

        /// <summary>
        /// Returns null when the window yields no root element.
        /// </summary>
        public static Element RootElement(IntPtr hwnd)
        {
            IntPtr ret;
            HtmlayoutNative.HTMLayoutGetRootElement(hwnd, out ret);
            if (ret == IntPtr.Zero) { return null; }
            return new Element(ret);
        }

        public static Element FocusElement(IntPtr hwnd)
        {
            IntPtr ret;
            HtmlayoutNative.HTMLayoutGetFocusElement(hwnd, out ret);
            if (ret == IntPtr.Zero) { return null; }
            return new Element(ret);
        }

        /// <summary>
        /// Counterpart of the UID property; null when no element has that UID in the window.
        /// </summary>
        public static Element ElementByUID(IntPtr hwnd, uint uid)
        {
            IntPtr ret;
            HtmlayoutNative.HTMLayoutGetElementByUID(hwnd,uid, out ret);
            if (ret == IntPtr.Zero) { return null; }
            return new Element(ret);
        }

        //////////////////////////////////////////////////////////////////////////
        // public functions:

        // 对于界面上的 popup 菜单，div 容器内的各个 li，是一个个的监听目标
        // qpselector 是查询菜单中的监听目标（例如有qp的input）的字符串
        // 查询出来的监听目标为input,select,enum，case,redio,checkbox,date,datetime,button,div,span,a就分别取value\checked\innerText\rec_id
        // 生成 kv 对象，是一个成员为 `qp名 : 值` 的集合，供 troute("./page.tis" ,[query_str], kvqp_obj) 传输用
        public Dictionary<string, object> ToQueryParam(string qpselector = "[qp]")
        {
            // Only elements with a non-empty qp attribute and no local attribute are read; each
            // value is turned into text and stored under its qp name unless it equals the default
            // and send_qp is absent, e.g. an input qp="name" with an empty value and no defval is
            // skipped, but with send_qp it yields name = "". A later element with the same qp name
            // overwrites an earlier one.
            Dictionary<string, object> qps = new Dictionary<string, object>();
            ForEach((Element x) =>
            {
                string qp = x.Attr("qp"); // 通过dom属性的qp ：自己约定的查询参数名
                
                if (string.IsNullOrEmpty(qp)) { return false; }

                if (x.AttrExists("local")) { return false; }

                string defVal = x.Attr("defval"); // 通过dom属性的defval ：查询参数的默认值，限制是非数组、对象，字符串，null
                // Only a missing defval triggers the type-based default; defval="" is kept as the
                // empty string.
                if (defVal == null)
                { switch (x.CtrlType())
                    {
                        case CtlType.CTL_DATE: defVal = "0000-00-00"; break;
                        case CtlType.CTL_TIME: defVal = "00:00:00"; break;
                        default: defVal = string.Empty;
                            break;
                    } 
                    // 图省事 data_xxx = null 默认为 0000-00-00 ,这样后端在构建代码时 DateTiem? data_xxx ,
                    //  根据后端发现的值为 sqltime 类型的话，bind(qps["data_xxx"],typeof(DateTime?)) 对这个转换出来的是 null 
                    //  而如果是字符类型的话要注意自己填写0000-00-00， 日期／时间选择器默认不选择时undefined默认使用 defVal = '' , 
                    // 如果把 dom的 qp声明在datepicker/time_picker上，最好能声明defVal .
                }

                object value = x.Value;

                // Same conversion as StringValue, except that object arrays are also joined with
                // commas.
                string val;
                if (value == null) { val = string.Empty; }
                else if (value is string) { val = (string)value; } 
                else if( value is bool ) { val = ( bool ) value ? "1" : "0" ; }
                else if (value is int[]) { val = string.Join<int>(",", (int[])value); }
                else if (value is object[]) { val = string.Join(",", (object[])value); }
                else { val = Convert.ToString( value ); }

                // The comparison is ordinal string equality, so "0" and "" differ and a date with
                // defval "0000-00-00" is skipped only when its text is exactly that.
                if (val == defVal && !x.AttrExists("send_qp")) { return false; }
                // just like a dictionary..
                qps[qp] = val;
                return false;
            }, qpselector);

            return qps;
        }

        /// <summary>
        /// Searches for a [field='name'] match first; if none is found it falls back to this
        /// element when its own field attribute equals name, and otherwise returns null.
        /// </summary>
        public Element Field(string name)
        {
            Element e = Q(string.Format("[field='{0}']", name));
            if (e == null)
            {   // 检查一下自己有没有这个属性
                if (Attr("field") != name) { return null; }
                e = this;
            }
            return e;
        }

        /// <summary>
        /// Maps each matching element's field attribute to its Value; the default selector leaves
        /// out elements marked not_update or not_insert, and a repeated field name keeps the last
        /// value.
        /// </summary>
        public Dictionary<string, object> Inputs(string selector = "[field]:not([not_update]):not([not_insert])")
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            ForEach((Element e) =>
            {
                string name = e.Attr("field");
                if (name == null) { return false; }
                
                data[name] = e.Value;
                return false;
            }, selector);
            return data;
        }


        /// <summary>
        /// Skips the first fixedrows children, e.g. fixedrows 1 with 5 children yields children 1
        /// to 4; as an iterator it reads fixedrows and the count only when enumeration starts.
        /// </summary>
        public IEnumerable<Element> Rows()
        {
            int s = this.AttrInt("fixedrows", 0);
            int count = this.ChildrenCount;

            for (int i = s; i < count; ++i)
                yield return this.Child(i);
        }

       

        /// <summary>
        /// Reads rec_id straight from each checked, non-hidden tr directly under the root through
        /// raw handles, creating no Element wrappers or references; a missing or empty rec_id gives
        /// 0 and non-numeric text throws FormatException.
        /// </summary>
        public List<long> SelectedRowsId(bool distinct = false)
        {
            List<long> ids = new List<long>();

            if (distinct)
            {   // 有时控件内的表格是连接查询来的数据，集合的 rec_ids 不能直接用，需要去重
                // With distinct, the dictionary keeps the first occurrence of each id, so ids 5,
                // 7, 5 give [5, 7] in that order.
                Dictionary<long, bool> map = new Dictionary<long, bool>();
                InternalFindAll(":root > tr:checked:not([hidden])", (IntPtr h) =>
                {
                    IntPtr ret;
                    HtmlayoutNative.HTMLayoutGetAttributeByName(new HandleRef(null, h), "rec_id", out ret);
                    string sid = Marshal.PtrToStringUni(ret);
                    long id = 0;
                    if (!string.IsNullOrEmpty(sid)) { id = long.Parse(sid); }
                    if (map.ContainsKey(id)) { return false; }
                    map[id] = true;
                    ids.Add(id);

                    return false;
                });
            }
            else
            {
                InternalFindAll(":root > tr:checked:not([hidden])", (IntPtr h) =>
                {
                    IntPtr ret;
                    HtmlayoutNative.HTMLayoutGetAttributeByName(new HandleRef(null, h), "rec_id", out ret);
                    string sid = Marshal.PtrToStringUni(ret);
                    long id = 0;
                    if (!string.IsNullOrEmpty(sid)) { id = long.Parse(sid); }
                    ids.Add(id);
                    return false;
                });
            }
            return ids;
        }

        public List<long> AllRowsId()
        {
            // frows is fixedrows - 1, so rows with index at most frows are the fixed rows; e.g.
            // fixedrows 2 gives frows 1 and skips indexes 0 and 1, while fixedrows 0 gives -1 and
            // skips none.
            int frows = this.AttrInt("fixedrows", 0) - 1;
           
            List<long> ids = new List<long>();
            // The plain "tr" selector means the index tested is each row's position within its own
            // parent.
            InternalFindAll("tr", (IntPtr h) =>
            {
                HandleRef hp = new HandleRef(null, h);

                int idx = 0;
                HtmlayoutNative.HTMLayoutGetElementIndex(hp, out idx);
                if (idx <= frows) { return false; }

                IntPtr ret;
                HtmlayoutNative.HTMLayoutGetAttributeByName(hp, "rec_id", out ret);
                string sid = Marshal.PtrToStringUni(ret);
                long id = 0;
                if (!string.IsNullOrEmpty(sid)) { id = long.Parse(sid); }
                ids.Add(id);
                return false;
            });
            return ids;
        }

        

        /// <summary>
        /// The count never passes 2, because a match arriving when count is already 2 returns
        /// before incrementing, so the result only tells none, one and more than one apart; fixed
        /// rows, with index at most fixedrows - 1, are not counted.
        /// </summary>
        public int SelectMultipleCheck()
        {
            int frows = this.AttrInt("fixedrows", 0) - 1;
            int count = 0;
            ForEach((Element e) =>
            {
                if (e.Index <= frows) return true;
                if (count > 1) { return true; }
                ++count;
                return false;
            },"tr:checked:not([hidden])");
            return count;
        }

        /// <summary>
        /// First checked, non-hidden row directly under the root, or null.
        /// </summary>
        public Element SelectedRow()
        {
            return Q(":root > tr:checked:not([hidden])");
        }

        /// <summary>
        /// Fills the popup child with one option per tuple, Item1 as value and Item2 as text, then
        /// selects the first value; empty false appends to the existing options, and an empty list
        /// leaves the current value unchanged.
        /// </summary>
        public Element FillOptions( OptionList arr, bool empty = true)
        {
            Element ps = Q("popup");
            if (empty)
            {
                ps.Clear();            // remove current options
            }
            object first = null;
            foreach (Tuple<object, object> t in arr)
            {
                // first is taken from the first non-null Item1.
                if (first == null) { first = t.Item1; }
                Element opt = new Element("option", t.Item2).SetAttr("value", t.Item1);
                ps.Append(opt);
            }
            if (first != null)
                SetValue(first); // select first option
            return this;
        }

        /// <summary>
        /// A single allowed status fixes the select: its value is set, it is disabled, and defval
        /// gets the same status, which ToQueryParam compares against the current value.
        /// </summary>
        public static void SelectOrderStatusHandler(Element elSel, List<int> arrStatus)
        {
            if (arrStatus.Count == 1)
            { // 只有一种状态则不能选择
                elSel.SetValue(arrStatus[0])
                    .SetState(ElementState. STATE_DISABLED)
                    .SetAttr("defval", arrStatus[0]);
                return;
            }

            // 移除掉不出现的状态
            List<int> arr = new List<int>();
            // Option values not in arrStatus are collected first, skipping -1, and destroyed
            // afterwards so the search never runs over options being removed; e.g. arrStatus [1,3]
            // with options -1,1,2,3 leaves -1,1,3 and then selects -1.
            elSel.ForEach((Element element) =>
            {
                int i = element.Attr("value").ToInteger();
                if (i != -1)
                {
                    if (!arrStatus.Contains(i))
                        arr.Add(i);
                }
            }, "popup > option");

            // 避免提供不允许的订单状态
            foreach (int s in arr)
            {
                elSel.Q(string.Format("popup > [value={0}]", s)).Destroy();
            }
            elSel.SetValue(-1);
        }

        /// <summary>
        /// Reads data-name; a missing or empty attribute gives def and other text must parse, e.g.
        /// data-page="3" gives 3.
        /// </summary>
        public int GetData(string name, int def = 0)
        {
            String val = Attr("data-" + name);
            if (string.IsNullOrEmpty(val))
                return def;
            return int.Parse(val);
        }

        /// <summary>
        /// This overload needs an explicit default, so a call with one argument resolves to the int
        /// overload.
        /// </summary>
        public long GetData(string name, long def)
        {
            String val = Attr("data-" + name);
            if (string.IsNullOrEmpty(val))
                return def;
            return long.Parse(val);
        }

        /// <summary>
        /// Only a missing attribute gives def; an empty value comes back as "".
        /// </summary>
        public string GetData(string name, string def)
        {
            String val = Attr("data-" + name);
            if (val == null)
                return def;
            return val;
        }

        /// <summary>
        /// Writes data-name using ToString, so a null val throws NullReferenceException.
        /// </summary>
        public Element SetData(string name, object val)
        {
            SetAttr("data-"+name, val.ToString());
            return this;
        }

        
        
        /// <summary>
        /// Only dictionary results are checked; a non-zero code raises DbException with the error
        /// text and code, and any other result passes through. The casts expect code to be an int
        /// and error a string.
        /// </summary>
        private void CheckDbBindException(object ret)
        {
            if (ret is Dictionary<string, object>)
            {
                Dictionary<string, object> o = (Dictionary<string, object>)ret;
                if ((int)o["code"] != 0)
                {
                    throw new DbException((string)o["error"], (int)o["code"]);
                }
            }
        }

        /// <summary>
        /// Prepends sql to the parameters, e.g. DbBind("bind", sql, 1, "a") calls Xcall("bind",
        /// sql, 1, "a"), then checks the result before returning it.
        /// </summary>
        private object DbBind(string method, string sql, params object[] ps)
        {
            object[] args = new object[ps.Length + 1];
            args[0] = (object)sql;
            Array.Copy(ps, 0, args, 1, ps.Length);
            object ret = Xcall(method, args);
            CheckDbBindException(ret);
            return ret;
        }

        public object DbBind(string sql, params object[] ps)
        {
            return this.DbBind("bind", sql, ps);
        }

        public object DbBind2(string sql, params object[] ps)
        {
            return this.DbBind("bind2", sql, ps);
        }

        /// <summary>
        /// Casts the checked result to a dictionary and reads insert_id as an int, so a result of
        /// another shape throws InvalidCastException.
        /// </summary>
        public int DbInsert(string sql, params object[] ps)
        {
            Dictionary<string, object> o = (Dictionary<string, object>)DbBind("insert", sql, ps);
            return (int)o["insert_id"];
        }

        /// <summary>
        /// The result is discarded; a failure surfaces only as DbException.
        /// </summary>
        public void DbUpdate(string sql, params object[] ps)
        {
            this.DbBind("update", sql, ps);
        }

       

        public object DbPageBind(string sql, params object[] ps)
        {
            //{ "cnt":xxxx ,"rows":[]}
            return this.DbBind("page_bind", sql, ps);
        }

        public object DbPageBind2(string sql, params object[] ps)
        {
            //{ "cnt":xxxx ,"rows":[]}
            return this.DbBind("page_bind2", sql, ps);
        }

        public object DbBindList(string sql, params object[] ps)
        {
            return this.DbBind("bind_list", sql, ps);
        }

        public object DbBindSelect(string sql, params object[] ps)
        {   //[ form_value , ... ] , [ expanded_items , ... ]
            return this.DbBind("bind_select", sql, ps);
        }

        public object DbBindTree(string sql, params object[] ps)
        {   // [value, [text ([bind_attr,]), expaneded, [ select,[[...sub val..],[..sub text..]]]]]
            return this.DbBind("bind_tree", sql, ps);
        }

        /// <summary>
        /// Runs the delay_fill SQL once: when the loaded attribute exists it returns true without
        /// querying, otherwise it saves the current value, fills through bind_select, restores the
        /// value and sets loaded so later calls return early. If the query throws, loaded is not
        /// set and the next call tries again.
        /// </summary>
        public object FillDelay(params object[] ps)
        {
            if(AttrExists("loaded"))
            {
                return true;
            }

            Object old = Value;
            
            object[] args = new object[ps.Length + 1];
            args[0] = (object)Attr("delay_fill");
            Array.Copy(ps, 0, args, 1, ps.Length);
            Object ret = Xcall("bind_select", args);
            CheckDbBindException(ret);
            SetValue(old).SetAttr("loaded","");
            return ret;
        }
    }

    

   

  
}
