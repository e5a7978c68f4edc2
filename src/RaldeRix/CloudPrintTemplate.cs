/*
 * Loads one cloud print template row by id and exposes its standard and custom template URLs,
 * template id and custom field definitions read-only. The constructor normalises custom_fields so
 * it is either null or a non-empty list, then sorts the entries into order-level and goods-level
 * field names. FindFieldIsInTemplate answers whether a name appears in any custom field key.
 */
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix
{
    public class CloudPrintTemplate
    {
        private string userStdTemplateUrl = string.Empty;
        private int templateId;
        private string userStdTemplateCustomUrl = string.Empty;
        private List<object> customFields;
        private List<string> customTradeFields;
        private List<string> customGoodsFields;

        public CloudPrintTemplate(int id)
        {
            // A null or empty row stops construction with an alert, so every built instance is
            // backed by a row.
            var printTemplate = DB.Row("cfg_cainiao_print_template_get_one", id);

            if (printTemplate.IsNullOrEmpty())
            {
                throw new Htmlayout.AlertException("请选择打印模板");
            }

            userStdTemplateUrl = printTemplate["user_std_template_url"].ToString();
            userStdTemplateCustomUrl = printTemplate["user_std_template_custom_url"].ToString();

            // Text that is empty or exactly two quote characters counts as no custom fields, as
            // does a JSON list with no entries; afterwards customFields is null or non-empty.
            if (printTemplate["custom_fields"].ToString().Equals("\"\"") ||
            string.IsNullOrEmpty(printTemplate["custom_fields"].ToString()))
            {
                customFields = null;
            }
            else
            {
                customFields = (List<object>)JSON.Decode(printTemplate["custom_fields"].ToString());
                if (customFields.Count == 0)
                {
                    customFields = null;
                }
            }
            // templateId stays 0 unless the row has a positive template_id.
            if (printTemplate.ContainsKey("template_id") && printTemplate["template_id"].ToInteger() > 0)
            {
                this.templateId = printTemplate["template_id"].ToInteger();
            }

            // With no custom fields, the trade and goods lists stay null.
            if (customFields != null)
            {
                GroupByFields();
            }
        }

        ~CloudPrintTemplate()
        {
            userStdTemplateUrl = null;
            userStdTemplateCustomUrl = null;
            customFields = null;
            customTradeFields = null;
            customGoodsFields = null;
        }

        public string UserStdTemplateUrl
        {
            get
            {
                return userStdTemplateUrl;
            }
        }

        public int TemplateId
        {
            get
            {
                return templateId;
            }
        }

        public string UserStdTemplateCustomUrl
        {
            get
            {
                return userStdTemplateCustomUrl;
            }
        }

        public List<object> CustomFields
        {
            get
            {
                return customFields;
            }
        }

        public List<string> CustomTradeFields
        {
            get
            {
                return customTradeFields;
            }
        }

        public List<string> CustomGoodsFields
        {
            get
            {
                return customGoodsFields;
            }
        }

        /// <summary>
        /// Behaves like the constructor, including the alert when the template row is missing.
        /// </summary>
        public static CloudPrintTemplate MakeCloudPrintTemplate(int id)
        {
            CloudPrintTemplate cloudPrint = new CloudPrintTemplate(id);
            return cloudPrint;
        }

        /// <summary>
        /// 按单据字段和单据明细字段将个性化区域划分在两个列表中
        /// </summary>
        private void GroupByFields()
        {
            if (customFields.IsNullOrEmpty())
            {
                return;
            }

            customTradeFields = new List<string>();
            customGoodsFields = new List<string>();

            // Entries with key_name go to the goods or trade list by their prefix; entries with
            // only a note add the note text as a trade field; key names matching neither test are
            // dropped.
            foreach (var each in customFields)
            {
                if (((Dictionary<string, object>)each).ContainsKey("key_name"))
                {
                    string key = ((Dictionary<string, object>)each)["key_name"].ToString();
                    // Goods keys are tested first because they also contain _data.; that prefix is
                    // 21 characters, so Substring(22) also drops the following dot, turning
                    // _data.goods.detail[i].spec_no into spec_no.
                    if (key.Contains("_data.goods.detail[i]") && key.Length > 22)
                    {
                        customGoodsFields.Add(key.Substring(22));
                        continue;
                    }

                    if (key.Contains("_data.") && key.Length > 6)
                    {
                        // Drops the 6-character _data. prefix, so _data.receiver_name becomes
                        // receiver_name.
                        customTradeFields.Add(key.Substring(6));
                        continue;
                    }

                }
                else if (((Dictionary<string, object>)each).ContainsKey("note"))
                {
                    var note = ((Dictionary<string, object>)each)["note"].ToString();
                    customTradeFields.Add(note);
                }
            }
        }

        /// <summary>
        /// Matches by substring, so goods is found in _data.goods.detail[i].spec_no. Entries
        /// without key_name are never searched, and without a custom template URL the result is
        /// false.
        /// </summary>
        public bool FindFieldIsInTemplate(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if (string.IsNullOrEmpty(userStdTemplateCustomUrl)|| customFields.IsNullOrEmpty())
            {
                return false;
            }

            foreach (var each in customFields)
            {
                if (((Dictionary<string, object>)each).ContainsKey("key_name"))
                {
                    string key = ((Dictionary<string, object>)each)["key_name"].ToString();
                    if (key.Contains(name))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
