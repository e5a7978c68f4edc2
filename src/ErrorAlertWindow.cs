/*
 * Shows either a single error message or a table of error rows passed in args, then moves focus to
 * one of two buttons. A single-row RowSet is shown as text with the list hidden, and several rows
 * are laid out in the columns given by Head. Confirm ends the dialog with 1.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "common/error_alert.html", Title = "错误提醒", Width = 600, Height = 500)]
    class ErrorAlertWindow : BaseWindow<Dictionary<String, Object>>
    {
        public ErrorAlertWindow()
        {
            
        }

        protected override void OnLoad()
        {
            int defaultButton = 0;
            if (args.ContainsKey("key"))
            {
                // The config value stored under the passed key picks the focused button: 1 focuses
                // #focus, and anything else, including the default 0, focuses #confirm.
                defaultButton = DB.Cfg.Get(args["key"].ToString(), 0);
            }
            if (args.ContainsKey("error"))
            {
                Q("#error_text").SetValue(args["error"]);
            }
            if (args.ContainsKey("Rows"))
            {
                RowSet rowSet = (RowSet)args["Rows"];
                Element list = Q("#error_list");
                // A single row's message field replaces any text set from error above.
                if (rowSet.Count == 1)
                {
                    list.SetStyleAttr("display", "none");
                    Row newRow = rowSet.CurrentRow;
                    Q("#error_text").SetValue(newRow["message"]);
                }
                else
                {
                    Q("#error_text").SetStyleAttr("display", "none");
                    list.Clear();
                    // Head lists (field, caption) pairs. Item1 names the row field and the
                    // header's hf attribute, and Item2 is the header text; the same order builds
                    // each data row.
                    TupleList head = (TupleList)args["Head"];
                    Element header = new Element("tr").SetAttr("class", "header");
                    foreach (Tuple<string, string> col in head)
                    {
                        header.Append(new Element("td", col.Item2).SetAttr("hf", col.Item1));
                    }
                    list.Append(header);

                    foreach(Row row in rowSet) {
                        Element newTr = new Element("tr");
                        foreach (Tuple<string, string> col in head)
                        {
                            string key = col.Item1;
                            Element element = new Element("td", row[key]).SetAttr("field", key);
                            newTr.Append(element);
                        }
                        list.Append(newTr);
                    }
                }
            } 
            else
            {
                // Without rows, only the error text is shown.
                Q("#error_list").SetStyleAttr("display", "none");
            }

            if (defaultButton == 1) {
                Q("#focus").SetState(ElementState.STATE_FOCUS);
            }
            else {
                Q("#confirm").SetState(ElementState.STATE_FOCUS);
            }
        }

        [Click("#confirm")]
        private void OnClickConfirm() {
            EndDialog(1);
        }
    }
}
