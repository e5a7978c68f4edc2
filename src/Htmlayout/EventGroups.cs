namespace Htmlayout
{
    /// <summary>
    /// Bit flags combined into a subscription mask; HANDLE_ALL covers the low 16 bits only, and
    /// DISABLE_INITIALIZATION is the high bit outside it.
    /// </summary>
    internal enum EventGroups : uint
    {
        HANDLE_INITIALIZATION = 0,          /// attached/detached

        HANDLE_MOUSE          = 1,          /// mouse events
        HANDLE_KEY            = 2,          /// key events
        HANDLE_FOCUS          = 4,          /// focus events, if this flag is set it also means that element it attached to is focusable element	
        HANDLE_SCROLL         = 8,          /// scroll events
        HANDLE_TIMER          = 0x10,       /// timer event
        HANDLE_SIZE           = 0x20,       /// size changed event
        HANDLE_DRAW           = 0x40,       /// drawing request (event)
        HANDLE_DATA_ARRIVED   = 0x80,       /// requested data () has been delivered
        HANDLE_BEHAVIOR_EVENT = 0x100,      /// secondary, synthetic, events:
        HANDLE_METHOD_CALL    = 0x200,      /// behavior specific methods using light weight dispatch, bypasses json parsing.
        HANDLE_EXCHANGE       = 0x1000,     /// system drag-n-drop
        HANDLE_GESTURE        = 0x2000,     /// touch input events

        // subscription mask to all event groups
        HANDLE_ALL            = 0xFFFF,

        // disables behavior initialization event
        // use it if you want to create "lightweigt" behavior that does not require
        // INITIALIZE and DETACH events. 
        DISABLE_INITIALIZATION= 0x80000000u,
    };
}
