/*
 * Plain field containers for the details of behavior, key, focus and mouse events. Each names a
 * Target element, and none has a constructor or logic, so every field stays null, zero or false
 * until it is set.
 */
using System;

namespace Htmlayout
{
    public class BehaviorArguments
    {
        public Element Target;
        public Element Source;
        public uint Reason;
        public Object Data;
    }

    public class KeyArguments
    {
        public Element Target;
        public uint KeyCode;
        public uint AltState;
    }

    public class FocusArguments
    {
        public Element Target;
        public bool ByMouseClick;
        public bool Cancel;
    }

    public class MouseArguments
    {
        public Element Target;
        public uint ButtonState;
        public uint AltState;
        public bool IsOnIcon;
        public int X;
        public int Y;
        public Element Dragging;
    }
}
