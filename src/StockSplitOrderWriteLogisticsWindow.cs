/*
 * Lets the user attach logistics numbers to the split packing records in args.orders. OnLoad
 * stages the orders, binds the table and reads the carrier's bill_type. Non-zero means numbers are
 * fetched from the carrier by Fill. Zero means they are typed in and checked by Save.
 * AllocELogisticsNO fetches a number for each empty row, stages one result per row and lists
 * failures in an ErrorListWindow, which OnUnload closes with this window.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Service;
using RaldeRix.Model;
using CommonUtil;
using System.Text.RegularExpressions;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stockout_split_order_write_logistics_no.html",
        Title = "装箱单填写物流单号",
        Style = Style.WS_THICKFRAME | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX | Style.WS_CAPTION,
        Width = 1024, Height = 768)]
    class StockSplitOrderWriteLogisticsWindow : BaseWindow<SelectOrders>
    {
        /// <summary>
        /// Set only when AllocELogisticsNO finds failures, so OnUnload can close that list too.
        /// </summary>
        private ErrorListWindow errorWin;
        protected override void OnLoad()
        {
            // Staging must come before the bind, since the query is called without arguments.
            DB.Exec("sys_import_tmp", JSON.Stringify(args.orders));
            Q("#trade_list").DbBind("stockout_split_simple_query");
            
            string name = Session.Transform("logistics_name", args.logistics);
            Q("#logisitcs_name").SetValue(name, true);
            int billType = Cache.GetItem("cfg_logistics_setting.bill_type", (int)args.logistics).ToInteger();
            //自动抢号
            if(billType != 0)
            {
                // Marks the window with an ebill attribute for the carrier-fetched mode.
                SetAttr("ebill","");
            }
            if(billType == 0)
            {
                // Index 1 is taken as the first row after the header, so fewer than two children
                // means there is no row to focus.
                int childCount = Q("#trade_list").ChildrenCount;
                if(childCount > 1)
                {
                    Element child = Q("#trade_list").Child(1);
                    if(child != null)
                    {
                        Element obj = child.Field("logistics_no");
                        // The 10 ms timer sets focus after the current load handling finishes, not
                        // during it.
                        Window.SetTimeout(() => {
                            obj.SetState(ElementState.STATE_FOCUS, 0, true);
                        }, 10);
                    }
                }
            }
        }


        protected override void OnUnload()
        {
            try
            {
                if(errorWin != null)
                {
                    errorWin.EndDialog(IDOK);
                }
            }
            catch(DbException e_)
            {
            }
            // Cleared whether or not closing the list threw.
            errorWin = null;
        }
        [Click("#btn_fill")]
        void OnClickFill()
        {
            int billType = Cache.GetItem("cfg_logistics_setting.bill_type", args.logistics).ToInteger();
            // Only the carrier-fetched mode acts here; with bill_type 0 this button does nothing.
            if(billType != 0)
            {
                AllocELogisticsNO();
                return;
            }
        }

        void AllocELogisticsNO()
        {
            var packIds = new List<long>();
            Element eleTable = Q("#trade_list");
            //获取装箱单ID集合
            eleTable.ForEach((element) => {
                if(element.Field("logistics_no").StringValue == string.Empty)
                {
                    packIds.Add(element.RecId());
                }
            }, ":root > tr:not(.header)");
            // If every row already has a number, nothing is fetched or staged and no error list
            // opens.
            if(packIds.Count == 0) return;

            var detailParams = new List<object>();
            // Second pass over the same rows: every row adds one [pack_id, message, flag] entry,
            // and the flag is 1 only for a successful fetch. For example, rows A (filled), B
            // (fetch ok) and C (fetch fails) give [A, fixed text, 0], [B, new number, 1], [C,
            // failure msg, 0].
            eleTable.ForEach((element) => {
                bool isFlag = true;
                int packId = element.GetData("pack_id", 0);
                if(!string.IsNullOrEmpty(element.Field("logistics_no").StringValue))
                {
                    isFlag = false;
                }
                else
                {
                    int stockoutId = element.GetData("stockout_id", 0);//出库单ID
                    Row row = DB.Row("sys_ext_cmd", "logistics", "multi_get_waybill", args.logistics, stockoutId, element.Field("pack_no").GetValue());
                    if(row["success"].ToBool())
                    {
                        // On success msg holds the new number, which is shown in the row at once.
                        element.Field("logistics_no").SetValue(row["msg"], true);

                        detailParams.Add(new object[] { packId, row["msg"], 1 });
                    }
                    else
                    {
                        detailParams.Add(new object[] { packId, row["msg"], 0 });
                    }
                }

                if(!isFlag)
                {
                    detailParams.Add(new object[] { packId, "该箱物流单号不为空", 0 });
                }
            }, ":root > tr:not(.header)");

            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            // Rows returned after staging count as failures and are listed by pack_no and error,
            // keyed by pack_id.
            RowSet errRowSet = DB.Rows("stockout_split_pack_order_for_logistics");
            if(errRowSet.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this,
                                 new ErrorListParams
                                 {
                                     Title = "生成物流单号失败原因",
                                     Key = "pack_id",
                                     Head = new TupleList {
                                                           {"pack_no", "装箱单号"},                                                          
                                                           { "error", "错误原因" }
                                                       },
                                     Rows = errRowSet
                                 });
            }
            // Refreshes the table so the fetched numbers are drawn.
            eleTable.Update(true);
        }

        [Click("#btn_save")]
        void OnClickSave(Element e)
        {
            int logisticsId = args.logistics;
            int billType = Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId).ToInteger();
            // In carrier-fetched mode Save closes without writing anything.
            if(billType != 0)
            {
                EndDialog();
                return;
            }
            // A null pattern means only emptiness is checked, not format.
            Regex regExp = UtilsFunction.LogisticsRegexp(logisticsId);
            List<object> detailParams = new List<object>();
            Element eleTable = Q("#trade_list");
            bool isFlag = true;
            foreach (Element row in eleTable.Rows())
            {
                string logisticsNO = row.Field("logistics_no").StringValue.Trim();
                // isFlag limits the prompt to one per save. After a yes, later empty numbers pass
                // silently and are still sent as empty strings.
                if(string.IsNullOrEmpty(logisticsNO) && isFlag)
                {
                    if(Confirm("有物流单号未填，是否继续保存？") == false) return;
                    isFlag = false;
                }

                // The first badly formatted number stops the save before anything is staged.
                if(!string.IsNullOrEmpty(logisticsNO) && regExp != null && !regExp.Match(logisticsNO).Success)
                {
                    Alert(string.Format("物流单号“{0}”格式不正确", logisticsNO));
                    return;
                }

                detailParams.Add(new object[] { row.RecId(), logisticsNO });
            }
            // Every row is sent as [record id, trimmed number], empty numbers included.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            DB.Exec("stockout_split_pack_order_fill_logistics");
            EndDialog();
        }
    }
}
