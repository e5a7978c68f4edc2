/*
 * Runs an HTTP server that takes PDA boxcode print requests and prints each boxcode with the
 * configured template and printer. OnLoad finds or creates a port record and makes a random
 * uniqueCode for this window, and that code goes with every port query and status update. It then
 * opens the server unless the stored open flag is false. The port status is written both to
 * #port_status and to the database: 0 closed, 5 open, 10 printing. PrintBoxcodelist checks config
 * and input, looks up the boxcode and adds a row to the history list. It then prints through
 * PrintBoxcode, GetBoxcodeData and RowsToGoodsMap, writes the log and sets the status back to 5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using RaldeRix.Model;
using CommonUtil;
using Htmlayout;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Htmlayout.Window(View = "stock/stock_barcode_print/stock_pda_boxcode_print.html", Title = "PDA箱码打印", Style = Style.WS_POPUPWINDOW, Width = 1024, Height = 768)]
    class StockPdaBoxcodePrintWindow : BaseWindow<object>
    {
        private CommonUtil.HttpServer httpServer;          // http服务器
        private string ip = string.Empty;
        private int port = 0;
        private bool autoGet = true;                      // ip和端口自动获取
        private int type = 0;                             // 端口唯一代号
        private int portId = 0;                           // 端口记录ID
        private int warehouseId = 0;                      // 仓库ID
        /// <summary>
        /// Replaced on each print by a list that holds only the current boxcode's rec_id.
        /// </summary>
        private List<long> boxcodeMap;                    // 箱码Rec_id映射
        /// <summary>
        /// Random.Next gives a non-negative int below int.MaxValue.
        /// </summary>
        private int uniqueCode = 0;                       // 唯一代号(打开窗口时生成)

        public StockPdaBoxcodePrintWindow()
        {
            
        }

        protected override void OnLoad()
        {
            autoGet = LDB.Cfg.Get("pda_print_ip_auto_get", true);

            portId = LDB.Cfg.Get("pda_boxcode_print_port_id", 0);
            type = 1;//PDA箱码打印类型

            Row item = null;
            string name = null;
            var header = string.Empty;
            Random ran = new Random();
            uniqueCode = ran.Next();

            // A saved id of 0 means there is no record yet. One is created from the local IP and a
            // free port, and the returned port_id is stored so the next load reuses it.
            if (portId == 0)
            {
                ip = Utils.GetLocalIp();
                port = Utils.PortOccupancy(ip, port);
                item = DB.Row("cfg_print_port_get_name", ip, port, type, header, uniqueCode);
                name = item["port_name"].ToString();
                LDB.Cfg["pda_boxcode_print_port_id"] = item["port_id"].ToInteger();
                portId = item["port_id"].ToInteger();
            }
            else
            {
                item = DB.Row("cfg_print_port_get", portId, uniqueCode);

                // The saved record no longer exists, so the auto-get flag is set back to true and
                // a record is created the same way as when none was saved.
                if (item == null)
                {
                    LDB.Cfg["pda_print_ip_auto_get"] = true;              // 更改为默认自动获取
                    ip = Utils.GetLocalIp();
                    port = Utils.PortOccupancy(ip, port);
                    item = DB.Row("cfg_print_port_get_name", ip, port, type, header, uniqueCode);
                    name = item["port_name"].ToString();
                    LDB.Cfg["pda_boxcode_print_port_id"] = item["port_id"].ToInteger();
                    portId = item["port_id"].ToInteger();
                }
                else
                {
                    ip = item["ip"].ToString();
                    port = item["port"].ToInteger();
                    name = item["port_name"].ToString();
                }
            }
            this.Q("#port_name").SetValue(name, true);

            // The default is true, so the server opens on load unless the user has switched it
            // off.
            bool status = LDB.Cfg.Get("cfg_pda_print_port_open", true);
            if (status)
            {
                openPort();
            }
        }

        protected override void OnUnload()
        {
            if (httpServer != null)
            {
                httpServer.Dispose();
                httpServer = null;
            }
            // Marks this window's port record as closed (0) when the window goes away.
            DB.Exec("cfg_print_port_update_status", 0, portId, uniqueCode);
        }

        /// <summary> 关闭端口 </summary>
        private void closePort()
        {
            if (httpServer != null)
            {
                httpServer.Close();
            }
            httpServer = null;
            Q("#port_status").SetValue("0", true);
            DB.Exec("cfg_print_port_update_status", 0, portId, uniqueCode);
        }

        /// <summary> 打开端口 </summary>
        private void openPort()
        {
            // Stops a second server from being created while one exists.
            if (httpServer != null)
            {
                Alert("端口已打开", false);
                return;
            }

            port = Utils.PortOccupancy(ip, port);
            // -1 means the stored port can't be used. With auto-get on, the IP and port are
            // detected again and written to the record, and the name shown is kept. With auto-get
            // off, the port stays closed.
            if (port == -1)
            {
                if (autoGet == true)                                           // 端口打开失败且是自动获取,则从新获取端口
                {
                    ip = Utils.GetLocalIp();
                    port = Utils.PortOccupancy(ip, 0);
                    string name = Q("#port_name").GetValue().ToString();

                    string sql = Window.ToQueryParam(new Dictionary<string, object> { { "ip", ip }, { "port", port }, { "port_name", name }, { "rec_id", portId } });
                    DB.Exec("cfg_print_port_update", sql);
                }
                else
                {
                    Alert("端口打开失败,请更换ip和端口后重试", false);
                    return;
                }
            }

            try
            {
                httpServer = new CommonUtil.HttpServer();
                httpServer.Open<PdaBoxcodeConnection>(port, ip, null, this);
            }
            catch (Exception)
            {
                // Clearing the field lets a later open pass the guard above.
                httpServer = null;
                Alert("打开端口失败,请更换ip和端口后重试", false);
                return;
            }
            Q("#port_status").SetValue("5", true);
            DB.Exec("cfg_print_port_update_status", 5, portId, uniqueCode);
        }

        [Click("#open_port")]
        void OnClickOpenPort()
        {
            var status = Q("#open_port").GetValue().ToBool();
            // Stored so the next OnLoad follows the same choice.
            LDB.Cfg["cfg_pda_print_port_open"] = status;
            if (status)
            {
                openPort();
            }
            else
            {
                closePort();
            }
        }

        [Click("#btn_setting")]
        private void onClickSetting()
        {
            var args = new Dictionary<string, object> { { "port_id", portId }, { "unique_code", uniqueCode } };
            int r = DoModal<PdaBoxcodePrintSettingWindow, Dictionary<string, object>>(null, args);
            if (r == 1)
            {
                //重新获取端口信息
                var item = DB.Row("cfg_print_port_get", portId, uniqueCode);

                // The server is restarted only if ip or port changed, and only if it was open. For
                // example, port 8080 becoming 8081 with the box checked closes the old server,
                // stores 8081, then reopens. openPort may still pick another port.
                if (ip != item["ip"].ToString() || port != item["port"].ToInteger())
                {
                    var status = Q("#open_port").GetValue().ToBool();

                    if (status)
                    {
                        closePort();
                    }
                    ip = item["ip"].ToString();
                    port = item["port"].ToInteger();

                    if (status)
                    {
                        openPort();
                    }
                }
                this.Q("#port_name").SetValue(item["port_name"].ToString(), true);
                // The dialog may have changed the auto-get flag, and openPort reads this field.
                autoGet = LDB.Cfg.Get("pda_print_ip_auto_get", true);
            }
        }

        /// <summary>
        /// 提示消息
        /// </summary>
        /// <param name="msg">提示消息</param>
        /// <param name="status">提示颜色</param>
        private void ShowMsg(string msg, bool status)
        {
            // Blue marks success and red marks an error.
            Q("#txt_boxcodeerror").SetValue(msg, true).SetStyleAttr("color", status ? "blue" : "red");
        }

        /// <summary> PDA箱码打印 </summary>
        public string PrintBoxcodelist(string jsonQuery)
        {
            // jsonQuery must decode to an object; the boxcode and warehouse_id keys are checked
            // below.
            var inData = (Dictionary<string, object>)JSON.Decode(jsonQuery);
            string boxcode = string.Empty;               // 箱码
            var mgs = string.Empty;                      // 错误消息
            int isMerge = 1;                             // 是否合并打印

            int printTemplate = LDB.Cfg.Get("print_template_boxcode", 0);
            string printPrinter = LDB.Cfg.Get("print_printer_boxcode", string.Empty);
            // Config is checked before input, so a missing template or printer rejects every
            // request. Each early return passes the same message back to the caller; an empty
            // return means success.
            if (printTemplate == 0)
            {
                ShowMsg("打印模板不存在，请重新设置模板", false);
                return "打印模板不存在，请重新设置模板";
            }
            if (printPrinter == string.Empty)
            {
                ShowMsg("打印机不存在，请重新设置打印机", false);
                return "打印机不存在，请重新设置打印机";
            }
            if (inData.ContainsKey("boxcode"))
            {
                boxcode = inData["boxcode"].ToString();
            }
            else
            {
                ShowMsg("请输入箱码", false);
                return "请输入箱码";
            }
            if (inData.ContainsKey("warehouse_id"))
            {
                warehouseId = inData["warehouse_id"].ToInteger();
            }
            else
            {
                ShowMsg("请输入仓库", false);
                return "请输入仓库";
            }

            // 10 marks printing in both the UI and the database.
            Q("#port_status").SetValue(10, true);                         // 端口代号改变        
            Q("#txt_boxcodeerror").SetValue(string.Empty, true);

            Row boxcode_item = null;
            Row item = null;
            try
            {
                DB.Exec("cfg_print_port_update_status", 10, portId, uniqueCode);              // 打印中
                boxcode_item = DB.Row("stock_boxcode_query", boxcode);
                item = DB.Row("cfg_print_template_get", printTemplate);
            }
            catch (DbException e)
            {
                ShowMsg(e.ToString(), false);
            }

            if (boxcode_item == null)
            {
                return "打印失败";
            }

            if (item == null)
            {
                ShowMsg("打印模板不存在，请重新设置模板", false);
                return "打印模板不存在，请重新设置模板";
            }
            // A disabled template is handled the same as a missing one.
            if (item["is_disabled"].ToInteger() == 1)
            {
                ShowMsg("打印模板不存在，请重新设置模板", false);
                return "打印模板不存在，请重新设置模板";
            }

            // 历史超过100行，则清空列表
            var box_code_list = Q("#boxcode_list");
            // The list is cleared once it has more than 100 children, so it never holds more than
            // 101 after the append.
            if (box_code_list.ChildrenCount > 100)
            {
                box_code_list.ListViewClear();
            }

            boxcodeMap = new List<long>();
            boxcodeMap.Add(boxcode_item["rec_id"].ToInteger());
            var tr_box_code = Q("#boxcode_temp >tr").Clone();
            // The row keeps its warehouse_id so the reprint menu can rebuild the request from it.
            tr_box_code.AppendTo(box_code_list).Bind(boxcode_item, string.Empty, "stock_boxcode_query", null).SetData("warehouse_id", this.warehouseId);
            // isMerge is 1, so 1 & 0x1 sets the print status field to 1.
            tr_box_code.Field("boxcode_print_status").SetValue(isMerge & 0x1);
            tr_box_code.Field("print_time").SetValue(Session.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            this.Q("#boxcode").SetValue(boxcode);

            var ret = string.Empty;
            try
            {
                // 相同箱码打印
                ret = this.PrintBoxcode(boxcodeMap, this.warehouseId, printTemplate, printPrinter);

                // A non-empty result is the error text caught in PrintBoxcode, and it is passed to
                // ChangeTrStatus with status 1.
                if (!string.IsNullOrEmpty(ret))
                {
                    mgs = mgs + ret + " ";
                    this.ChangeTrStatus(1, boxcodeMap);
                }
            }
            catch (PrintException e)
            {
                mgs = mgs + e.Message + " ";
            }

            if (mgs == string.Empty)
            {
                ShowMsg("打印完成", true);
            }
            else
            {
                ShowMsg(mgs, false);
            }

            // 删除临时表 和 打印日志插入
            DB.Exec("sys_import_tmp", JSON.Stringify(boxcodeMap));
            DB.Exec("goods_boxcode_log_insert");
            // The status goes back to 5 (open) whether the print worked or failed.
            DB.Exec("cfg_print_port_update_status", 5, portId, uniqueCode);
            Q("#port_status").SetValue(5, true);           // 打印完成恢复状态
            return mgs;
        }

        /// <summary> 打印变色 </summary>
        private void ChangeTrStatus(int status, List<long> boxocdeIds = null)
        {
            // A null list does nothing. Only status 1 changes anything: each row found by its
            // rec_id attribute gets print status 2.
            if (boxocdeIds == null)
            {
                return;
            }
            foreach (var rec_id in boxocdeIds)
            {
                var arriveRow = Q(string.Format("#boxocde_list >tr[rec_id={0}]", rec_id));
                if (arriveRow == null)
                {
                    continue;
                }
                if (status != 1)
                {
                    continue;
                }
                arriveRow.Field("boxcode_print_status").SetValue(2);
            }
        }

        /// <summary> 打印箱码 </summary> 
        private string PrintBoxcode(List<long> boxcodeIds, int warehouseId, int printTemplate, string printPrinter)
        {
            var doc = PrintTemplate.Load(printTemplate, printPrinter, false);
            // 获取打印数据
            var datalist = GetBoxcodeData(boxcodeIds, doc, warehouseId);
            try
            {
                foreach (var data in datalist)
                {
                    PrintTemplate.SimplePrint(doc, "箱码", data.Order, data.Tables, 1);
                }
            }
            catch (Exception e)
            {
                // The full exception text is returned; any non-empty string means the print
                // failed.
                return e.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Groups rows by rec_id in the order they come and numbers each group's seq from 1. For
        /// example, rec_ids 7, 7, 9 give 7 → seq 1, 2 and 9 → seq 1. goods_num is renamed to num.
        /// </summary>
        public static Dictionary<int, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
        {
            var detailInfo = new Dictionary<int, IList<IDictionary<string, object>>>();
            IList<IDictionary<string, object>> detailList;
            foreach (var row in rows)
            {
                int recId = row["rec_id"].ToInteger();
                if (!detailInfo.ContainsKey(recId))
                {
                    detailList = new List<IDictionary<string, object>>();
                    detailInfo[recId] = detailList;
                }
                else
                {
                    detailList = detailInfo[recId];
                }

                var detail = new Dictionary<string, object>(){
                    { "goods_name", row["goods_name"] }, { "spec_no", row["spec_no"] }, { "goods_no", row["goods_no"] },
                    { "brand_name", row["brand_name"] }, { "spec_name", row["spec_name"] }, { "barcode", row["barcode"] },
                    { "position_no", row["position_no"] }, { "num", row["goods_num"] },
                    { "prop1", row["prop1"] }, { "prop2", row["prop2"] }, { "prop3", row["prop3"] }, { "prop4", row["prop4"] }, { "prop5", row["prop5"] }, { "prop6", row["prop6"] }
                };
                detail["seq"] = detailList.Count + 1;
                detailList.Add(detail);
            }
            return detailInfo;
        }

        /// <summary> 获取箱码数据 </summary>
        public static List<PrintData> GetBoxcodeData(List<long> ids, PrintTemplate doc, int warehouseId = 0)
        {
            // boxcode_print_info and boxcode_goods_detail_print_get take no boxcode ids, so they
            // rely on this call loading the ids first.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            var rows = DB.Rows("boxcode_print_info");

            // With no template, the goods table is assumed to be needed.
            var hasGoodsOrders = doc != null ? doc.ContainTable("goods_orders") : true;
            Dictionary<int, IList<IDictionary<string, object>>> goodsMap = null;
            if (hasGoodsOrders)
            {
                // 获取箱码明细
                try
                {
                    var goodsRows = DB.Rows("boxcode_goods_detail_print_get", warehouseId);
                    goodsMap = RowsToGoodsMap(goodsRows);
                }
                catch (DbException)
                {
                    // A database error here returns null, not an empty list.
                    return null;
                }
            }

            var dataList = new List<PrintData>();
            IList<IDictionary<string, object>> goodsList;
            foreach (Row row in rows)
            {
                var order = row.ToDictionary();

                if (hasGoodsOrders)
                {
                    // A box with no goods rows has no key and gets an empty goods list.
                    if (!goodsMap.TryGetValue(row["rec_id"].ToInteger(), out goodsList))
                    {
                        goodsList = new List<IDictionary<string, object>>();
                    }
                    // line_num is the number of goods rows for the box; it is 0 when the template
                    // has no goods_orders table.
                    order["line_num"] = goodsList.Count;
                }
                else
                {
                    order["line_num"] = 0;
                    goodsList = new List<IDictionary<string, object>>();
                }

                // goods_orders is always present in Tables, even when its list is empty.
                dataList.Add(new PrintData()
                {
                    Order = order,
                    Tables = new Dictionary<string, IList<IDictionary<string, object>>>()
                    {
                        { "goods_orders", goodsList }
                    }
                });
            }
            return dataList;
        }

        /// <summary> 重打印 </summary>
        [Command("#mnu_reprint")]
        void mnuReprint()
        {
            // Only the checked row is reprinted; with none checked, an alert is shown.
            var selRow = Q("#boxcode_list > tr:checked");
            if (selRow == null)
            {
                Alert("选择箱码无效，请重新选择!", false);
                return;
            }

            // Rebuilds the request from the row's stored warehouse_id (0 if it has none) and its
            // boxcode. The reprint then goes through the full print path and adds a new history
            // row.
            var jsonQuery = JSON.Stringify(new Dictionary<string, object> {
                ["warehouse_id"] = selRow.GetData("warehouse_id", 0),
                ["boxcode"] = selRow.Field("boxcode").GetValue()
            });
            PrintBoxcodelist(jsonQuery);
        }
    }
}
