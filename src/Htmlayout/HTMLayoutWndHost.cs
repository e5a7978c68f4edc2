using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
#if DEBUG
#endif

namespace Htmlayout
{
    public enum BehaviorMethodIdentifiers : uint
    {
        DO_CLICK = 0,                 // click
        GET_TEXT_VALUE,               // returns string with text
        SET_TEXT_VALUE,               // ("plain text")
        // edit
        TEXT_EDIT_GET_SELECTION,            // completeText:selectStart:selectEnd
        TEXT_EDIT_SET_SELECTION,            // selectStart, selectEnd
        TEXT_EDIT_REPLACE_SELECTION,        // offset, replacing, fRequiredToStay should be true if undo does not interfere
        // scroll
        SCROLL_BAR_GET_VALUE,               // get value
        SCROLL_BAR_SET_VALUE,               // set value
        TEXT_EDIT_GET_CARET_POSITION,
        TEXT_EDIT_GET_SELECTION_TEXT,       // returns selected text or plain text if selection is empty
        TEXT_EDIT_GET_SELECTION_HTML,       // returns selected html or plain text if selection is empty
        TEXT_EDIT_CHAR_POS_AT_XY,           // lookup text position object at (x,y) coordinate
        IS_EMPTY = 0xFC,                    // check if the element is empty (returns Undefined), supported by input elements
        GET_VALUE = 0xFD,                   // get some value, element specific. Input elements - value. 
        SET_VALUE = 0xFE,                   // setting some value, element specific.
        XCALL = 0xFF,                       // calling custom function.

        FIRST_APPLICATION_METHOD_ID = 0x100
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct METHOD_ID
    {
        public UInt32 MethodID;
    }

    enum PHASE_MASK : uint
    {
        BUBBLING = 0x00000000, // bubbling (emulated). 
        SINKING = 0x00008000,  // capture/sinking phase. 
        HANDLED = 0x00010000,  // it is HANDLED phase - DOM event was processed somewhere before it reached the target.           
    };
}

namespace RaldeRix.Control
{
	/// <summary>
	/// message parameters.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct SELECTION_PARAMS
	{
		public Htmlayout.METHOD_ID   MethodID;
		public uint            SelectionStart;
		public uint            SelectionEnd;
	}
}
