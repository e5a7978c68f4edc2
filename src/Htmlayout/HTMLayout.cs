/*
 * Declares the attributes that mark a class as a window and methods as event handlers, plus an
 * internal exception that only carries a message. WindowAttribute holds window settings as named
 * fields. EventAttribute pairs an event group (Code) with a command within that group (Cmd) and a
 * Target string. Each subclass fixes Code and Cmd for one event, so a handler needs only its
 * target. Behavior-event subclasses keep the default Code and set Cmd alone, while focus, mouse
 * and key subclasses set both.
 */
using System;
using System.Resources;

namespace Htmlayout
{
    /// <summary>
    /// Visible only inside this assembly, it adds nothing to Exception beyond passing the message
    /// on.
    /// </summary>
    class AlertException : Exception
    {
        public AlertException(string msg) : base(msg)
        {
        }
    }

    /// <summary>
    /// Allowed only on classes. The fields are set with named arguments, and any left out keep
    /// null, zero or false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class WindowAttribute : Attribute
    {
        public string View;
        public string Title;
        public Style Style;
        public ExStyle ExStyle;
        public int Width;
        public int Height;
        public bool NoBorder; 
    }

    /// <summary>
    /// Without AllowMultiple in its usage, a method can carry only one of each attribute type,
    /// though different subclasses such as Click and KeyDown may be combined.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class EventAttribute : Attribute
    {
        /// <summary>
        /// Defaults to the behavior-event group, so subclasses that set only Cmd stay in it; Cmd
        /// stays 0 unless it is set.
        /// </summary>
        public uint Code = (uint)EventGroups.HANDLE_BEHAVIOR_EVENT;
        public uint Cmd;
        public string Target;

        /// <summary>
        /// Leaves Target null; Code and Cmd can then be given as named arguments.
        /// </summary>
        public EventAttribute() { }
        public EventAttribute(string target)
        {
            Target = target;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClickAttribute : EventAttribute
    {
        public ClickAttribute(string target) : base(target)
        {
            // Code keeps the behavior-event default from the base class.
            Cmd = (uint)BehaviorEvents.BUTTON_CLICK;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PressAttribute : EventAttribute
    {
        public PressAttribute(string target) : base(target)
        {
            Cmd = (uint)BehaviorEvents.BUTTON_PRESS;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : EventAttribute
    {
        public CommandAttribute(string target) : base(target)
        {
            // Set as a literal number instead of a BehaviorEvents member; Code stays the
            // behavior-event default.
            Cmd = 11u;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClickTRAttribute : EventAttribute
    {
        public ClickTRAttribute(string target) : base(target)
        {
            // Table-row clicks are behavior events too, so only Cmd changes.
            Cmd = (uint)BehaviorEvents.TABLE_ROW_CLICK;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class DblClickTRAttribute : EventAttribute
    {
        public DblClickTRAttribute(string target) : base(target)
        {
            Cmd = (uint)BehaviorEvents.TABLE_ROW_DBL_CLICK;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExpandedAttribute : EventAttribute
    {
        public ExpandedAttribute(string target) : base(target)
        {
            // Also a literal command number within the behavior-event group.
            Cmd = 145u;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class SelectChangedAttribute : EventAttribute
    {
        public SelectChangedAttribute(string target) : base(target)
        {
            Cmd = (uint)BehaviorEvents.SELECT_SELECTION_CHANGED;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ButtonStateChangedAttribute : EventAttribute
    {
        public ButtonStateChangedAttribute(string target) : base(target)
        {
            Cmd = (uint)BehaviorEvents.BUTTON_STATE_CHANGED;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class SelectStateChangedAttribute : EventAttribute
    {
        public SelectStateChangedAttribute(string target) : base(target)
        {
            Cmd = (uint)BehaviorEvents.SELECT_STATE_CHANGED;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class EditValueChangedAttribute : EventAttribute
    {
        public EditValueChangedAttribute(string target) : base(target)
        {
            Cmd = (uint)BehaviorEvents.EDIT_VALUE_CHANGED;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class UpdatePopupUIAttribute : EventAttribute
    {
        public UpdatePopupUIAttribute(string target) : base(target)
        {
            // Another literal command number in the behavior-event group.
            Cmd = 7u;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PopupDismissedAttribute : EventAttribute
    {
        public PopupDismissedAttribute(string target) : base(target)
        {
            Cmd = (uint)BehaviorEvents.POPUP_DISMISSED;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class GotFocusAttribute : EventAttribute
    {
        public GotFocusAttribute(string target) : base(target)
        {
            Code = (uint)EventGroups.HANDLE_FOCUS;
            // The two focus commands are 32768 and 32769 (lost and got, each with the sinking flag);
            // got and lost differ only by this value.
            Cmd = 32769u;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class LostFocusAttribute : EventAttribute
    {
        public LostFocusAttribute(string target) : base(target)
        {
            Code = (uint)EventGroups.HANDLE_FOCUS;
            // One less than GotFocusAttribute's command, under the same focus group.
            Cmd = 32768u;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MouseDownAttribute : EventAttribute
    {
        public MouseDownAttribute(string target) : base(target)
        {
            // Every mouse attribute here switches Code to the mouse group as well as setting Cmd,
            // since the base default is the behavior group.
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = (uint)MouseEvents.MOUSE_DOWN;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MouseUpAttribute : EventAttribute
    {
        public MouseUpAttribute(string target) : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = (uint)MouseEvents.MOUSE_UP;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MouseClickAttribute : EventAttribute
    {
        public MouseClickAttribute(string target) : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = (uint)MouseEvents.MOUSE_CLICK;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MouseDblClickAttribute : EventAttribute
    {
        public MouseDblClickAttribute(string target) : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            Cmd = (uint)MouseEvents.MOUSE_DCLICK;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class DropAttribute : EventAttribute
    {
        public DropAttribute(string target) : base(target)
        {
            Code = (uint)EventGroups.HANDLE_MOUSE;
            // Drop is grouped with the mouse events, not the behavior ones.
            Cmd = (uint)MouseEvents.DROP;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class KeyDownAttribute : EventAttribute
    {
        public KeyDownAttribute(string target) : base(target)
        {
            // Key attributes likewise set the key group alongside the command.
            Code = (uint)EventGroups.HANDLE_KEY;
            Cmd = (uint)KeyEvents.KEY_DOWN;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class KeyUpAttribute : EventAttribute
    {
        public KeyUpAttribute(string target) : base(target)
        {
            Code = (uint)EventGroups.HANDLE_KEY;
            Cmd = (uint)KeyEvents.KEY_UP;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class KeyCharAttribute : EventAttribute
    {
        public KeyCharAttribute(string target) : base(target)
        {
            Code = (uint)EventGroups.HANDLE_KEY;
            Cmd = (uint)KeyEvents.KEY_CHAR;
        }
    }
}
