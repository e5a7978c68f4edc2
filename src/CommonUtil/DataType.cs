/*
 * Null-or-empty checks for generic lists and dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using fastJSON;

namespace CommonUtil
{
    public static class ListUtils
    {
        /// <summary>
        /// Returns true for null or a count of zero; since Count is never negative, &lt;= 0 acts as
        /// == 0.
        /// </summary>
        public static bool IsNullOrEmpty<T>(List<T> list)
        {
            if (list == null || list.Count <= 0)
            {
                return true;
            }

            return false;
        }
    }

    public static class DictionaryUtils
    {
        public static bool IsNullOrEmpty<T, E>(IDictionary<T, E> dic)
        {
            if (dic == null || dic.Count <= 0)
            {
                return true;
            }

            return false;
        }
    }

}
