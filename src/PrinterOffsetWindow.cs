/*
 * Edits per-printer print offsets for the template whose id arrives in args. Each offset is stored
 * in LDB.Cfg under the key print_temp_offset_<template>_<printer> as JSON with left and top
 * values. OnLoad fills each #printer_list row from its key. Save writes every row back, and
 * removes the key instead when both offsets are zero.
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
    /// 打印机偏移设置
    /// </summary>
    [Window(View = "setting/print/print_offset.html", Title = "打印机偏移设置", Width = 800, Height = 400)]
    class PrinterOffsetWindow : BaseWindow<int>
    {
        /// <summary>
        /// Set in OnLoad and reused by save, so both build the same key prefix.
        /// </summary>
        private int templateId;

        public PrinterOffsetWindow()
        {

        }
        protected override void OnLoad()
        {
            templateId = this.args;
            // Example: template 5 and printer "P1" give the key "print_temp_offset_5_P1".
            String prefix = "print_temp_offset_" + templateId + "_";
            this.ForEach((Element element) => {
                Element printer = element.Field("printer");
                string offset = LDB.Cfg.Get(prefix + printer.GetValue());
                if (offset != null)
                {
                    dynamic value = JSON.Parse(offset);
                    // The printer field's next sibling receives left and the one after it receives
                    // top.
                    printer.Next().SetValue(value["left"]).Next().SetValue(value["top"]);
                }
            }, "#printer_list > div");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            String prefix = "print_temp_offset_" + templateId + "_";
            this.ForEach((Element element) =>
            {
                var v = element.Inputs();
                if (v["left_offset"].ToDecimal() == 0 && v["top_offset"].ToDecimal() == 0)
                {
                    // A 0/0 offset removes the key from the local config table instead of storing
                    // zeros, so an unset printer and a zero offset look the same on the next load.
                    LDB.Exec("delete from config where key=?",prefix + v["printer"]);
                }
                else
                {
                    LDB.Cfg[prefix + v["printer"]] = JSON.Stringify(new Dictionary<string, Object>{
                        {"left",v["left_offset"]},
                        {"top",v["top_offset"]},
                    });
                }
            }, "#printer_list > div");
            this.EndDialog(IDOK);
        }
    }


}
