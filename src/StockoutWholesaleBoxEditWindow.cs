/*
 * Create or edit dialog for one wholesale picking box, where args is the box rec_id and 0 means
 * new. On load an existing box is bound into #box_info; for a new box the #disabled control is
 * hidden and the title changed. Save updates or inserts accordingly and ends with 1. The caller
 * treats that 1 as the signal to refresh.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;
namespace RaldeRix.Control
{
    [WindowAttribute(
        View = "stock_out/stockout_sales/wholesale_box_edit.html",
        Title = "拣货筐编辑", Width = 320, Height = 220,
        Style = Style.WS_DLGFRAME)]
    class StockoutWholesaleBoxEditWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            if (args.ToBool())
            {
                Q("#box_info").DbBind("stockout_wholesale_box_get", args);
            }
            else
            {
                Q("#disabled").SetStyleAttr("display", "none");
                this.SetTitle("新建拣货筐");
            }
        }

        private void UnLoad()
        {
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            int recId = args;
            try
            {
                if (recId.ToBool())
                {
                    //修改
                    Q("#box_info").DbUpdate("stockout_wholesale_box_update", recId);
                }
                else
                {
                    //添加
                    Q("#box_info").DbInsert("stockout_wholesale_box_insert");
                }
            }
            catch (DbException ex)
            {
                // A database error naming the unique box-number index is shown as the
                // duplicate-number message, and the dialog stays open for correction.
                ShowException(ex, new Dictionary<string, string>() { 
                    { "IX_stockout_wholesales_box_no", "拣货筐编号不能重复" }
                });
                return;
            }
            this.EndDialog(1);
        }

    }
}
