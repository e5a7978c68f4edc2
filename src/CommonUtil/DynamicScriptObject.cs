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

        /// <summary>
        /// The automation object of a program installed on this machine, by its ProgID (e.g.
        /// "BarTender.Application"); null when no such program is registered.
        /// </summary>
        public static object GetObject(string progId)
        {
            try
            {
                Type type = Type.GetTypeFromProgID(progId, false);
                return type == null ? null : Activator.CreateInstance(type);
            }
            catch (Exception ex) when (ex is NotImplementedException || ex is COMException || ex is PlatformNotSupportedException)
            {
                // No COM activation here, or the program is not installed.
                return null;
            }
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
