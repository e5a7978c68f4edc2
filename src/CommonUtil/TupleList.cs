using System;
using System.Collections.Generic;

namespace CommonUtil
{
    /// <summary>
    /// A list of pairs that a collection initializer fills: new TupleList { { "key", "caption" } }.
    /// </summary>
    public class TupleList<T1, T2> : List<Tuple<T1, T2>>
    {
        public void Add(T1 item1, T2 item2)
        {
            Add(new Tuple<T1, T2>(item1, item2));
        }
    }

    /// <summary>
    /// Pairs of field name and caption, as ErrorListParams.Head and Buttons take them; a button may
    /// carry a third item, the code of the right it needs.
    /// </summary>
    public class TupleList : List<object>
    {
        public void Add(string item1, string item2)
        {
            Add(new Tuple<string, string>(item1, item2));
        }

        public void Add(string item1, string item2, string item3)
        {
            Add(new Tuple<string, string, string>(item1, item2, item3));
        }
    }

    /// <summary>
    /// Pairs of option value and text, as Element.FillOptions takes them.
    /// </summary>
    public class OptionList : TupleList<object, object>
    {
        /// <summary>
        /// Options from a list whose items are either [value, text] pairs or plain values (the
        /// value is then its own text).
        /// </summary>
        public static OptionList FromArray(System.Collections.IEnumerable items)
        {
            var list = new OptionList();
            foreach (var item in items)
            {
                var pair = item as System.Collections.IList;
                if (pair != null && !(item is string) && pair.Count >= 2)
                    list.Add(pair[0], pair[1]);
                else
                    list.Add(item, item);
            }
            return list;
        }
    }
}
