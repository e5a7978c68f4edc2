/*
 * Creates or edits a goods batch in a dialog. A nonzero args is the batch id: batch number and
 * owner are locked, the record is loaded, and saving updates it. Zero means a new batch, and
 * saving inserts one. The dialog closes with result 1.
 */
using System.Windows.Forms;
using RaldeRix.Model;
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "stock/stock_batch/stock_goods_batch_edit.html", Title = "编辑批次", Width = 400, Height = 320)]
    class StockGoodsBatchNewWindow : BaseWindow<long>
    {
        protected override void OnLoad()
        {
            // A zero args leaves the fields editable and the form unbound, ready for a new batch.
            if (args != 0)
            {
                Q("[field='batch_no']").SetState(ElementState.STATE_READONLY, 0, true);
                Q("[field='owner_id']").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#batch_info").DbBind("goods_batch_get",args);
            }
        }
        protected override void OnUnload()
        { 
        }
        [Click("#btn_save")]
        private void OnClickSave()
        {
            try
            {
                if (args != 0)
                {
                    Q("#batch_info").DbUpdate("goods_batch_update",args);
                }
                else
                {
                    Q("#batch_info").DbInsert("goods_batch_insert");
                }
            }
            catch (DbException e)
            { 
                // A database error keeps the dialog open. The map pairs the UK_goods_batch_id key
                // with the message shown when a batch number repeats under one owner.
                ShowException(e,new Dictionary<string,string>(){ {"UK_goods_batch_id","同一货主批次编号不能重复"}});
                return;
            }
            EndDialog(1);
        }
    }
}
