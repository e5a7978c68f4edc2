using System;
using System.Dynamic;
using System.Reflection;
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

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        static extern IntPtr InternalGetObject(string progId);

        /// <summary>
        /// The running program registered as progId (its automation object), or null when it is
        /// not running.
        /// </summary>
        public static DynamicScriptObject GetObject(string progId)
        {
            var dispatch = InternalGetObject(progId);
            return dispatch == IntPtr.Zero ? null : new DynamicScriptObject(dispatch);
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
