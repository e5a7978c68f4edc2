/*
 * Creates or edits one picking cart; the int argument is the cart id, with 0 meaning a new cart. A
 * non-zero id loads the cart into #cart_info on open, and saving then updates it. Otherwise the
 * disabled field is hidden and saving inserts a new cart. On success the dialog ends with 1, which
 * the caller uses to refresh its list.
 */
namespace RaldeRix.Control
{
    using Htmlayout;
    using System.Collections.Generic;
    using RaldeRix.Model;
    using CommonUtil;

    [Window(View = "stock_out/stockout_sales/picking_car_edit.html", Title = "拣货车编辑", Width = 320, Height = 220, Style = Style.WS_MINIMIZE | Style.WS_MINIMIZEBOX | Style.WS_DLGFRAME)]
    internal class PickingCartEditWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            if (this.args.ToBool())
            {
                this.Q("#cart_info").DbBind("picking_cart_get", new object[] { this.args });
            }
            else
            {
                // A new cart has no disabled flag to edit, so that control is hidden.
                this.Q("#disabled").SetStyleAttr("display", "none", true);
                this.SetTitle("新建拣货车");
            }
        }

        private void UnLoad()
        {
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            int pickingId = this.args;
            try
            {
                if (pickingId.ToBool())
                {
                    this.Q("#cart_info").DbUpdate("picking_cart_update", new object[] { pickingId });
                }
                else
                {
                    this.Q("#cart_info").DbInsert("picking_cart_insert", new object[0]);
                }
            }
            catch (DbException exception)
            {
                // A violation of the unique index on the cart number is shown as a readable
                // message instead of the raw error, and the dialog stays open for correction.
                this.ShowException(exception, new Dictionary<string, string> { { 
                    "IX_picking_cart_no",
                    "拣货车编号不能重复"
                 } });
                return;
            }
            this.EndDialog(1);
        }
    }
}
