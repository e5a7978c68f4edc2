/*
 * A dialog that saves a weight for a package: the entered weight, the package id and the
 * auto-consign flag kept in local config go to the batch weighing query. Any rows returned are
 * errors and are listed in an error window, and an empty result closes the dialog. The error
 * window is closed when this dialog unloads.
 */
using CommonUtil;
using Htmlayout;
using System;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stock_sales_batch_weighing.html", Title = "批量称重", Style = Style.WS_CAPTION | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME | Style.WS_OVERLAPPEDWINDOW, Width = 300, Height = 180)]
    class StockSalesBatchWeighingWindow : BaseWindow<bool>
    {
        Window errorWin;

        bool autoConsign;

        public StockSalesBatchWeighingWindow()
        {
        }

        protected override void OnLoad()
        {
            // The flag is false until it has been saved by the checkbox handler.
            this.autoConsign = LDB.Cfg.Get("stocksales_batch_weighting_autoconsign", false);
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
                errorWin.EndDialog();
        }

        [Click("#open_auto_consign")]
        void OnClickAutoConsign()
        {
            // The checkbox value is saved at once, so it applies to the next save and to later
            // openings of this window.
            this.autoConsign = (bool)Q("#open_auto_consign").GetValue();
            LDB.Cfg["stocksales_batch_weighting_autoconsign"] = this.autoConsign;
        }

        [Click("#btn_save")]
        void OnSave(Element e)
        {
            Object weightObj = Q("[field='weight']").GetValue();

            if(weightObj == null)
            {
                Alert("请填入重量!", false);
                return;
            }
            
            // The weight goes through ToDecimal and then ToString, so the query receives it as
            // text.
            weightObj = weightObj.ToDecimal();

            Object packageId = Q("[field='package_id']").GetValue();

            var rows = DB.Rows("stock_sales_batch_weighing", packageId, weightObj.ToString(), autoConsign);

            // Each returned row is one error, keyed by rec_id, with the stockout number and reason
            // shown. The dialog stays open so the errors can be read.
            if(rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "错误列表",
                    Key = "rec_id",
                    Head = new TupleList
                    {
                        { "stockout_no", "出库单号" },
                        { "error", "错误原因" }
                    },
                    Rows = rows
                });
            } else
            {
                EndDialog();
            }
        }
    }
}
