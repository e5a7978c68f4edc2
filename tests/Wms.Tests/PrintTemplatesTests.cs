/*
 * Drives the print screens through scripted host sessions and checks the server calls, alerts,
 * confirms and markup that come back. Each test passes a script to Fresh. Its reply lines give the
 * answer for a named server call, and its other lines open windows and act on elements by
 * selector. A bare yes or no line sets the answer to a following confirm. The two constants are
 * shared replies: the field dictionary for the designer, and template 5, whose layout JSON sits
 * inside a string with backslash-escaped backticks. Clean is called on the output lines before any
 * assertion reads them.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Print templates (designer: load, save, export and import), print plans, the sales print
    /// plan dialog, logistics print settings, printer offsets, batch print policies and the
    /// barcode print record.
    /// </summary>
    [Collection("host")]
    public class PrintTemplatesTests
    {
        /// <summary>
        /// Two replies joined by a newline: the field group g1 and its two fields. order_no has
        /// is_nv set, and goods carries a cols list of its sub-columns.
        /// </summary>
        const string Fields = "reply dict_print_field_group_get [{`group_no`:`g1`,`title`:`Order`}]\n"
            + "reply dict_print_field_get [{`group_no`:`g1`,`title`:`Order No`,`field`:`order_no`,`dtype`:1,`transform`:``,`desc`:``,`is_nv`:1,`is_abs_only`:0,`cols`:``},"
            + "{`group_no`:`g1`,`title`:`Goods`,`field`:`goods`,`dtype`:1,`transform`:``,`desc`:``,`is_nv`:0,`is_abs_only`:0,`cols`:`[[\\`spec_no\\`,\\`SKU\\`]]`}]";
        /// <summary>
        /// Template 5 as the server returns it: a 100 by 150 page with clip 0 and one order_no node
        /// of width 50. The escaped backticks stand for quotes inside the nested JSON, which is why
        /// the save assertions look for \" around its keys.
        /// </summary>
        const string Template5 = "reply cfg_print_template_get {`rec_id`:5,`title`:`Send A`,`logistics_ids`:`1`,"
            + "`json`:`{\\`clip\\`:0,\\`width\\`:\\`100\\`,\\`height\\`:\\`150\\`,\\`nodes\\`:[{\\`field\\`:\\`order_no\\`,\\`desc\\`:\\`Order No:\\`,\\`dtype\\`:1,\\`t\\`:\\`\\`,\\`nv\\`:1,\\`text\\`:\\`Order No:\\`,\\`value\\`:\\`\\`,\\`width\\`:\\`50\\`}]}`}";

        [Fact]
        public void TemplateDesignerLoadsAStoredTemplateAndSavesItsLayoutBack()
        {
            var output = Fresh("reply cfg_print_template_list [{`rec_id`:5,`title`:`Send A`}]", Fields,
                "open PrintTemplateWindow {`type`:`sendbill`,`mask`:1,`float`:0}",
                Template5, "dblclick #template_list > tr[rec_id=5]", "show #content",
                // The page's properties are edited in the property list: its width.
                "set `#prop_list tr:nth-child(5) > td:nth-child(2)` 120",
                "set `#middle .flat_bar [field=title]` Send B", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("SERVER dict_print_field_get [\"sendbill\"]", output);
            // The stored node is laid out as a name-value sprite of its width.
            Assert.Contains("field=\"order_no\"", HostFixture.Screen(output, "<div id=\"content\""));
            Assert.Contains("style=\"width: 50mm\"", HostFixture.Screen(output, "<div id=\"content\""));
            // Single also fails if the save reached the server twice. The payload keeps the title
            // typed in the title bar, the node as it was loaded, and temp_id 5. The page width
            // becomes 120, set through the property list, in place of the stored 100, while the
            // height stays 150.
            var save = output.Single(l => l.StartsWith("SERVER cfg_print_template_update"));
            Assert.Contains("\"title\":\"Send B\"", save);
            Assert.Contains("\\\"field\\\":\\\"order_no\\\"", save);
            Assert.Contains("\\\"width\\\":\\\"50\\\"", save);
            Assert.Contains("\"temp_id\":5", save);
            Assert.Contains("\\\"width\\\":\\\"120\\\",\\\"height\\\":\\\"150\\\"", save);
        }

        [Fact]
        public void TemplateDesignerExportsTheTemplateAsBase64AndImportsItBack()
        {
            // A unique temp path keeps repeated runs from sharing the export file. The finally
            // block removes it even when an assertion fails.
            var file = Path.Combine(Path.GetTempPath(), "wms-tpl-" + Guid.NewGuid().ToString("N") + ".ptl");
            try
            {
                // The first export runs before any template is selected, so it can only alert.
                // After 5 is selected and the file name is queued for the save dialog, the second
                // export writes the file.
                var output = Fresh("reply cfg_print_template_list [{`rec_id`:5,`title`:`Send A`}]", Fields,
                    "open PrintTemplateWindow {`type`:`sendbill`,`float`:0}",
                    "menu #mnu_export",
                    "select #template_list > tr[rec_id=5]", Template5, "file " + file, "menu #mnu_export",
                    "close");
                Clean(output);
                Assert.Contains("ALERT 仓储管理系统: 请选择模板", output);
                Assert.Contains("FILE save " + file, output);
                // The file holds base64 text of the UTF-8 template JSON. Decoding it gives back
                // the layout, which starts with the clip flag of Template5.
                var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(file)));
                Assert.StartsWith("{\"clip\":0", json);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PrintPlansAreCreatedEmptyOnConfirmAndEditedWithTheirQueues()
        {
            // The first change click has no plan selected and alerts. Adding a plan with no
            // documents placed asks to confirm an empty plan, so the insert carries queues [],
            // is_empty 1 and a null pick bill size.
            var output = Fresh("open PrintPlanMgrWindow", "click #btn_chg",
                "click #btn_add", "set [field=plan_name] Plan A",
                "reply cfg_print_plan_all [{`rec_id`:3,`plan_name`:`P3`}]", "click #btn_save",
                "select #print_plan_list > tr[rec_id=3]",
                "reply cfg_print_plan_get {`rec_id`:3,`plan_name`:`P3`,`pick_bill_size`:20,`queues`:`[[1,2],[4]]`}",
                "click #btn_chg", "show #queues", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("ALERT 旺店通WMS: 请选择打印方案", output);
            Assert.Contains("CONFIRM 没有打印单据,确定建立空方案? -> yes", output);
            Assert.Contains("SERVER cfg_print_plan_insert [{\"plan_name\":\"Plan A\",\"pick_bill_size\":null,\"remark\":\"\",\"queues\":\"[]\",\"is_empty\":1}]", output);
            // The stored queues move their documents into the queue boxes, and are saved back so.
            Assert.Contains(output, l => l.Trim() == "<div class=\"queue\"><div class=\"doc\" type=\"4\">分拣单</div></div>");
            Assert.Contains(output, l => l.StartsWith("SERVER cfg_print_plan_update") && l.Contains("\"queues\":\"[[1,2],[4]]\",\"is_empty\":0,\"rec_id\":3"));
            // Two closes with result 1: one for the new empty plan and one for the edited plan 3.
            Assert.Equal(2, output.Count(l => l.StartsWith("CLOSE PrintPlanWindow 1")));
        }

        [Fact]
        public void SalesPrintPlanNeedsAPrinterPerQueueAndKeepsTheChoices()
        {
            // Print is clicked three times. With no printer on the queue row it alerts for a
            // printer. With a printer but no send bill template it alerts for that template. With
            // both templates chosen, the window closes with 1.
            var output = Fresh("reply cfg_print_template_logistics [{`rec_id`:7,`title`:`SF label`}]",
                "reply cfg_print_template_sendbill [{`rec_id`:5,`title`:`Send A`}]",
                "reply cfg_print_plan_all [{`rec_id`:33,`plan_name`:`P33`,`queues`:`[[1,2]]`,`pick_bill_size`:20}]",
                "open StockSalesPrintPlanWindow {`logisticsId`:11,`ownerId`:2}",
                "click #btn_print",
                "set `#queue_list > tr:nth-child(2) widget[printers]` Printer",
                "click #btn_print",
                "set `#temp_sendbill > widget` 5", "set `#temp_logistics > widget` 7",
                "click #btn_print");
            Clean(output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择打印机", "ALERT 仓储管理系统: 请选择发货单模板" }, output.Where(l => l.StartsWith("ALERT")));
            Assert.Contains("CLOSE StockSalesPrintPlanWindow 1", output);
            // The choices are kept per plan and logistics company.
            var again = Fresh("reply cfg_print_plan_all [{`rec_id`:33,`plan_name`:`P33`,`queues`:`[[1,2]]`,`pick_bill_size`:20}]",
                "open StockSalesPrintPlanWindow {`logisticsId`:11,`ownerId`:0}", "show #queue_list", "close");
            Assert.Contains("value=\"Printer\"", HostFixture.Screen(again, "<table id=\"queue_list\""));
        }

        [Fact]
        public void SalesPrintPlanWithAPickListPrintsWithAPickListTemplateFromTheServer()
        {
            // Queue [[4]] holds the pick list document, so the window asks for pick list templates
            // with no arguments. Once a printer is set, it alerts only for the missing pick list
            // template.
            var output = Fresh("reply cfg_print_template_picklist [{`rec_id`:8,`title`:`Pick A`}]",
                "reply cfg_print_plan_all [{`rec_id`:34,`plan_name`:`P34`,`queues`:`[[4]]`,`pick_bill_size`:20}]",
                "open StockSalesPrintPlanWindow {`logisticsId`:11,`ownerId`:2}",
                "set `#queue_list > tr:nth-child(2) widget[printers]` Printer", "click #btn_print",
                "set `#temp_picklist > widget` 8", "click #btn_print");
            Clean(output);
            Assert.Contains("SERVER cfg_print_template_picklist []", output);
            Assert.Equal(new[] { "请选择分拣单模板" }, AlertMessages(output));
            Assert.Contains("CLOSE StockSalesPrintPlanWindow 1", output);
        }

        [Fact]
        public void LogisticsPrintSettingOffersEachCarrierItsTemplatesAndRemembersThem()
        {
            // Template 7 lists carriers 21 and 3, and template 8 lists 22, so row 21 offers only
            // SF label. Row 21 gets a template and a printer, and row 22 only a printer, before
            // save closes the window with 1. The second open is answered with carrier 21 alone.
            var output = Fresh("reply cfg_print_template_logistics [{`rec_id`:7,`title`:`SF label`,`logistics_ids`:`21,3`},{`rec_id`:8,`title`:`YT label`,`logistics_ids`:`22`}]",
                "reply cfg_logistics_list [{`logistics_id`:21,`logistics_name`:`SF`},{`logistics_id`:22,`logistics_name`:`YT`}]",
                "open LogisticsPrintSetting", "show #logistics_list",
                "set `#logistics_list > tr[rec_id=21] widget.template` 7",
                "set `#logistics_list > tr[rec_id=21] widget.printers` Printer",
                "set `#logistics_list > tr[rec_id=22] widget.printers` Printer",
                "click #btn_save",
                "reply cfg_print_template_logistics [{`rec_id`:7,`title`:`SF label`,`logistics_ids`:`21`}]",
                "reply cfg_logistics_list [{`logistics_id`:21,`logistics_name`:`SF`}]",
                "open LogisticsPrintSetting", "show #logistics_list", "close");
            Clean(output);
            var first = output.First(l => l.StartsWith("<table id=\"logistics_list\""));
            Assert.Contains("<tr rec_id=\"21\"><td><input class=\"logistics\" readonly=\"\" value=\"SF\"></td><td><widget type=\"select\" class=\"template\"><popup><option value=\"7\">SF label</option></popup>", first);
            Assert.Contains("CLOSE LogisticsPrintSetting 1", output);
            // The last table is the reopened one: template 7 is the current choice of row 21, and
            // its printer is kept.
            var second = output.Last(l => l.StartsWith("<table id=\"logistics_list\""));
            Assert.Contains("<option value=\"7\" state=\"current checked\">", second);
            Assert.Contains("value=\"Printer\"", second);
        }

        [Fact]
        public void PrinterOffsetIsKeptPerTemplateAndPrinterAndZeroRemovesIt()
        {
            // Offsets 1.5 and -2 are saved for template 9 and read back on the second open. Both
            // are then set to 0 and saved. shown[0] is the row of the second open and shown[1] the
            // row of the third, where 1.5 is gone.
            var output = Fresh("open PrinterOffsetWindow 9",
                "set [field=left_offset] 1.5", "set [field=top_offset] -2", "click #btn_save",
                "open PrinterOffsetWindow 9", "show #printer_list",
                "set [field=left_offset] 0", "set [field=top_offset] 0", "click #btn_save",
                "open PrinterOffsetWindow 9", "show #printer_list", "close");
            Clean(output);
            // One row per printer of the machine, with its name.
            var shown = output.Where(l => l.Contains("field=\"left_offset\"")).ToArray();
            Assert.Contains("<input field=\"printer\" readonly=\"\" value=\"Printer\">", shown[0]);
            Assert.Contains("value=\"1.5\"", shown[0]);
            Assert.Contains("value=\"-2\"", shown[0]);
            Assert.DoesNotContain("value=\"1.5\"", shown[1]);
        }

        [Fact]
        public void BatchPolicyIsAddedWithItsConditionsAndDisabledAfterConfirm()
        {
            // The saves meet the checks in order: priority 500 is over 127, then the interval is
            // empty, then the lower batch bound 30 is above the upper 20, then a valid save
            // succeeds. The disable click with no row selected alerts. Of the two disable clicks
            // after selecting 4, the first is answered no by the queued line.
            var output = Fresh("reply cfg_print_batch_policy_query [{`rec_id`:4,`policy_no`:`P4`,`policy_name`:`Small`}]",
                "open PrintBatchPolicyWindow 0",
                "click #btn_add_policy", "set [field=policy_no] P9", "set [field=policy_name] Big",
                "set [field=policy_priority] 500", "click #btn_save",
                "set [field=policy_priority] 5", "click #btn_save",
                "set #interval_time 10", "set #bn_from 30", "set #bn_to 20", "click #btn_save",
                "set #bn_from 1", "click #btn_save",
                "click #btn_disable_policy",
                "reply cfg_print_batch_policy_query [{`rec_id`:4,`policy_no`:`P4`,`policy_name`:`Small`}]",
                "click #btn_search", "select #print_batch_list > tr[rec_id=4]",
                "no", "click #btn_disable_policy", "click #btn_disable_policy", "close");
            Clean(output);
            Assert.Equal(new[] { "ALERT 旺店通WMS: 优先级不能超过127！", "ALERT 旺店通WMS: 间隔时间不能为空", "ALERT 旺店通WMS: 批次订单数上限不能小于下限",
                "ALERT 旺店通WMS: 保存成功", "ALERT 仓储管理系统: 请选择要停用的打印批次策略", "ALERT 仓储管理系统: 停用打印批次策略成功" },
                output.Where(l => l.StartsWith("ALERT")));
            // Conditions 1, 2 and 32 of a new policy make the flag string, type 33 first.
            Assert.Contains(output, l => l.StartsWith("SERVER cfg_print_batch_policy_insert") && l.Contains("11-policy_type:0033-010000000000000000000000000000011;13-interval_time:0002-10;07-bn_from:0001-1;05-bn_to:0002-20"));
            // Only the confirmed disable reaches the server, and the selected id goes through the
            // import table first as the list [4].
            Assert.Single(output, l => l.StartsWith("SERVER cfg_print_batch_policy_disable"));
            Assert.Contains("SERVER sys_import_tmp [\"[4]\"]", output);
        }

        [Fact]
        public void BarcodePrintRecordSearchesWithItsFilters()
        {
            var output = Fresh("reply barcode_print_record_get [{`rec_id`:1,`spec_no`:`S1`,`print_num`:3}]",
                "open BarcodePrintRecordWindow", "set [qp=spec_no] S1", "click #btn_search", "close");
            Clean(output);
            // Opening the window searches once, and the search button searches again. A filter is
            // written as a two-digit key length, the key, a four-digit value length and the value,
            // so spec_no (7 characters) with S1 (2) gives 07-spec_no:0002-S1;.
            Assert.Equal(2, output.Count(l => l.StartsWith("SERVER barcode_print_record_get")));
            Assert.Contains(output, l => l.StartsWith("SERVER barcode_print_record_get [\"07-spec_no:0002-S1;"));
        }
    

        [Fact]
        public void TemplatesAreCopiedUnderANewNameAndDeletedAfterConfirm()
        {
            // The same list reply answers the open and each refresh after a change.
            var list = "reply cfg_print_template_list [{`rec_id`:5,`title`:`Send A`},{`rec_id`:6,`title`:`Send B`}]";
            // Copy sends the selected id with the name typed into the prompt. The first delete is
            // answered no and the second deletes 6. The three list calls come from the open, the
            // copy and the delete.
            var output = Fresh(list, Fields, "open PrintTemplateWindow {`type`:`sendbill`,`float`:0}",
                "select #template_list > tr[rec_id=5]", "menu #mnu_copy_temp", "set #content1 Send Copy", list, "click #btn_ok",
                "select #template_list > tr[rec_id=6]", "no", "menu #mnu_del_temp", list, "menu #mnu_del_temp", "close");
            Clean(output);
            Assert.Contains("SERVER cfg_print_template_copy [{\"rec_id\":5,\"title\":\"Send Copy\"}]", output);
            Assert.Contains("CONFIRM 确定删除此模板？ -> no", output);
            Assert.Single(output, l => l == "SERVER cfg_print_template_delete [6]");
            Assert.Equal(3, output.Count(l => l == "SERVER cfg_print_template_list [\"sendbill\"]"));
        }
    }
}
