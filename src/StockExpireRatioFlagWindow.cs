/*
 * Edits expiry ratio flags and a shared advance-day value. Load reads the advance day and binds
 * the flag rows, and new rows are cloned from a template. Save turns each row marked changed into
 * an add or edit entry, stages the list and runs expire_ratio_flags_edit, whose returned rows are
 * errors.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 效期管理，到期比例标记
    /// </summary>
    [Window(View = "stock/stock_expire/stock_expire_ratio_flag.html",
    Title = "到期比例标记",
    Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZE,
    Width = 1000,
    Height = 580)]
    public partial class StockExpireRatioFlagWindow : BaseWindow<object>
    {
        /// <summary>
        /// Advance day as loaded, compared on save to decide whether every row must be rewritten.
        /// </summary>
        private int advanceDay = 0;

        public StockExpireRatioFlagWindow()
        { }

        #region 事件处理

        protected override void OnLoad()
        {
            //1.查询并绑定全局配置   
            Row rAdvanceDay = DB.Row("expire_ratio_flag_advance_day_get");
            // With no stored row the field shows 0 and advanceDay stays 0.
            if(rAdvanceDay == null)
            {
                Q("#advance_day").SetValue(0);
            }
            else
            {
                Q("#advance_day").SetValue(rAdvanceDay["advance_day"]);
                advanceDay = rAdvanceDay["advance_day"].ToInteger();
            }

            Q("#flag_list").DbBind("cfg_expire_ratio_flags_get");
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            // A cloned row has no rec_id, so save sends it as an add; marking the list changed
            // stops save from closing early, and colors start as white background and black text.
            Element nr = Q("#flag_list_temp > tr").Clone();
            Q("#flag_list").Append(nr).SetAttr("changed", string.Empty);
            nr.Field("bg_color").SetValue("#ffffff");
            nr.Field("font_color").SetValue("#000000");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if(!Validate())
            {
                return;
            }

            Element flagList = Q("#flag_list");

            int newAdvanceDay = Q("#advance_day").IntegerValue;
            // advance_day is written into every row's data, so a new value marks all data rows
            // changed; changing 3 to 5 rewrites every flag, not just edited ones.
            if(advanceDay != newAdvanceDay)
            {
                flagList.SetAttr("changed", string.Empty);
                flagList.ForEach(e => {
                    e.SetAttr("changed", string.Empty);
                }, "tr:not(.header)");
            }

            // With nothing changed the dialog ends with 1 without touching the database.
            if(!flagList.AttrExists("changed"))
            {
                EndDialog(1);
                return;
            }

            List<object> tempArr = new List<object>();
            flagList.ForEach(e =>
            {
                int flag_id = e.AttrInt("rec_id");
                Dictionary<string, object> inputs = e.Inputs("[field]:not([not_update]):not([not_insert])");
                decimal min_ratio = e.Field("min_ratio").DecimalValue;
                decimal max_ratio = e.Field("max_ratio").DecimalValue;
                inputs["advance_day"] = newAdvanceDay;
                inputs["min_ratio"] = min_ratio;
                inputs["max_ratio"] = max_ratio;
				inputs["is_disabled"] = e.Field("is_disabled").IntegerValue;
                // Entries are [id, params, action]: rec_id 0 becomes [0, params, 1] for add,
                // rec_id 12 becomes [12, params, 2] for edit.
                if (flag_id == 0)
                {
                    tempArr.Add(new object[] { 0, ToQueryParam(inputs), 1 });//1是add
                }
                else
                {
                    tempArr.Add(new object[] { flag_id, ToQueryParam(inputs), 2 });//2是edit
                }
            }, "tr[changed]:not(.header)");

            DB.Exec("sys_import_tmp", JSON.Stringify(tempArr));
            // The edit procedure takes no arguments, so the list staged on the line above is its
            // only input.
            RowSet rs = DB.Rows("expire_ratio_flags_edit");

            // Returned rows are shown by flag name and reason, and the dialog stays open.
            if (rs.Count > 0)
            {
                ErrorListParams p = new ErrorListParams();
                p.Title = "编辑到期比例标记失败";
                p.Head = new TupleList(){
                    {"flag_name","标记名字"},
                    {"message","错误原因"}
                };
                p.Rows = rs;
                DoModal<ErrorListWindow, ErrorListParams>(null, p);
            }
            else
            {
                Alert("保存成功！");
                // Both cached flag queries are dropped so later reads pick up the saved flags.
                Cache.RemoveSQL(@"cfg_expire_ratio_flags_style");
                Cache.RemoveSQL(@"cfg_expire_ratio_get_range");
                EndDialog(1);
            }
        }

        [EditValueChanged("[field='min_ratio']")]
        void OnEditMinRatioChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // When an edit in the window reports an invalid min_ratio, this row's value is reset
            // to 0 and the user is alerted.
            if(Q("edit[field='min_ratio'][invalid]") != null)
            {
                tr.Field("min_ratio").SetValue(0);//将非法的比例置0
                Alert("请输入有效数据！");
                return;
            }
        }

        [EditValueChanged("[field='max_ratio']")]
        void OnEditMaxRatioChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            if(Q("edit[field='max_ratio'][invalid]") != null)
            {
                tr.Field("max_ratio").SetValue(0);//将非法的比例置0
                Alert("请输入有效数据！");
                return;
            }
        }
        #endregion
    }
}
