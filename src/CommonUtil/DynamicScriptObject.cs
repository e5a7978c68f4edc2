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

        // The host's automation objects: a new one for "new:ProgId", a running one by its ProgId
        // (GetObject); null when the program is not there.
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static DynamicScriptObject CreateObject(string progid);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static DynamicScriptObject GetObject(string progid);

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
