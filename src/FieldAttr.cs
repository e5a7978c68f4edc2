/*
 * Holds the description of one field: its name, its value, how to show the value, and either a CSS
 * name or a change callback. The display is set either by a Format string or by a FormatMap of
 * value/label pairs; each constructor sets exactly one of the two. The first two constructors set
 * CssName and leave ValueChanged null and Disabled false. The last two set the callback, Disabled
 * and WithAttr, and leave CssName null.
 */
using System;
using System.Collections.Generic;
using Htmlayout;

namespace RaldeRix.Control
{
    class FieldAttr
    {
        public String Name;
        public Object Value;
        public String CssName;
        public string Format;
        public List<KeyValuePair<object, string>> FormatMap;
        public Action<Object, Element> ValueChanged;
        public Boolean Disabled;
        public string WithAttr;

        public FieldAttr(string name, Object val, String cssName, string format)
        {
            this.Name = name;
            this.Value = val;
            this.CssName = cssName;
            this.Format = format;
        }

        public FieldAttr(string name, Object val, String cssName, List<KeyValuePair<object, string>> formatMap)
        {
            this.Name = name;
            this.Value = val;
            this.CssName = cssName;
            this.FormatMap = formatMap;
        }

        /// <summary>
        /// disabled and withAttr default to false and null, so callers passing a callback may leave
        /// them out.
        /// </summary>
        public FieldAttr(string name, Object val, Action<Object, Element> valueChanged, string format, Boolean disabled = false, string withAttr = null)
        {
            this.Name = name;
            this.Value = val;
            this.Format = format;
            this.ValueChanged = valueChanged;
            this.Disabled = disabled;
            this.WithAttr = withAttr;
        }
        public FieldAttr(string name, Object val, Action<Object, Element> valueChanged, List<KeyValuePair<object, string>> formatMap, Boolean disabled = false, string withAttr = null)
        {
            this.Name = name;
            this.Value = val;
            this.FormatMap = formatMap;
            this.ValueChanged = valueChanged;
            this.Disabled = disabled;
            this.WithAttr = withAttr;
        }
    }
}
