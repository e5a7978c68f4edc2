using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using RaldeRix.Model;

namespace RaldeRix.Service
{
    /// <summary>
    /// Writes printed order data to the local log through an internal runtime call, one entry per
    /// Log call.
    /// </summary>
    public static class LocalLog
    {
        /// <summary>
        /// Any string of this length or more is skipped entirely rather than cut short, so very
        /// large orders or rows leave no entry.
        /// </summary>
        public const int BUFFER = 10200;

        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern void Log(string log);

        //print order 
        /// <summary>
        /// The print methods that LogPrintOrder labels (0 to 3); JD prints are logged unlabelled.
        /// </summary>
        public enum PrintPlatform
        {
            SYSTEM = 0,
            CAINIAO = 1,
            PDD = 2,
            YUNJI = 3,
            JD = 4,
        }

        public static void LogPrintOrder(PrintData orderData, int printMethod = 0)
        {
            LogPrintOrder(orderData.Order, orderData.Tables, printMethod);
        }

        public static void LogPrintOrder(IDictionary<string, object> order, IDictionary<string, IList<IDictionary<string, object>>> tables, int printMethod = 0)
        {
            // Logging only happens when the system print log setting is on.
            if (!Cache.Config.Get<bool>("open_sys_print_log_record"))
            {
                return;
            }

            StringBuilder sb = new StringBuilder();

            string print_method = string.Empty;
            string print_user = Session.Username();
            // Print methods 0 to 3 are labelled. Any other value leaves the label empty, but the
            // print account is still written.
            if (printMethod == 0)
            {
                print_method = "打印方式：系统自带打印";
            }
            else if (printMethod == 1)
            {
                print_method = "打印方式：菜鸟打印";
            }
            else if (printMethod == 2)
            {
                print_method = "打印方式：拼多多打印";
            }
            else if (printMethod == 3)
            {
                print_method = "打印方式：云集打印";
            }

            print_method += "  打印账号：" + print_user;

            sb.Append(print_method).Append("\n主单:\n").Append(fastJSON.JSON.ToJSON(order));
            if (tables.Count > 0)
            {
                sb.Append("\n明细:");
            }
            string strLog = sb.ToString();
            // The header and the order JSON are skipped together if they are too long, though the
            // detail rows are still logged one by one.
            if (strLog.Length < BUFFER)
                Log(strLog);

            foreach (var table in tables)
            {
                // Goods tables are logged one row at a time so a long table does not push a single
                // entry over BUFFER. A key containing "same_goods_order" also contains
                // "goods_order", so the first branch always handles it. Tables with a null value
                // fall to the last branch.
                if (table.Key.Contains("goods_order") && table.Value != null)
                {
                    foreach (var row in table.Value)
                    {
                        string strRow = fastJSON.JSON.ToJSON(row);
                        if (strRow.Length < BUFFER)
                            Log(strRow);
                    }
                }
                else if (table.Key.Contains("same_goods_order") && table.Value != null)
                {
                    foreach(var row in table.Value)
                    {
                        string strRow = fastJSON.JSON.ToJSON(row);
                        if (strRow.Length < BUFFER)
                            Log(strRow);
                    }
                }
                else
                {
                    string strTable = fastJSON.JSON.ToJSON(table);
                    if (strTable.Length < BUFFER)
                        Log(strTable);
                }
            }
            // A blank entry separates one printed order from the next in the log.
            Log("\n");
        }

    }
}
