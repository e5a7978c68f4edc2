/*
 * Creates or edits one print plan; args is the plan id, and 0 means a new plan. A plan's queues
 * column holds a JSON array of arrays of document type numbers, one inner array per queue. On
 * load, each stored type's .doc element from #panel is appended to the matching .queue child of
 * #queues. Save walks the queues in order, rebuilds the array, sets is_empty, and then inserts or
 * updates the plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 打印方案设置
    /// </summary>
    [Window(View = "setting/print/print_plan.html", Title = "打印方案", Width = 800, Height = 600,
        Style = Style.WS_CAPTION | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME | Style.WS_SYSMENU | Style.WS_BORDER)]
    class PrintPlanWindow : BaseWindow<int>
    {

        public PrintPlanWindow()
        {

        }

        protected override void OnLoad()
        {
            if (args != 0)
            {
                //编辑
                Row plan = DB.Row("cfg_print_plan_get", args);
                this.Q("#plan_info").Bind(plan);
                // Example: "[[1,3],[2]]" puts the documents of types 1 and 3 into the first queue
                // and type 2 into the second.
                List<Object> queues = (List<Object>) JSON.Decode((string) plan["queues"]);
                Element queues_div = this.Q("#queues");
                for (int i = 0; i < queues.Count; i++)
                {
                    // Queue i maps to the i-th child of #queues, so there must be at least as many
                    // queue elements as stored queues.
                    Element queue_div = queues_div.Child(i);
                    foreach (Object typeO in (List<Object>) queues[i])
                    {
                         queue_div.Append(this.Q(string.Format("#panel > .doc[type={0}]", typeO)), true);
                    }
                }
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }
            int is_empty = 0;
            // If no queue holds a document, saving needs confirmation and the plan is stored with
            // is_empty set to 1.
            if (this.Q("#queues .doc") == null)
            {
                if (!this.Confirm("没有打印单据,确定建立空方案?", "旺店通WMS"))
                {
                    return;
                }
                is_empty = 1;
            }
            var queues = new List<Object>();
            this.ForEach((Element element) =>
            {
                List<int> docs = new List<int>();
                element.ForEach((Element element2) =>
                {
                    docs.Add(element2.AttrInt("type", 0));
                }, ".doc");
                // Queues with no documents are dropped, so documents only in the second queue are
                // saved as [[4]] and load back into the first queue.
                if (docs.Count > 0)
                {
                    queues.Add(docs);
                }
            }, "#queues .queue");


            // Only inputs marked [field] and carrying neither not_update nor not_insert are saved.
            var plan = this.Q("#plan_info").Inputs("[field]:not([not_update]):not([not_insert])");
            plan["queues"] = JSON.Stringify(queues);
            plan["is_empty"] = is_empty;

            // A positive id updates that plan, with rec_id added to the values; otherwise a new
            // plan is inserted.
            if (args > 0)
            {
                plan["rec_id"] = args;
                DB.Exec("cfg_print_plan_update", plan);
            }
            else
            {
                DB.Exec("cfg_print_plan_insert", plan);
            }

            EndDialog(IDOK);
        }
    }
}
