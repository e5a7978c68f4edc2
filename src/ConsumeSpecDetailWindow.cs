/*
 * Dialog that creates a new consumable item or edits an existing one, in edit mode when args
 * carries "consumeId". In edit mode OnLoad fills the form from "consume_goods_get" and keeps the
 * loaded image URL and disabled flag in fields. It also locks the item number and its generate
 * button. The picture click handler can replace the image URL, and OnClickSave checks the form and
 * then updates or inserts with that URL passed explicitly. A successful save ends the dialog with
 * 1, and a database error keeps it open.
 */
using System.Collections.Generic;

using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;


namespace RaldeRix.Control
{
    /**
     * @Html:consume/consume_spec_detail.html
     * @Title:添加耗材品
     */
    [Window(View = "consume/consume_spec_detail.html"
    , Title = "添加耗材品"
    , Style = Style.WS_DLGFRAME
    , Width = 500
    , Height = 500)]
    public class ConsumeSpecDetailWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Disabled flag as loaded; OnClickSave compares the current checkbox against it so the
        /// stock lookup runs only when the user has changed the flag.
        /// </summary>
        private bool gIsDisabled = false;
        /// <summary>
        /// Image URL sent with every save: empty for a new item, the loaded value in edit mode, or
        /// whatever was last entered through the picture click.
        /// </summary>
        private string imgUrl = string.Empty;
        protected override void OnLoad()
        {

            if (this.args != null && this.args.ContainsKey("consumeId"))
            {
                Q("#consume_detail").Bind("consume_goods_get", args["consumeId"]);
                imgUrl = Q("#consume_detail").GetData("img_url", string.Empty);
                // An existing item's number cannot be edited or regenerated, so the generate
                // button is disabled along with the field.
                Q("[field='consume_no']").SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
                Q("#btn_create").SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
                gIsDisabled = Q("[field='is_disabled']").BoolValue;
            }
        }

        [Click("#btn_create")]
        private void OnClickCreate()
        {
            // Fetches the next system number for "consume_goods" and writes the returned "name"
            // column into the number field.
            var row = DB.Row("gain_fn_sys_no_value", "consume_goods");
            Q("[field='consume_no']").SetValue(row["name"].ToString(), true);
        }

        [Click("#consume_detail picture")]
        private void OnClickPicture(Element e)
        {
            Dictionary<string, object> input_args = new Dictionary<string, object>{ { "title", "请输入图片URL：" } };
            // The same input_args dictionary carries the prompt title in; only on a result of 1 is
            // the entered text read from its "body" key, so cancelling leaves the picture and
            // imgUrl unchanged.
            var su = this.DoModal<TextInputWindow, Dictionary<string, object>>(null, input_args, null);
            if (su == 1)
            {
                ImageService.SetElement(e, input_args["body"].ToString());
                imgUrl = input_args["body"].ToString();
                Q("[field='img_url']").SetData("img_url", imgUrl);
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Checks run in order and stop at the first failure, so empty fields are reported
            // before the invalid-number checks below.
            if (string.IsNullOrEmpty(Q("[field='consume_no']").StringValue))
            {
                Alert("耗材品编号不能为空");
                return;
            }
            if (string.IsNullOrEmpty(Q("[field='consume_name']").StringValue))
            {
                Alert("耗材品名称不能为空");
                return;
            }
            if (string.IsNullOrEmpty(Q("[field='price']").StringValue))
            {
                Alert("耗材品价格不能为空");
                return;
            }
            if (string.IsNullOrEmpty(Q("[field='unit_ratio']").StringValue))
            {
                Alert("耗材品箱规不能为空");
                return;
            }
            // A price edit carrying the "invalid" attribute is treated as not holding a valid
            // number.
            if (Q("#consume_detail").Q("edit[field='price'][invalid]") != null)
            {
                Alert("价格录入的不是有效数字");
                return;
            }
            if (Q("#consume_detail").Q("edit[field='unit_ratio'][invalid]") != null)
            {
                Alert("每箱数量录入的不是有效数字");
                return;
            }
            try
            {
                if (this.args.ContainsKey("consumeId"))
                {
                    var is_disabled = Q("[field='is_disabled']").BoolValue;
                    // The stock lookup only blocks a change to disabled with stock_num above 0,
                    // e.g. stock 3 and the box newly checked gives the alert and nothing is saved;
                    // re-enabling is never blocked.
                    if (is_disabled != gIsDisabled)
                    {
                        var stock_num_row = DB.Row("consume_stock_spec_get_stocknum_by_consume_id", args["consumeId"]);
                        if (stock_num_row != null && stock_num_row["stock_num"].ToDecimal() > 0 && is_disabled)
                        {
                            Alert("该耗材品有库存，不能停用");
                            return;
                        }
                    }
                    // imgUrl holds the loaded picture unless a new one was chosen in this dialog.
                    Q("#consume_detail").DbUpdate("consume_goods_update", new Dictionary<string, object>() { { "consume_id", args["consumeId"] }, { "img_url", imgUrl} });
                }
                else
                {
                    // New item: the form values plus the current image URL, which stays empty if
                    // no picture was entered.
                    Q("#consume_detail").DbInsert("consume_goods_insert", new Dictionary<string, object>(){ { "img_url", imgUrl } });
                }
            }
            catch (DbException ex)
            {
                // A failure on the unique key UX_consume_goods_no is shown as a duplicate-number
                // message. Focus then returns to the number field and the dialog stays open for
                // correction.
                this.ShowException(ex, new Dictionary<string, string>(){
                    {"UX_consume_goods_no","耗材品编号已经存在!"}
                });
                Q("[field='consume_no']").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
                return;
            }
            this.Alert("保存成功！");
            this.EndDialog(1);
        }
    }
}
