/*
 * Loads and saves the PDA print settings: the print port record, the label template and printer
 * for each logistics company, the delivery-note template and printer for each owner, and an
 * optional BarTender shop label for each shop. OnLoad reads stored queries and local config and
 * fills the form, building each row by cloning a hidden row template. For each logistics company,
 * the first cloud-print check it passes picks one of six template lists and the config key prefix.
 * LoadBartenderTemplate fills one shared option popup that LoadShopTagTemplate then uses to
 * restore saved shop labels. OnClickSave checks the input, writes config and the port record, and
 * then closes the dialog with result 1.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;

namespace RaldeRix.Control
{
    // PDA打印设置窗体
    [Window(View = "stock_out/stockout_sales/pda_print/pda_print_setting.html", Title = "PDA打印设置", Style = Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME, Width = 900, Height = 700)]
    class PdaPrintSettingWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // port_id and unique_code come from the dialog arguments and select the port record
            // bound into #port_info, which OnClickSave writes back through cfg_print_port_update.
            int port_id = args["port_id"].ToInteger();
            int unique_code = args["unique_code"].ToInteger();
            Q("#port_info").DbBind("cfg_print_port_get", port_id, unique_code);

            // 自动获取IP配置
            bool auto_get = Model.LDB.Cfg.Get("pda_print_ip_auto_get", true);
            // When the auto-IP setting is off, the readonly state is cleared so ip and port can be
            // typed in; OnClickAutoGet clears it the same way in its off branch.
            if (!auto_get)
            {
                S("#ip,#port").SetState(0, Htmlayout.ElementState.STATE_READONLY);
            }

            //打印物流信息
            Htmlayout.Element list = Q("#logistics_list");
            Htmlayout.Element template = Q("#logistics_temp > tr");
            List<Model.Row> cainiaoTemplates = new List<Model.Row>();
            List<Model.Row> logisticsCloudPrintTemplates_d = new List<Model.Row>();
            // Each template's logistics_ids list is wrapped in commas so the later
            // Contains(",id,") check matches whole ids only; e.g. "3,12" becomes ",3,12,", so the
            // id 2 gives ",2,", which does not match inside 12. Rows are changed in place, and the
            // _d list holds those same rows.
            cainiaoTemplates = Model.DB.Rows("cfg_cainiao_print_template_logistics", 0).ToList();//菜鸟打印模板
            cainiaoTemplates.ForEach(item =>
            {
                if (item["logistics_ids"].ToString() != string.Empty)
                {
                    item["logistics_ids"] = "," + item["logistics_ids"] + ",";
                }
                logisticsCloudPrintTemplates_d.Add(item);
            });
            List<Model.Row> pddTemplates = new List<Model.Row>();
            List<Model.Row> logisticsPddTemplates_d = new List<Model.Row>();
            // Same comma wrapping as above, applied to the Pinduoduo templates.
            pddTemplates = Model.DB.Rows("cfg_pdd_print_template_logistics", 0).ToList();//拼多多打印模板
            pddTemplates.ForEach(item =>
            {
                if (item["logistics_ids"].ToString() != string.Empty)
                {
                    item["logistics_ids"] = "," + item["logistics_ids"] + ",";
                }
                logisticsPddTemplates_d.Add(item);
            });
            List<Model.Row> yunjiTemplates = new List<Model.Row>();
            List<Model.Row> logisticsYunjiTemplates_d = new List<Model.Row>();
            // Same comma wrapping, applied to the Yunji templates.
            yunjiTemplates = Model.DB.Rows("cfg_yunji_print_template_logistics", 0).ToList();//云集打印模板
            yunjiTemplates.ForEach(item =>
            {
                if (item["logistics_ids"].ToString() != string.Empty)
                {
                    item["logistics_ids"] = "," + item["logistics_ids"] + ",";
                }
                logisticsYunjiTemplates_d.Add(item);
            });
            List<Model.Row> jdTemplates = new List<Model.Row>();
            List<Model.Row> logisticsJDTemplates_d = new List<Model.Row>();
            // Same comma wrapping, applied to the JD templates.
            jdTemplates = Model.DB.Rows("cfg_jd_print_template_logistics", 0).ToList();//京东打印模板
            jdTemplates.ForEach(item =>
            {
                if (item["logistics_ids"].ToString() != string.Empty)
                {
                    item["logistics_ids"] = "," + item["logistics_ids"] + ",";
                }
                logisticsJDTemplates_d.Add(item);
            });
            List<Model.Row> tikTokTemplates = new List<Model.Row>();
            List<Model.Row> logisticsTikTokTemplates_d = new List<Model.Row>();
            // Same comma wrapping, applied to the Douyin templates.
            tikTokTemplates = Model.DB.Rows("cfg_tiktok_print_template_logistics", 0).ToList();//抖音打印模板
            tikTokTemplates.ForEach(item =>
            {
                if (item["logistics_ids"].ToString() != string.Empty)
                {
                    item["logistics_ids"] = "," + item["logistics_ids"] + ",";
                }
                logisticsTikTokTemplates_d.Add(item);
            });
            // General templates get the same comma wrapping, but their option text comes from
            // title, not template_name.
            List<Model.Row> logisticsTemplates = Model.DB.Rows("cfg_print_template_logistics", 0).ToList();// 通用物流模板
            List<Model.Row> logisticsTemplates_d = new List<Model.Row>();
            logisticsTemplates.ForEach(item =>
            {
                if (item["logistics_ids"].ToString() != string.Empty)
                {
                    item["logistics_ids"] = "," + item["logistics_ids"] + ",";
                }
                logisticsTemplates_d.Add(item);
            });
            // One table row is made per logistics company, and its rec_id attribute holds
            // logistics_id, which OnClickSave reads back through RecId and AttrInt.
            Model.RowSet rows = Model.DB.Rows("cfg_logistics_list");//物流列表
            foreach (Model.Row row in rows)
            {
                Element item = template.Clone().AppendTo(list);
                item.SetAttr("rec_id", row["logistics_id"]).Q(".logistics").SetValue(row["logistics_name"]);

                Htmlayout.Element options = item.Q(".logistics_template > popup");

                int template_id = 0;
                string printer_id = string.Empty;
                //选择物流打印模板类型
                if (CloudPrint.IsCaiNiaoPrint(row["logistics_id"].ToInteger()))//菜鸟打印模板
                {
                    foreach (var cloudPrintTemplate in logisticsCloudPrintTemplates_d)
                    {
                        // A template with an empty logistics_ids is never offered here, whereas an
                        // empty owner_ids on a delivery-note template offers it to every owner.
                        if (cloudPrintTemplate["logistics_ids"].ToString() != string.Empty && cloudPrintTemplate["logistics_ids"].ToString().Contains("," + row["logistics_id"] + ","))
                        {
                            options.Append(new Htmlayout.Element("option", cloudPrintTemplate["template_name"]).SetAttr("value", cloudPrintTemplate["rec_id"]));
                        }
                    }
                    // Keys are the prefix plus the logistics id, e.g. id 7 reads
                    // cainiao_print_temp_logistics_7. The template defaults to 0 and the printer
                    // to empty when no key is stored.
                    template_id = Model.LDB.Cfg.Get("cainiao_print_temp_logistics_" + row["logistics_id"], 0);
                    printer_id = Model.LDB.Cfg.Get("cainiao_print_printer_logistics_" + row["logistics_id"], string.Empty);
                }
                else if (CloudPrint.IsPddPrint(row["logistics_id"].ToInteger()))//拼多多打印模板
                {
                    foreach (var pddPrintTemplate in logisticsPddTemplates_d)
                    {
                        if (pddPrintTemplate["logistics_ids"].ToString() != string.Empty && pddPrintTemplate["logistics_ids"].ToString().Contains("," + row["logistics_id"] + ","))
                        {
                            options.Append(new Htmlayout.Element("option", pddPrintTemplate["template_name"]).SetAttr("value", pddPrintTemplate["rec_id"]));
                        }
                    }
                    template_id = Model.LDB.Cfg.Get("pdd_print_temp_logistics_" + row["logistics_id"], 0);
                    printer_id = Model.LDB.Cfg.Get("pdd_print_printer_logistics_" + row["logistics_id"], string.Empty);
                }
                else if (CloudPrint.IsYunjiPrint(row["logistics_id"].ToInteger())) //云集打印模板
                {
                    foreach (var yunjiPrintTemplate in logisticsYunjiTemplates_d)
                    {
                        if (yunjiPrintTemplate["logistics_ids"].ToString() != string.Empty && yunjiPrintTemplate["logistics_ids"].ToString().Contains("," + row["logistics_id"] + ","))
                        {
                            options.Append(new Htmlayout.Element("option", yunjiPrintTemplate["template_name"]).SetAttr("value", yunjiPrintTemplate["rec_id"]));
                        }
                    }
                    template_id = Model.LDB.Cfg.Get("yunji_print_temp_logistics_" + row["logistics_id"], 0);
                    printer_id = Model.LDB.Cfg.Get("yunji_print_printer_logistics_" + row["logistics_id"], string.Empty);
                }
                else if (CloudPrint.IsJDPrint(row["logistics_id"].ToInteger())) //京东打印模板
                {
                    foreach (var jdPrintTemplate in logisticsJDTemplates_d)
                    {
                        if (jdPrintTemplate["logistics_ids"].ToString() != string.Empty && jdPrintTemplate["logistics_ids"].ToString().Contains("," + row["logistics_id"] + ","))
                        {
                            options.Append(new Htmlayout.Element("option", jdPrintTemplate["template_name"]).SetAttr("value", jdPrintTemplate["rec_id"]));
                        }
                    }
                    template_id = Model.LDB.Cfg.Get("jd_print_temp_logistics_" + row["logistics_id"], 0);
                    printer_id = Model.LDB.Cfg.Get("jd_print_printer_logistics_" + row["logistics_id"], string.Empty);
                }
                else if (CloudPrint.IsTikTokPrint(row["logistics_id"].ToInteger())) //抖音打印模板
                {
                    foreach (var tikTokPrintTemplate in logisticsTikTokTemplates_d)
                    {
                        if (tikTokPrintTemplate["logistics_ids"].ToString() != string.Empty && tikTokPrintTemplate["logistics_ids"].ToString().Contains("," + row["logistics_id"] + ","))
                        {
                            options.Append(new Htmlayout.Element("option", tikTokPrintTemplate["template_name"]).SetAttr("value", tikTokPrintTemplate["rec_id"]));
                        }
                    }
                    template_id = Model.LDB.Cfg.Get("tiktok_print_temp_logistics_" + row["logistics_id"], 0);
                    printer_id = Model.LDB.Cfg.Get("tiktok_print_printer_logistics_" + row["logistics_id"], string.Empty);
                }
                else //通用物流模板
                {
                    //通过模板匹配快递公司增加可选择的模板
                    foreach (var logisticsTemplate in logisticsTemplates_d)
                    {
                        if (logisticsTemplate["logistics_ids"].ToString() != string.Empty && logisticsTemplate["logistics_ids"].ToString().Contains("," + row["logistics_id"] + ","))
                        {
                            options.Append(new Htmlayout.Element("option", logisticsTemplate["title"]).SetAttr("value", logisticsTemplate["rec_id"]));
                        }
                    }
                    // General logistics use key prefixes with no platform name in front, e.g.
                    // print_temp_logistics_7.
                    template_id = Model.LDB.Cfg.Get("print_temp_logistics_" + row["logistics_id"], 0);
                    printer_id = Model.LDB.Cfg.Get("print_printer_logistics_" + row["logistics_id"], string.Empty);
                }
                // The saved template id and printer are put on the row's widgets only after every
                // matching option has been appended.
                item.Q(".logistics_template").SetValue(template_id);
                item.Q("widget.logistics_printers").SetValue(printer_id);
            }

            //打印发货单
            Htmlayout.Element list_sendbill = Q("#sendbill_list");
            Htmlayout.Element template_sendbill = Q("#sendbill_temp > tr");
            // owner_ids is wrapped in commas in the same way, for whole-id matching against owner
            // ids.
            List<Model.Row> sendbillTemplates = Model.DB.Rows("cfg_print_template_sendbill", 0).ToList();//发货单模板
            List<Model.Row> sendbillTemplates_d = new List<Model.Row>();
            sendbillTemplates.ForEach(item =>
            {
                if (item["owner_ids"].ToString() != string.Empty)
                {
                    item["owner_ids"] = "," + item["owner_ids"] + ",";
                }
                sendbillTemplates_d.Add(item);
            });
            Model.RowSet rows_sendbill = Model.DB.Rows("sys_goods_owner_list");//货主列表
            foreach (Model.Row row in rows_sendbill)
            {
                Element item = template_sendbill.Clone().AppendTo(list_sendbill);
                item.SetAttr("rec_id", row["owner_id"]).Q(".sendbill").SetValue(row["short_name"]);

                Htmlayout.Element options = item.Q(".sendbill_template>popup");

                //通过模板匹配货主增加可选择的模板
                foreach (var sendbillTemplate in sendbillTemplates_d)
                {
                    // An empty owner_ids offers the template to every owner; otherwise only listed
                    // owners get it, e.g. ",1,4," is offered to owner 4 but not to owner 14.
                    if (sendbillTemplate["owner_ids"].ToString() == string.Empty || sendbillTemplate["owner_ids"].ToString().Contains("," + row["owner_id"] + ","))
                        options.Append(new Htmlayout.Element("option", sendbillTemplate["title"]).SetAttr("value", sendbillTemplate["rec_id"]));
                }
                // These keys, print_temp_sendbill_ and print_printer_sendbill_ plus the owner id,
                // are the same ones OnClickSave writes.
                int template_id = Model.LDB.Cfg.Get("print_temp_sendbill_" + row["owner_id"], 0);
                string printer_id = Model.LDB.Cfg.Get("print_printer_sendbill_" + row["owner_id"], string.Empty);
                item.Q(".sendbill_template").SetValue(template_id);
                item.Q("widget.sendbill_printers").SetValue(printer_id);
            }

            //打印店铺快递单
            bool print_shoptag = Model.LDB.Cfg.Get("pda_print_shoptag", false);
            // Defaults when nothing is stored: shop label off, delivery note off, logistics label
            // on.
            Q("#print_shoptag").SetValue(print_shoptag);
            Q("#print_sendbill").SetValue(Model.LDB.Cfg.Get("pda_print_sendbill", false));
            Q("#print_logistics").SetValue(Model.LDB.Cfg.Get("pda_print_logistics", true));
            Q("#shoptag_printer_list").SetValue(Model.LDB.Cfg.Get("stockout_sales_label_print_printer", string.Empty));
            // Shop label rows are built only when the option is on, because building them needs
            // BarTender to supply the template list.
            if (print_shoptag)
            {
                LoadShopTagTemplate();
            }
        }

        [Click("#print_shoptag")]
        void ClickShoptag()
        {
            // Ticking builds the shop rows, and unticking empties the list, so a later tick does
            // not append to old rows.
            bool enable = Q("#print_shoptag").BoolValue;
            if (enable)
            {
                LoadShopTagTemplate();
            }
            else
            {
                Q("#shop_tag_list").ListViewClear();
            }
        }

        // 加载店铺快递单模板
        void LoadShopTagTemplate()
        {
            Element list = Q("#shop_tag_list");
            Element template = Q("#shop_tag_temp > tr");

            Model.RowSet rows = Model.DB.Rows("sys_shop_list");//获取店铺列表
            // The BarTender options are loaded before any row is added, and if BarTender cannot be
            // reached, no shop rows are made and the alert is the only feedback.
            if (LoadBartenderTemplate() == false)
            {
                return;
            }
            foreach (Model.Row row in rows)
            {
                Element item = template.Clone().AppendTo(list);
                item.SetAttr("rec_id", row["shop_id"]).Q(".shop").SetValue(row["shop_name"]);

                // The saved shop label is stored as the option text, not an index, so it is
                // matched by text against each option in the shared popup.
                string tag_name = Model.LDB.Cfg.Get("shop_tag_template_" + row["shop_id"], string.Empty);
                Element item_template = Q("#shop_tag_template>popup");
                for (int i = 0; i < item_template.Length; i++)
                {
                    if (item_template[i] != null && tag_name.Equals(item_template[i].StringValue))
                    {
                        // The matching index is used as the value; this works because
                        // LoadBartenderTemplate gives each option a value equal to its position in
                        // the popup.
                        item.Q("#shop_tag_template").SetValue(i);
                    }
                }
            }
        }

        // 连接BarTender获取快递单模板
        bool LoadBartenderTemplate()
        {
            // The BarTender application object is fetched through a dynamic script object by its
            // automation name, and a null result is treated as BarTender not being reachable.
            dynamic btApp = DynamicScriptObject.GetObject("BarTender.Application");
            if (btApp == null)
            {
                Alert("无法连接到BarTender!");
                return false;
            }

            Element template_item = Q("#shop_tag_template");
            Element options = Q("#shop_tag_template>popup");
            // The popup is emptied first so that loading again does not add duplicate options.
            options.Clear();

            dynamic formats = btApp.Formats;//设计文件夹中的b标签档集合。 
            int count = formats.Count;
            // The loop runs count+1 times: position 0 is the "无" (none) option with value 0, and
            // positions 1 to count take the titles from GetFormat(i); e.g. 3 formats give option
            // values 0, 1, 2 and 3.
            for (int i = 0; i <= count; i++)
            {
                if (i == 0)
                {
                    Element option = new Element("option", "无");
                    option.SetAttr("value", i);
                    options.Append(option);
                    continue;
                }
                dynamic format = formats.GetFormat(i);

                string title = format.Title;

                Element option1 = new Element("option", title);
                option1.SetAttr("value", i);
                options.Append(option1);
            }
            int ss = options.ChildrenCount;
            // The shared dropdown starts on the "无" (none) option until LoadShopTagTemplate sets a
            // saved match.
            template_item.SetValue(0);
            return true;
        }

        [Click("#auto_get")]
        void OnClickAutoGet()
        {
            // The auto-IP choice is written to config at once on click, not when Save is pressed.
            bool auto_get = Q("#auto_get").GetValue().ToBool();
            Model.LDB.Cfg["pda_print_ip_auto_get"] = auto_get;
            if (auto_get)
            {
                S("#ip,#port").SetState(Htmlayout.ElementState.STATE_READONLY);
                // When auto-IP is on, the local IP and the port from Utils.PortOccupancy are
                // filled in, and the fields are made readonly.
                string ip = Utils.GetLocalIp();
                int port = Utils.PortOccupancy(ip);
                Q("#ip").SetValue(ip);
                Q("#port").SetValue(port);
            }
            else
            {
                S("#ip,#port").SetState(0, Htmlayout.ElementState.STATE_READONLY);
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            bool print_sendbill = Q("#print_sendbill").GetValue().ToBool();
            bool print_logistics = Q("#print_logistics").GetValue().ToBool();

            // At least one of the logistics label and the delivery note must be on; otherwise
            // nothing is saved and the dialog stays open.
            if (print_logistics == false && print_sendbill == false)
            {
                Alert("物流单和发货单必须选一个打印");
                return;
            }
            Model.LDB.Cfg["pda_print_sendbill"] = print_sendbill;
            Model.LDB.Cfg["pda_print_logistics"] = print_logistics;
            Model.LDB.Cfg["pda_print_shoptag"] = Q("#print_shoptag").GetValue().ToBool();

            // 保存物流面单配置
            ForEach(element =>
            {
                // Both ids come from the rec_id set in OnLoad: the int form picks the key prefixes
                // through CloudPrint, and the long form is appended to them.
                long logistics_id = element.RecId();
                object template_id = element.Q("widget.logistics_template").GetValue();
                int logistics_id0 = element.AttrInt("rec_id").ToInteger();
                string templateKey = CloudPrint.GetPrintTemplateCacheKey(logistics_id0);
                string printerKey = CloudPrint.GetPrinterCacheKey(logistics_id0);
                // A null or negative template id is not written, which keeps the earlier stored
                // value; 0 is written.
                if (template_id != null && template_id.ToInteger() >= 0)
                    Model.LDB.Cfg[templateKey + logistics_id] = template_id.ToInteger();
                string printer = element.Q("widget.logistics_printers").StringValue;
                // An empty printer leaves the earlier stored printer unchanged.
                if (printer != string.Empty)
                    Model.LDB.Cfg[printerKey + logistics_id] = printer;
            }, "#logistics_list > tr:not(.header)");

            // 保存发货单配置
            ForEach(element =>
            {
                long owner_id = element.RecId();
                object template_id = element.Q("widget.sendbill_template").GetValue();
                // Same rule as for logistics: a null or negative template id is skipped, and a 0
                // id is written under the owner's key.
                if (template_id != null && template_id.ToInteger() >= 0)
                    Model.LDB.Cfg["print_temp_sendbill_" + owner_id] = template_id.ToInteger();
                string printer = element.Q("widget.sendbill_printers").StringValue;
                if (printer != string.Empty)
                    Model.LDB.Cfg["print_printer_sendbill_" + owner_id] = printer;
            }, "#sendbill_list > tr:not(.header)");

            // 保存端口配置
            string param = Window.ToQueryParam(Q("#port_info").Inputs("[field]:not([not_update]):not([not_insert])"));

            // Port checks run only after the logistics and delivery-note config is already
            // written, so a rejected port keeps those changes but skips the port record, the shop
            // labels and closing the dialog.
            if (Q("#port").IntegerValue > 65535)
            {
                Alert("端口号不能大于65535");
                return;
            }
            if (Q("#port").IntegerValue == 0)
            {
                Alert("端口号不能为0");
                return;
            }
            // param holds the #port_info inputs that have a field attribute, minus those marked
            // not_update or not_insert.
            Model.DB.Exec("cfg_print_port_update", param);

            // 保存物流单打印机
            object printShoptag = Q("#shoptag_printer_list").GetValue();
            // The shop label printer is stored as the raw widget value, under the key that OnLoad
            // reads into #shoptag_printer_list.
            Model.LDB.Cfg["stockout_sales_label_print_printer"] = printShoptag;

            // 保存店铺快递单配置
            Q("#shop_tag_list").ForEach(element =>
            {
                long shop_id = element.RecId();
                // Each shop saves the text of its selected option, which is what
                // LoadShopTagTemplate compares against on load; picking "无" (none) saves that
                // text.
                string shop_tag = element.Q("#shop_tag_template option:current").GetText();
                Model.LDB.Cfg["shop_tag_template_" + shop_id] = shop_tag;
            }, "tr:not(.header)");

            // The dialog closes with 1 only when every check above has passed and every save has
            // run.
            EndDialog(1);
        }
    }
}
