/*
 * Loads one print template row by id and exposes its standard and custom template URLs, its
 * template id and its custom field list. The constructor reads the row and decodes the
 * custom_fields JSON. When fields remain, it sorts their key names into trade-level and
 * goods-level lists through GroupByFields. FindFieldIsInTemplate later searches the decoded field
 * list by substring. All state is set in the constructor, and the properties only return it.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    public class CloudPrintTemplate
    {
        /// <summary>
        /// Stays 0 unless the row has a template_id column with a positive value.
        /// </summary>
        int templateId;
        string userStdTemplateUrl = string.Empty;
        string userStdTemplateCustomUrl = string.Empty;
        /// <summary>
        /// Null when the row's custom_fields is empty, a bare pair of quotes, or decodes to an
        /// empty list; otherwise it holds the dictionaries decoded from the JSON.
        /// </summary>
        List<object> customFields;
        /// <summary>
        /// Filled by GroupByFields, and null whenever customFields is null.
        /// </summary>
        List<string> customTradeFields;
        List<string> customGoodsFields;

        public CloudPrintTemplate(int id) 
        {
            Row row = DB.Row("cfg_cainiao_print_template_get_one", id);
            if(row.IsNullOrEmpty())
            {
                // A missing row is reported as an AlertException, so callers never get a
                // half-built template.
                throw new AlertException("请选择打印模板");
            }
            this.userStdTemplateUrl = row["user_std_template_url"].ToString();
            this.userStdTemplateCustomUrl = row["user_std_template_custom_url"].ToString();
            // Both the literal two-character string of quotes and an empty string count as having
            // no custom fields.
            if (row["custom_fields"].ToString().Equals("\"\"") || string.IsNullOrEmpty(row["custom_fields"].ToString()))
            {
                this.customFields = null;
            }
            else {
                  this.customFields = (List<object>)JSON.Decode(row["custom_fields"].ToString());
                  // Turning an empty list into null lets every later check treat "no fields"
                  // through one null test.
                  if (customFields.Count == 0) { this.customFields = null; }
            }

            if (row.ContainsKey("template_id") && row["template_id"].ToInteger() > 0)
            {
                this.templateId = row["template_id"].ToInteger();
            }

            if (this.customFields != null) {
                // Grouping runs only when fields are present, so the trade and goods lists stay
                // null otherwise.
                this.GroupByFields();
            }
        }

        ~CloudPrintTemplate() 
        {
            this.userStdTemplateUrl = null;
            this.userStdTemplateCustomUrl = null;
            this.customFields = null;
            this.customTradeFields = null;
            this.customGoodsFields = null;
        }

        public string UserStdTemplateUrl
        {
            get { return userStdTemplateUrl; }
        }

        public int TemplateId
        {
            get { return templateId; }
        }
        public string UserStdTemplateCustomUrl
        {
            get { return userStdTemplateCustomUrl; }
        }

        public List<object> CustomFields
        {
            get { return customFields; }
        }

        public List<string> CustomTradeFields
        {
            get { return customTradeFields; }
        }

        public List<string> CustomGoodsFields
        {
            get { return customGoodsFields; }
        }

        /// <summary>
        /// Adds nothing over the constructor and throws the same AlertException when the id has no
        /// row.
        /// </summary>
        public static CloudPrintTemplate MakeCloudPrintTemplate(int id) 
        {
            CloudPrintTemplate cloudTemplate = new CloudPrintTemplate(id);
            return cloudTemplate;        
        }

        private void GroupByFields() 
        {
            // Repeats the constructor's check, so a call with no fields leaves both lists unset.
            if (this.customFields.IsNullOrEmpty())
            {
                return;
            }
            customTradeFields = new List<string>();
            customGoodsFields = new List<string>();
            //区分 trade/goods的自定义字段
            foreach(Dictionary<string,object> field in this.customFields)
            {
                if (field.ContainsKey("key_name"))
                {
                    string key_name = field["key_name"].ToString();
                    // The goods test has to run before the trade test, because every goods key
                    // also contains "_data." and would otherwise land in the trade list. For
                    // "_data.goods.detail[i].spec_no", Substring(22) yields "spec_no".
                    if (key_name.Contains("_data.goods.detail[i]") && key_name.Length > 22)
                    {
                        customGoodsFields.Add(key_name.Substring(22));
                        continue;
                    }

                    if (key_name.Contains("_data.") && key_name.Length > 6)
                    {
                        // For "_data.receiver_name", Substring(6) yields "receiver_name". Keys
                        // that match neither pattern are dropped.
                        customTradeFields.Add(key_name.Substring(6));
                        continue;
                    }
                }
                else if (field.ContainsKey("note"))
                {
                    // A field with no key_name but with a note adds the note text itself to the
                    // trade list.
                    string note = field["note"].ToString();
                    customTradeFields.Add(note);
                }
            }
        }

        public bool FindFieldIsInTemplate(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Without a custom template URL or any custom fields, no name is reported as present.
            if (string.IsNullOrEmpty(this.userStdTemplateCustomUrl) || this.customFields.IsNullOrEmpty())
            {
                return false;
            }

            foreach (Dictionary<string, object> field in this.customFields)
            {
                if (field.ContainsKey("key_name"))
                {
                    string key_name = field["key_name"].ToString();
                    // This is a substring match: the name "no" is found in a key such as
                    // "_data.logistics_no". Fields without key_name, including note-only ones, are
                    // never matched.
                    if (key_name.Contains(name))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
