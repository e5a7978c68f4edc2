using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Htmlayout
{
    /// <summary>
    /// Bit flags; Ctrl with Shift held gives 0x3.
    /// </summary>
    public enum KeyboardStates : uint
    {
        CONTROL_KEY_PRESSED = 0x1,
        SHIFT_KEY_PRESSED = 0x2,
        ALT_KEY_PRESSED = 0x4,
    };

    /*
     * ALL CONSTANTS IN THIS FILE ARE DEFINED IN eventsdef.h
     * 
     */
    
    /** constant values for 'reason' parameter for scroll_pos/view functions														   
        */
    public enum HtmlayoutScrollFlags
    {
        /// <summary>Scroll to the top of the element</summary>
        SCROLL_TO_TOP = 1,

        /// <summary>Smooth scroll to element. Scroll is performed on timer event - that means 
        /// that if your don't pump messages the smooth scroll will be on hold.</summary>
        SCROLL_SMOOTH = 0x10
    };


    //HTMLAYOUT_KEY_EVENTS;
    public enum KeyEvents : uint
    {
        /// <summary>
        /// Implicit values 0, 1 and 2 in this order.
        /// </summary>
        KEY_DOWN,
        KEY_UP,
        KEY_CHAR,
    };

    public enum MouseEvents : uint
    {
        /// <summary>
        /// Values 0 to 12 follow declaration order; MOUSE_CLICK and DRAGGING are fixed at 255 and
        /// 256 outside that run.
        /// </summary>
        MOUSE_ENTER,
        MOUSE_LEAVE,
        MOUSE_MOVE,
        MOUSE_UP,
        MOUSE_DOWN,
        MOUSE_DCLICK,
        MOUSE_WHEEL,
        MOUSE_TICK,
        MOUSE_IDLE,
        DROP,
        DRAG_ENTER,
        DRAG_LEAVE,
        DRAG_REQUEST,
        MOUSE_CLICK = 255,
        /// <summary>
        /// DRAGGING is a separate bit above the event codes and can be ORed onto one of them.
        /// </summary>
        DRAGGING = 256,
    };

    public enum MouseButtons : uint
    {
        /// <summary>
        /// Button bits can be combined when several buttons are held.
        /// </summary>
        MAIN_MOUSE_BUTTON = 1,
        PROP_MOUSE_BUTTON = 2,
        MIDDLE_MOUSE_BUTTON = 4,
        X1_MOUSE_BUTTON = 8,
        X2_MOUSE_BUTTON = 0x10,
    };

    // behavior_events:
    public enum BehaviorEvents : uint
    {
        /// <summary>
        /// The codes up to 14 run in declaration order from 0; CONTEXT_MENU_SETUP restarts
        /// explicitly at 15.
        /// </summary>
        BUTTON_CLICK = 0/*click on button*/,
        BUTTON_PRESS     /*mouse down or key down in button*/,
        BUTTON_STATE_CHANGED /*checkbox/radio/slider changed its state/value*/,
        EDIT_VALUE_CHANGING  /*before text change*/,
        EDIT_VALUE_CHANGED   /*after text change*/,
        SELECT_SELECTION_CHANGED /*selection in <select> changed*/,
        SELECT_STATE_CHANGED /*node in select expanded/collapsed, heTarget is the node*/,

        POPUP_REQUEST /*request to show popup just received, 
		  here DOM of popup element can be modifed.*/,

        POPUP_READY /*popup element has been measured and ready to be shown on screen,
		here you can use functions like ScrollToView.*/,

        POPUP_DISMISSED /*popup element is closed,
		here DOM of popup element can be modifed again - e.g. some items can be removed
		to free memory.*/,

        MENU_ITEM_ACTIVE /*menu item activated by mouse hover or by keyboard,
		here you have a chance to update menu item(s) - 
		e.g. dynamically create implementation of Windows Jump List :-) */,

	    MENU_ITEM_CLICK /*menu item click,
		BEHAVIOR_EVENT_PARAMS structure layout
		is as follows:
		  BEHAVIOR_EVENT_PARAMS.cmd - MENU_ITEM_CLICK/MENU_ITEM_ACTIVE
		  BEHAVIOR_EVENT_PARAMS.heTarget - owner(anchor) of the menu item 
		  BEHAVIOR_EVENT_PARAMS.he   - the menu item*/,

        /// <summary>
        /// Numbered 15 explicitly; the following members count on from it to POPUP_DISMISSING at
        /// 19.
        /// </summary>
        CONTEXT_MENU_SETUP = 15 /*evt.he is a menu dom element that is about to be shown. You can disable the context menu request alltogether by subscribing to this event and setting evt.cancel = true if needed.*/,
        CONTEXT_MENU_REQUEST /*evt.he is a menu dom element that is about to be shown. if createNew == true then it contains copy of element from behavior:menu, menu building logic can modify it before it will be shown. Event max cancellable - i.e. no element will be shown as a context menu */,

        VISUAL_STATUS_CHANGED /*broadcast notification, sent to all elements of a window when window gets/looses focus */,
        DISABLED_STATUS_CHANGED /*broadcast notification, sent to all elements when window temporary enables/disables input */,
        POPUP_DISMISSING,       /* popup is about to be closed*/

        HYPERLINK_CLICK = 128,
        TABLE_HEADER_CLICK = 129,
        TABLE_ROW_CLICK = 130,
        TABLE_ROW_DBL_CLICK = 131,
        ELEMENT_COLLAPSED = 144,
        ELEMENT_EXPANDED = 145,
        ACTIVATE_CHILD = 146,
        /// <summary>
        /// Alias sharing 146 with ACTIVATE_CHILD, so it is the same event when received.
        /// </summary>
        DO_SWITCH_TAB = ACTIVATE_CHILD, // command to switch tab programmatically
        INIT_DATA_VIEW = 147,
        ROWS_DATA_REQUEST = 148, // - request from virtual grid to data source behavior to fill data in the table, parameters are in DATA_ROWS_PARAMS structure
        UI_STATE_CHANGED = 149, // ui state changed, observers shall update their visual states.
        FORM_SUBMIT = 150, // behaviors: form - submission event, if this event will return true -> then submission will not be executed. 
        FORM_RESET = 151, // behaviors:, form - form resetting
        DOCUMENT_COMPLETE = 152, // behaviors:, frame - document in frame complete
        HISTORY_PUSH = 153, // behaviors:, history push, generated by behavior:history when tis.history.push() get called
        HISTORY_DROP = 154,
        HISTORY_PRIOR = 155,
        HISTORY_NEXT = 156,
        HISTORY_STATE_CHANGED = 157,
        CLOSE_POPUP = 158,
        REQUEST_TOOLTIP = 159,
        ANIMATION = 160,

        /// <summary>
        /// Codes at 0x100 and above are application events; WINDOW_LOADED starts at 0x10A, leaving
        /// 0x100 to 0x109 unused here.
        /// </summary>
        FIRST_APPLICATION_EVENT_CODE = 0x100, /*<-- Application specific events start with this code. */
        WINDOW_LOADED = 0x10A,
        CLEAR_VIEW = 0x10B,
        RELOAD_VIEW = 0x10C,
        SIZE_CHANGED = 0x10D,
        CHART_READY = 0x10E,
    }

    /// <summary>
    /// Win32 extended window style bits; the combined styles are ORs of the single bits above them.
    /// </summary>
    public enum ExStyle : uint
    {
        WS_EX_DLGMODALFRAME = 0x00000001,
        WS_EX_NOPARENTNOTIFY = 0x00000004,
        WS_EX_TOPMOST = 0x00000008,
        WS_EX_ACCEPTFILES = 0x00000010,
        WS_EX_TRANSPARENT = 0x00000020,

        WS_EX_TOOLWINDOW = 0x00000080,
        WS_EX_WINDOWEDGE = 0x00000100,
        WS_EX_CLIENTEDGE = 0x00000200,
        WS_EX_CONTEXTHELP = 0x00000400,

        WS_EX_RIGHT = 0x00001000,
        /// <summary>
        /// LEFT, LTRREADING and RIGHTSCROLLBAR are 0, the default, so ORing them changes nothing.
        /// </summary>
        WS_EX_LEFT = 0x00000000,
        WS_EX_RTLREADING = 0x00002000,
        WS_EX_LTRREADING = 0x00000000,
        WS_EX_LEFTSCROLLBAR = 0x00004000,
        WS_EX_RIGHTSCROLLBAR = 0x00000000,

        WS_EX_CONTROLPARENT = 0x00010000,
        WS_EX_STATICEDGE = 0x00020000,
        WS_EX_APPWINDOW = 0x00040000,

        WS_EX_COMPOSITED = 0x02000000,
        WS_EX_NOACTIVATE = 0x08000000,

        /// <summary>
        /// 0x300 is WINDOWEDGE | CLIENTEDGE; 0x188 is WINDOWEDGE | TOOLWINDOW | TOPMOST.
        /// </summary>
        WS_EX_OVERLAPPEDWINDOW = 0x00000300,
        WS_EX_PALETTEWINDOW = 0x00000188,
    };

    /// <summary>
    /// Win32 window style bits combined with OR in the Window attribute.
    /// </summary>
    public enum Style : uint
    {
        WS_OVERLAPPED = 0x00000000,
        WS_POPUP = 0x80000000,
        WS_CHILD = 0x40000000,
        WS_MINIMIZE = 0x20000000,
        WS_VISIBLE = 0x10000000,
        WS_DISABLED = 0x08000000,
        WS_CLIPSIBLINGS = 0x04000000,
        WS_CLIPCHILDREN = 0x02000000,
        WS_MAXIMIZE = 0x01000000,
        /// <summary>
        /// 0xC00000 is BORDER | DLGFRAME, so CAPTION already includes both.
        /// </summary>
        WS_CAPTION = 0x00C00000,     /* WS_BORDER | WS_DLGFRAME  */
        WS_BORDER = 0x00800000,
        WS_DLGFRAME = 0x00400000,
        WS_VSCROLL = 0x00200000,
        WS_HSCROLL = 0x00100000,
        WS_SYSMENU = 0x00080000,
        WS_THICKFRAME = 0x00040000,
        WS_GROUP = 0x00020000,
        WS_TABSTOP = 0x00010000,

        /// <summary>
        /// These share values with GROUP and TABSTOP; which meaning applies depends on the window
        /// kind.
        /// </summary>
        WS_MINIMIZEBOX = 0x00020000,
        WS_MAXIMIZEBOX = 0x00010000,

        WS_OVERLAPPEDWINDOW = 0x00CF0000,

        WS_POPUPWINDOW = 0x80880000,
        /// <summary>
        /// 0xCD0000 is CAPTION | SYSMENU | THICKFRAME | GROUP, the same bit as MINIMIZEBOX.
        /// </summary>
        WS_SIZABLE_DLG = 0x00CD0000,
    };

    //Windows constants for SafeChangeState function
    public enum UpdateElementFlags : int
    {
        RESET_STYLE_THIS = 0x20,  // request to reset element and all nested elements	
        RESET_STYLE_DEEP = 0x10,  // request to reset element and all nested elements	

        MEASURE_INPLACE = 1, //request to measure the element right away
        MEASURE_DEEP = 2, //measure element layout

        REDRAW_NOW = 0x8000, //update and redraw the passed element
    }


    //core struct for events
    [StructLayout(LayoutKind.Explicit)]
    public struct POINT
    {
        /// <summary>
        /// Explicit offsets give two 4-byte ints, matching the native POINT for interop.
        /// </summary>
        [FieldOffset(0)]
        public int x;
        [FieldOffset(4)]
        public int y;
    };

    [StructLayout(LayoutKind.Explicit)]
    public struct RECT
    {
        /// <summary>
        /// Four 4-byte ints at offsets 0 to 12, matching the native RECT; right and bottom are
        /// edges, not width and height.
        /// </summary>
        [FieldOffset(0)]
        public int left;
        [FieldOffset(4)]
        public int top;
        [FieldOffset(8)]
        public int right;
        [FieldOffset(12)]
        public int bottom;
    };
}
