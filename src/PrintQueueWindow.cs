/*
 * Builds a print queue view from the queue layout in the window arguments, with one column per
 * queue of bill types, and fills every column with one entry per bill for each order of the batch.
 * Shorter columns are padded so the entries of the same order line up across columns. After
 * filling, the view scrolls to the topmost entry without the printed attribute. Entries carry
 * type, order_id and printed attributes. The mark handlers write print status to the database per
 * bill type from those attributes, and the print handler passes one selected entry to the parent
 * window's print methods.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/print_queue.html", Title = "打印队列", Style = Style.WS_CAPTION | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME | Style.WS_OVERLAPPEDWINDOW, Width = 1024, Height = 768)]
    class PrintQueueWindow : BaseWindow<Dictionary<String, Object>>
    {
        public PrintQueueWindow()
        {
        }

        protected override void OnLoad()
        {
            // The first div under .temp is the template cloned for each queue column.
            var tmplate = Q(".temp > div");
            var tmplQueues = Q("#queues");

            List<Element> eachQueues = new List<Element>();

            int k = 1;

            // Each inner list is one queue, holding bill type ids in display order.
            List<List<int>> queues = (List<List<int>>)args["queues"];

            // k is the 1-based queue position, stored as the pos attribute and used in the printer
            // config key.
            foreach (var queue in queues)
            {
                // The label names at most the first three bill types, joined with "+", for example
                // send bill then logistics gives "发货单+物流单".
                int cnt = queue.Count;
                string label = IdToBillName(queue[0]);
                if (cnt > 1)
                    label += "+" + IdToBillName(queue[1]);
                if (cnt > 2)
                    label += "+" + IdToBillName(queue[2]);

                var eachQueue = tmplate.Clone().SetAttr("pos", k);
                eachQueue.Q("span").SetText(label);

                tmplQueues.Append(eachQueue);

                // The printer choice is remembered per plan and queue position under
                // print_queue_<planId>_<pos>, the same key OnPrinterChange writes.
                var pId = LDB.Cfg["print_queue_" + args["planId"] + "_" + k];
                eachQueue.Q("widget").SetValue(pId);

                // eachQueues is indexed like queues, so eachQueues[j] is the column for queues[j].
                eachQueues.Add(eachQueue.Q(".queue"));

                k++;
            }

            Element tmplOrder = new Element("div");

            RowSet orders = DB.Rows("stockout_order_by_batch_no", args["batchNO"]);

            // The last pick list number is kept across orders, so one pick list entry is added
            // only when the number changes from the one seen before.
            String lastPickListNo = string.Empty;

            foreach (dynamic order in orders)
            {
                // queueCounts holds how many entries this order added to each column, and
                // maxQueueCount holds the largest of them, used below for padding.
                int[] queueCounts = new int[3];

                int maxQueueCount = 0;

                for (int j = 0; j < queues.Count; j++)
                {
                    int queueCnt = 0;
                    foreach (var queue in queues[j])
                    {
                        // A pick list is added once per pick list number, not once per order;
                        // later orders with the same number add nothing to this column.
                        if ((int)queue == PrintDefine.PRINT_ORDER_MASK_PICK_LIST)
                        {
                            String pickListNo = order["picklist_no"];

                            if (pickListNo != lastPickListNo)
                            {
                                lastPickListNo = pickListNo;

                                var cPl = tmplOrder.Clone().SetAttr("type", PrintDefine.PRINT_ORDER_MASK_PICK_LIST)
                                    .SetAttr("order_id", order["stockout_id"]);

                                if (order["picklist_print_status"] == PrintDefine.PRINTED)
                                    cPl.SetAttr("printed");

                                cPl.SetText("分拣单:" + lastPickListNo);

                                eachQueues[j].Append(cPl);

                                queueCnt++;
                            }
                        }
                        else
                        {
                            // Send bill and logistics entries are added once per order, with the
                            // source order number as the text.
                            var cUnPl = tmplOrder.Clone().SetAttr("type", queue)
                                .SetAttr("order_id", order["stockout_id"]);

                            switch ((int)queue)
                            {
                                case PrintDefine.PRINT_ORDER_MASK_SEND_BILL:

                                    if (order["sendbill_print_status"] == PrintDefine.PRINTED)
                                        cUnPl.SetAttr("printed");

                                    cUnPl.SetText("发货单:" + order["src_order_no"]);

                                    eachQueues[j].Append(cUnPl);

                                    break;
                                case PrintDefine.PRINT_ORDER_MASK_LOGISTICS:

                                    if (order["logistics_print_status"] == PrintDefine.PRINTED)
                                        cUnPl.SetAttr("printed");

                                    cUnPl.SetText("物流单:" + order["src_order_no"]);

                                    eachQueues[j].Append(cUnPl);
                                    break;
                            }
                            // The count is raised for every non-pick-list type, even one not
                            // matched by the switch, which then adds padding without an entry.
                            queueCnt++;
                        }
                    }

                    queueCounts[j] = queueCnt;
                    if (queueCnt > maxQueueCount)
                        maxQueueCount = queueCnt;
                }

                // Padding keeps rows aligned: with queues [pick list] and [send bill, logistics],
                // an order whose pick list was already shown adds 0 and 2 entries, so column 0
                // gets 2 space divs.
                for (int j = 0; j < queues.Count; j++)
                {
                    for (int cc = queueCounts[j]; cc < maxQueueCount; cc++)
                    {
                        eachQueues[j].Append(tmplOrder.Clone().SetAttr("space"));
                    }
                }
            }

            // Index is the child's position in its column, and since rows are padded, equal
            // indexes mean the same visual row; the strict less-than keeps the earliest column on
            // ties.
            int minIdx = 100000;
            Element firstUnPrintEle = null;

            // 滚到第一个未打印
            foreach (var elem in eachQueues)
            {
                Element child;
                if ((child = elem.Q(":root > div:not([printed])")) != null)
                {
                    int idx = child.Index;

                    if (idx < minIdx)
                    {
                        minIdx = idx;
                        firstUnPrintEle = child;
                    }
                }
            }

            if (firstUnPrintEle != null)
                firstUnPrintEle.ScrollToView(false);
        }

        protected override void OnUnload()
        {
        }

        [SelectChanged("#queues widget.printers")]
        void OnPrinterChange(Element e)
        {
            // The pos attribute of the enclosing queue gives the 1-based position used in the
            // config key.
            int queue = e.SelectParent("[pos]").AttrInt("pos");
            LDB.Cfg["print_queue_" + args["planId"] + "_" + queue] = e.GetValue();
        }

        [Click("#btn_mark_printed")]
        void OnMarkPrinted()
        {
            // Each pass handles one bill type: the first unprinted checked entry fixes the type,
            // and only checked entries of that type are collected. Marking them printed excludes
            // them from the next pass, so up to three types are handled in turn. The alert shows
            // only when the first pass finds nothing.
            for (int pass = 0; pass < 3; pass++)
            {
                List<long> lsIds = new List<long>();
                int type = 0;

                Q("#queues").ForEach(delegate (Element element)
                {
                    if (element.AttrExists("printed"))
                        return;
                    if (type == 0)
                    {
                        type = element.AttrInt("type");
                    }
                    else if (type != element.AttrInt("type"))
                    {
                        return;
                    }
                    lsIds.Add(element.AttrLong("order_id"));
                }, "div:checked[type]");

                if (lsIds.Count == 0)
                {
                    if (pass == 0)
                        Alert("请选择未打印单据", false);
                    return;
                }

                String aryIds = DB.ImportArray(lsIds);

                // The same status value is passed for all three bill kinds, and the mask tells the
                // query which bill type the ids refer to.
                DB.Exec("stockout_order_print_set", new Dictionary<string, object>{
                    { "ids", aryIds },
                    { "mask", type },
                    { "sendbill_status", PrintDefine.PRINTED },
                    { "logistics_status", PrintDefine.PRINTED },
                    { "picklist_status", PrintDefine.PRINTED }
                });

                // The same type filter as the first loop is used, so only the entries just written
                // are marked in the view.
                Q("#queues").ForEach(delegate (Element element)
                {
                    if (element.AttrExists("printed"))
                        return;
                    if (type == element.AttrInt("type"))
                    {
                        element.SetAttr("printed");
                    }
                }, "div:checked[type]");
            }
        }

        [Click("#btn_mark_unprinted")]
        void OnMarkUnprinted()
        {
            // This mirrors OnMarkPrinted, but only checked entries already marked printed are
            // collected. Removing the attribute after each pass takes them out of the selector, so
            // the next pass picks the next type.
            for (int pass = 0; pass < 3; pass++)
            {
                List<long> lsIds = new List<long>();
                int type = 0;

                Q("#queues").ForEach(delegate (Element element)
                {
                    if (type == 0)
                    {
                        type = element.AttrInt("type");
                    }
                    else if (type != element.AttrInt("type"))
                    {
                        return;
                    }
                    lsIds.Add(element.AttrLong("order_id"));
                }, "div:checked[type][printed]");
                
                if (lsIds.Count == 0)
                {
                    if (pass == 0)
                        Alert("请选择已打印单据", false);
                    return;
                }

                String aryIds = DB.ImportArray(lsIds);

                DB.Exec("stockout_order_print_set", new Dictionary<string, object>{
                    { "ids", aryIds },
                    { "mask", type },
                    { "sendbill_status", PrintDefine.UNPRINT },
                    { "logistics_status", PrintDefine.UNPRINT },
                    { "picklist_status", PrintDefine.UNPRINT }
                });

                Q("#queues").ForEach(delegate (Element element)
                {
                    if (type == element.AttrInt("type"))
                    {
                        element.RemoveAttr("printed");
                    }
                }, "div:checked[type][printed]");
            }
        }

        [Click("#btn_print_selected")]
        void OnPrintSelectedOrder()
        {
            // The first checked entry is the one printed; the count below stops with an alert when
            // more than one is checked.
            Element order = Q("#queues div:checked[type]");

            if(order == null)
            {
                Alert("请选择未打印单据", false);
                return;
            }

            int selectCnt = 0;

            Q("#queues").ForEach(delegate (Element element)
            {
                selectCnt++;
                if (selectCnt > 1)
                    throw new AlertException("只能选择一个单据");
            }, "div:checked[type]");
            
            // The parent print window passed in the arguments does the printing, and this window
            // is passed to it as the third argument.
            StockSalesPrintWindow printWin = (StockSalesPrintWindow)args["parent"];

            int type = order.AttrInt("type");

            // A pick list entry prints the whole pick list: every order sharing it with the
            // entry's order is looked up and passed together.
            if(type == PrintDefine.PRINT_ORDER_MASK_PICK_LIST)
            {
                RowSet rows = DB.Rows("stockout_order_query_same_picklist", order.AttrInt("order_id"));

                List<long> orders = new List<long>();

                foreach (Row row in rows)
                {
                    orders.Add(row["stockout_id"].ToLong());
                }
                
                printWin.PrintPicklist(new SelectOrders { orders = orders, logistics = 0 }, true, this);
            }
            else
            {
                // Send bills and logistics bills print only the entry's own order, and only
                // logistics printing passes the logisticsId argument.
                List<long> orders = new List<long>() { order.AttrInt("order_id") };

                if (type == PrintDefine.PRINT_ORDER_MASK_SEND_BILL)
                    printWin.PrintSendBill(new SelectOrders { orders = orders, logistics = 0 }, true, this);
                else if (type == PrintDefine.PRINT_ORDER_MASK_LOGISTICS)
                    printWin.PrintLogistics(new SelectOrders { orders = orders, logistics = (int)args["logisticsId"] }, true, this);
            }
        }

        /// <summary>
        /// Maps a bill type id to its display name, returning an empty string for an unknown id.
        /// </summary>
        string IdToBillName(int id)
        {
            switch (id)
            {
                case PrintDefine.PRINT_ORDER_MASK_SEND_BILL:
                    return "发货单";
                case PrintDefine.PRINT_ORDER_MASK_LOGISTICS:
                    return "物流单";
                case PrintDefine.PRINT_ORDER_MASK_PICK_LIST:
                    return "分拣单";
                default:
                    return string.Empty;
            }
        }
    }
}
