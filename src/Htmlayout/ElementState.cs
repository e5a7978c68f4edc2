namespace Htmlayout
{
    /// <summary>
    /// One bit per state so several can be set together; e.g. checked and disabled give 0x40 | 0x80
    /// = 0xC0.
    /// </summary>
    public enum ElementState : uint
    {
        STATE_LINK = 0x00000001,           //:link and :visited
        STATE_HOVER = 0x00000002,         //:hover
        STATE_ACTIVE = 0x00000004,         //:active
        STATE_FOCUS = 0x00000008,          //:focus
        STATE_VISITED = 0x00000010,        //:visited
        STATE_CURRENT = 0x00000020,        //:current
        STATE_CHECKED = 0x00000040,        //:checked
        STATE_DISABLED = 0x00000080,       //:disabled
        STATE_READONLY = 0x00000100,       //:read-only
        STATE_EXPANDED = 0x00000200,       //:expanded
        STATE_COLLAPSED = 0x00000400,      //:collapsed
        STATE_INCOMPLETE = 0x00000800,     //:incomplete, e.g. img that started to load but still not complete.
        STATE_ANIMATING = 0x00001000,      //:animating, e.g. one or more background images (so far) are animated for this element
        STATE_FOCUSABLE = 0x00002000,      //:focusable - focusable, s.attribute or implied
        /// <summary>
        /// Unlike its neighbors this bit is not named after its pseudo-class; it marks part of the
        /// current selection group.
        /// </summary>
        STATE_ANCHOR = 0x00004000,    //:in-range - used with "current" state of controls indicating that element is part of current selection/group
        STATE_SYNTHETIC = 0x00008000,    //synthetic element (current only rows in grid)
        STATE_OWNS_POPUP = 0x00010000,    //popup owner element - elements that owns popup element
        STATE_TABFOCUS = 0x00020000,    //:tab-focus - element is the one to be focused on Tab/Shift+Tab
        STATE_EMPTY = 0x00040000,    //:empty - element is empty (does not have childs nor text)
        STATE_BUSY = 0x00080000,    //:busy - one or more images or behaviors (CSSS) did not complete for this element
        STATE_DRAG_OVER = 0x00100000,    //:drag-over - drag over the element, behavior should set DRAGGING bit when accepts the drag-and-drop
        STATE_DROP_TARGET = 0x00200000,    //:drop-target - element will be drop target if drop done now, behavior should set DRAGGING bit when accepts the drag-and-drop
        STATE_MOVING = 0x00400000,    //:move-drag - drag-and-drop with move
        STATE_COPYING = 0x00800000,    //:copy-drag - drag-and-drop with copy
        STATE_DRAG_SOURCE = 0x01000000,    //:drag-source - element that is a source of drag-and-drop
        STATE_DROP_MARKER = 0x02000000,    //:drop-marker - drop-marker state of the element representing drop position
        STATE_PRESSED = 0x04000000,    //:pressed - closer thing to :active state - used by button behaviours las it is set by mouse down FOLLOWED by mouse move
        STATE_POPUP = 0x08000000,    //:popup - element is a popup element (flag STATE_IS_POPUP will also be set)
        STATE_IS_LTR = 0x10000000,    //:ltr - element with text direction left to right
        STATE_IS_RTL = 0x20000000,    //:rtl - element with text direction right to left
    };

}
