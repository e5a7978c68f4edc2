using System;
using System.Dynamic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CommonUtil
{
    /// <summary>
    /// Late-bound access to a script object of the host (an IDispatch pointer): members are
    /// called and read by name. The wrapper takes its own reference on the pointer.
    /// </summary>
    public class DynamicScriptObject : DynamicObject
    {
        private readonly object target;

        public DynamicScriptObject(IntPtr dispatch)
        {
            target = Marshal.GetObjectForIUnknown(dispatch);
        }

        /// <summary>
        /// Creates an automation object by the host's name for it ("new:Excel.Application"):
        /// null when the host cannot create it (the program is not installed).
        /// </summary>
        public static DynamicScriptObject CreateObject(string progid)
        {
            return Wrap(InternalCreateObject(progid));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        static extern IntPtr InternalCreateObject(string progid);

        /// <summary>
        /// The running automation object of that name (an outside program already started): null
        /// when it is not running.
        /// </summary>
        public static DynamicScriptObject GetObject(string progid)
        {
            return Wrap(InternalGetObject(progid));
        }

        // The object behind a dispatch pointer the host handed over (and that this releases): null for none.
        static DynamicScriptObject Wrap(IntPtr dispatch)
        {
            if (dispatch == IntPtr.Zero)
                return null;
            try
            {
                return new DynamicScriptObject(dispatch);
            }
            finally
            {
                Marshal.Release(dispatch);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        static extern IntPtr InternalGetObject(string progid);

        /// <summary>
        /// Calls a member by its name.
        /// </summary>
        public object Call(string name, params object[] args)
        {
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = target.GetType().InvokeMember(binder.Name, BindingFlags.InvokeMethod, null, target, args);
            return true;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            target.GetType().InvokeMember(binder.Name, BindingFlags.SetProperty, null, target, new[] { value });
            return true;
        }
    }
}
