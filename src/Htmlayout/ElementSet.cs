/*
 * Lets dynamic code call Element methods or set Element properties on every element under a fixed
 * root that matches a fixed selector. Each call finds a member of that name on Element by
 * reflection, loosens the arguments to fit, then applies it through the root's ForEach; Destroy
 * takes a separate path. Both overrides return false when no member fits.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;

namespace Htmlayout
{
    public class ElementSet : DynamicObject
    {
        private Element element;
        private string selector;

        public ElementSet(Element element, string selector)
        {
            this.element = element;
            this.selector = selector;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            if (binder == null) throw new ArgumentNullException("binder");
            result = null;

            // The first public Element method whose name matches and whose arguments fit wins, in
            // the order reflection returns them; overloads are not ranked.
            MethodInfo[] methods = typeof(Element).GetMethods();
            MethodInfo matchMethod = null;
            foreach (MethodInfo item in methods)
            {
                if (item.Name != binder.Name) continue;
                ParameterInfo[] paras = item.GetParameters();
                // A method with fewer parameters than supplied arguments can never match; one with
                // more may, since the missing ones are filled in below.
                if (paras.Length < args.Length) continue;

                matchMethod = item;
                for (int i = 0; i < args.Length; i++)
                {
                    Type pt = paras[i].ParameterType;
                    // Null fits any reference or Nullable parameter. Otherwise the argument must
                    // be an instance of the parameter type, except that an int may stand for an
                    // enum.
                    if (args[i] == null ? (pt.IsValueType && Nullable.GetUnderlyingType(pt) == null) : !pt.IsInstanceOfType(args[i]))
                    {
                        if (!pt.IsEnum || !(args[i] is int))
                        {
                            matchMethod = null;
                            break;
                        }
                    }
                }
                if (matchMethod != null)
                    break;
            }

            if (matchMethod == null) return false;

            var paraList = matchMethod.GetParameters();
            int cnt = paraList.Length;
            // Bit 1 means trailing parameters were omitted, and bit 2 means an int must become an
            // enum. With neither bit set, the caller's array is used as is.
            int flag = 0;
            if (args.Length < cnt)
            {
                flag |= 1;
            }
            for (int i = 0; i < args.Length; i++)
            {
                Type pt = paraList[i].ParameterType;
                if (pt.IsEnum && args[i] is int)
                {
                    flag |= 2;
                    break;
                }
            }

            if (flag > 0)
            {
                object[] objArgs = new object[cnt];
                Array.Copy(args, objArgs, args.Length);
                if ((flag & 2) > 0)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        Type pt = paraList[i].ParameterType;
                        if (pt.IsEnum && objArgs[i] is int)
                        {
                            objArgs[i] = Enum.ToObject(pt, (int)objArgs[i]);
                        }
                    }
                }
                if ((flag & 1) > 0)
                {
                    for (int i = args.Length; i < cnt; i++)
                    {
                        // Example: two arguments to a three-parameter method give a three-slot
                        // array whose last slot is that parameter's DefaultValue.
                        objArgs[i] = paraList[i].DefaultValue;
                    }
                }
                args = objArgs;
            }

            // Destroy ignores the arguments. The matches are gathered with FindAll first, and then
            // each one gets Destroy(true).
            if (binder.Name == "Destroy")
            {
                List<Element> ret = element.FindAll(selector);
                foreach (var e in ret)
                {
                    e.Destroy(true);
                }
            }
            else
            {
                element.ForEach((e) => {
                    matchMethod.Invoke(e, args);
                    return false;
                }, selector);
            }

            return true;
        }


        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            if (binder == null) throw new ArgumentNullException("binder");

            var type = typeof(Element);
            // The value goes to SetValue unchanged, without the int-to-enum conversion that method
            // calls get.
            PropertyInfo pi = type.GetProperty(binder.Name);
            if (pi == null) return false;

            element.ForEach((e) => {
                pi.SetValue(e, value);
                return false;
            }, selector);

            return true;
        }

    }
}
