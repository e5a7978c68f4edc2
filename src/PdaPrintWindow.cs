/*
 * Turns this workstation into a picklist print station. It registers an ip/port record through
 * cfg_print_port_* procedures, listens on a TCP port for HTTP-style requests carrying picklist_no,
 * picker_id and unique_code, and, when LAN mode is off, also receives the same fields as push
 * messages. OnLoad reads the print options and draws a random uniqueCode, then sysPort resolves
 * the port record, opens the listener and may subscribe to pushes with a keep-alive timer. Each
 * accepted connection is moved onto the UI thread, parsed and printed by PrintPicklist, answered
 * with a JSON body, and the listener is re-armed. Port status 0, 5 and 10 is written both to
 * #port_status and to the port record.
 */
namespace RaldeRix.Control
{
    using CommonUtil;
    using Htmlayout;
    using RaldeRix.Model;
    using static RaldeRix.Model.LDB;
    using RaldeRix.Service;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    [Window(View = "stock_out/stockout_sales/pda_print/pda_print.html",
        Title = "PDA打印",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
		Width = 1024,
		Height = 768)]


	class PdaPrintWindow : BaseWindow<object>
	{
        
        /// <summary>
        /// Address the listener binds. sysPort fills it from the stored port record or from the
        /// local ip, and openPort and onClickSetting can replace it.
        /// </summary>
        private String ip = string.Empty;
        /// <summary>
        /// openPort treats -1 from Utils.PortOccupancy as meaning no usable port.
        /// </summary>
        private int port = 0;
        /// <summary>
        /// When true and the port probe fails, openPort switches to the local ip and a newly probed
        /// port and writes them back to the port record instead of giving up.
        /// </summary>
        bool autoGet = true;
        /// <summary>
        /// Only read by sysPort, where it is passed to cfg_print_port_get_name; nothing in this
        /// class assigns it.
        /// </summary>
        int type = 0;
        /// <summary>
        /// These three options decide which documents PrintPicklist prints and which status columns
        /// start at 1. They are reread on load and after the settings dialog returns 1.
        /// </summary>
        bool printSendbill = true;
        bool printLogistics = true;
        bool printShoptag;
        /// <summary>
        /// Id of this station's port record; 0 means none is stored yet. It filters pushed messages
        /// and keys every cfg_print_port_* call.
        /// </summary>
        int portId = 0;
        /// <summary>
        /// Picker from the latest request. PrintStockouts uses it as the printer id for non-reprint
        /// jobs, so it must be set before PrintPicklist runs.
        /// </summary>
        private int pickerId = 0;
        /// <summary>
        /// Distinct stockout ids of the picklist being printed, in order of first appearance;
        /// rebuilt on each PrintPicklist call.
        /// </summary>
        List<long> stockoutList;
        //物流Id和订单的键值对
        Dictionary<int, List<long>> logisticsMap;
        //店铺Id和订单的键值队
        Dictionary<int, List<long>> sendbillMap;

        //按模板ID记录过的已加载模板
        Dictionary<string, PrintTemplate> templates;

        /// <summary>
        /// Null while the port is closed. openPort refuses to open again while it is set, and
        /// getTcpInfo ignores accept callbacks that arrive after it has been cleared.
        /// </summary>
        TcpListener server;
        /// <summary>
        /// Subscription handle returned by PushMessage.Advise, handed back to Unadvise on unload.
        /// </summary>
        int index = 0;

        /// <summary>
        /// 0 means no keep-alive timer is running; one is only created when pda_print_by_lan is
        /// false.
        /// </summary>
        int keepAliveTimerId = 0;
        bool disconnected = false;//记录失败状态，避免重连失败后刷屏
        /// <summary>
        /// Random per window load. Pushed messages with another code are ignored, and TCP requests
        /// with a different non-empty code are answered with success without printing.
        /// </summary>
        int uniqueCode;

        /// <summary>
        /// 页面加载方法
        /// </summary>
        protected override void OnLoad()
		{
            // The template cache must exist before any print path reaches GetDocByTemplate.
            templates = new Dictionary<string, PrintTemplate>();

            printSendbill = LDB.Cfg.Get("pda_print_sendbill", false);
            printLogistics = LDB.Cfg.Get("pda_print_logistics", true);
            printShoptag = LDB.Cfg.Get("pda_print_shoptag", false);

            Random ran = new Random();
            // A fresh code on every load, so messages and requests still carrying a previous run's
            // code no longer match.
            uniqueCode = ran.Next();

            //获取本次程序运行的唯一标识

            sysPort();  //绑定端口
        }

		public PdaPrintWindow()
		{
          
        }

        //卸载窗口
        protected override void OnUnload()
        {
            // closePort stops the listener first, so no accept callback can start a print while
            // the window is being torn down.
            closePort();
            templates = null;
            DB.Exec("cfg_print_port_update_status", new object[] { 0, portId, uniqueCode });
            if (keepAliveTimerId != 0)
            {
                // The timer is cleared and its id zeroed so it cannot fire again after unload.
                Window.ClearTimer(keepAliveTimerId);
                keepAliveTimerId = 0;
            }
            PushMessage.Unadvise(index);
        }

        /// <summary>
        /// 同步端口到界面
        /// </summary>
        private void sysPort()
        {
            autoGet = LDB.Cfg.Get("pda_print_ip_auto_get", true);
            portId = LDB.Cfg.Get("pda_print_port_id", 0);
            Row row = null;
            String portName = null;
            // The current warehouse selection is sent when a new port record is requested; an
            // existing record overrides it below.
            String warehouseId = Q("#sel_ware").StringValue;
            // No stored record: take the local ip, probe a port, and get a record for this ip,
            // port, type, warehouse and uniqueCode. Its port_id is saved in config so later loads
            // take the else branch.
            if(portId == 0)
            {
              
                    ip = Utils.GetLocalIp();
                    port = Utils.PortOccupancy(ip, port);
               
                row = DB.Row("cfg_print_port_get_name", new object[] { ip, port, type, warehouseId, uniqueCode });
                portName = row["port_name"].ToString();
                LDB.Cfg["pda_print_port_id"] = row["port_id"].ToInteger();
                portId = row["port_id"].ToInteger();
            }
            else
            {
                // A stored id whose record is no longer returned falls back to the same path as a
                // new station, and auto ip is switched on.
                row = DB.Row("cfg_print_port_get", new object[] { portId, uniqueCode });
                if (row == null)
                {
                    LDB.Cfg["pda_print_ip_auto_get"] = true;
                    ip = Utils.GetLocalIp();
                    port = Utils.PortOccupancy(ip, port);
                    row = DB.Row("cfg_print_port_get_name", new object[] { ip, port, type, warehouseId, uniqueCode });
                    portName = row["port_name"].ToString();
                    LDB.Cfg["pda_print_port_id"] = row["port_id"].ToInteger();
                    portId = row["port_id"].ToInteger();
                }
                else
                {
                    // The record's ip, port, name and warehouse ids win over the UI, and the
                    // warehouse select is set to match.
                    ip = row["ip"].ToString();
                    port = row["port"].ToInteger();
                    portName = row["port_name"].ToString();
                    warehouseId = row["warehouse_ids"].ToString();
                    Q("#sel_ware").SetValue(warehouseId, true);
                }
            }

            Q("#port_name").SetValue(portName, true);
            // The listener opens on load unless the user switched it off last time through
            // #open_port.
            bool openPortState = LDB.Cfg.Get("cfg_pda_print_port_open", true);
            if (openPortState)
            {
                openPort();
            }
            //订阅消息机制
            bool flag = DB.Cfg.Get("pda_print_by_lan",true);
            // When LAN mode is off, requests also arrive as push messages on channel 12, and the
            // port record is refreshed every 10000 ms.
            if (!flag)
            {
                index = PushMessage.Advise(12, OnIncomingMessage);
                keepAliveTimerId = Window.SetInterval(KeepAliveHandle, 10000);//每10秒刷新一次与服务器的连接
            }

        }

        /// <summary>
        /// Sends the port id and current warehouse on every tick. A failure shows the exception in
        /// red and sets disconnected; the first success afterwards clears the message once, instead
        /// of blanking it on every tick.
        /// </summary>
        private void KeepAliveHandle()
        {
            try
            {
                String warehouseId = Q("#sel_ware").StringValue;
                DB.Exec("cfg_print_port_keep_alive", new object[] { portId, warehouseId });
                if (disconnected)
                {
                    disconnected = false;
                    ShowMsg(string.Empty, true);
                }
            }
            catch (Exception ex)
            {
                ShowMsg(ex.ToString(), false);
                disconnected = true;
            }
        }

		//接受消息
		private void OnIncomingMessage(object msg)
		{
            // The message must be a dictionary holding port_id, unique_code, picklist_no and
            // picker_id. The print result is dropped because a push has no reply channel.
            Dictionary<String, Object> recvData = (Dictionary<String, Object>)msg;
           
            int p_id = recvData["port_id"].ToInteger();
            if (p_id != portId
                ) return;   //同网络不同端口跳过
            int code = recvData["unique_code"].ToInteger();
            if (code != uniqueCode) return;
            String picklistNo = recvData["picklist_no"].ToString();                   
            pickerId = recvData["picker_id"].ToInteger();
            PrintPicklist(picklistNo, pickerId);
		}

        [SelectChanged("#sel_ware")]
        private void OnChangeWarehouse()
        {
            String WarId = Q("#sel_ware").StringValue;
            // The warehouse choice is written to the port record as soon as it changes.
            DB.Exec("cfg_print_port_update_warehouse", new object[] { portId, WarId });
        }

        /// <summary>
        /// 关闭端口
        /// </summary>
        private void closePort()
        {
            if (server != null)
            {
                // Clearing server after Stop lets getTcpInfo recognise the pending accept callback
                // as stale and return.
                server.Stop();
                server = null;
            }
            Q("#port_status").SetValue("0", true);
            // Status 0 is written even when the listener was already closed.
            DB.Exec("cfg_print_port_update_status", new object[] { 0,portId, uniqueCode});
        }

        /// <summary>
        /// 打开端口
        /// </summary>
        private void openPort()
        {
            if(server != null)
            {
                Alert("端口已打开");
                return;
            }
            // The port is probed again, because it may have been taken since the last open.
            port = Utils.PortOccupancy(ip, port);
           
                if (port == -1)
                {
                    if (autoGet)
                    {
                        // The one-argument PortOccupancy overload picks the port. The new address
                        // and the name shown in #port_name are stored on the record whose rec_id
                        // is portId.
                        ip = Utils.GetLocalIp();
                        port = Utils.PortOccupancy(ip);
                        String portName = Q("#port_name").GetValue().ToString();
                        String param = Window.ToQueryParam(new Dictionary<String, Object> {
                    {"ip", ip },{"port",port },{"port_name", portName },{"rec_id", portId }
                });
                        DB.Exec("cfg_print_port_update", param);
                    }
                    else
                    {
                        Alert("端口打开失败,请更换ip和端口后重试");
                        return;
                    }
                }
           
            //绑定端口
            IPAddress ipPars = IPAddress.Parse(ip);
            IPEndPoint ipEnd = new IPEndPoint(ipPars, port);

            //启动监听
            server = new TcpListener(ipEnd);
            try
            {
                // If Start fails, server is reset to null so the guard at the top does not block a
                // later retry.
                server.Start();
            }
            catch
            {
                server = null;
                Alert("打开端口失败,请更换ip和端口后重试");
               
                return;
            }


            // Only one accept is outstanding at a time. Each handled request ends in
            // tcpServerReStart, which begins the next accept. Status 5 marks the port as listening
            // and idle.
            server.BeginAcceptTcpClient(new AsyncCallback(makeTcpToMain), (object)server);
            Q("#port_status").SetValue((object)"5", true);
            DB.Exec("cfg_print_port_update_status", new object[] { (object)5, (object)portId, (object)uniqueCode});
        }

		private void makeTcpToMain(IAsyncResult ar)
		{
            // The accept callback runs on a pool thread. Posting to Session.SynchronizationContext
            // runs getTcpInfo, with its UI queries and DB calls, on the UI context.
            Session.SynchronizationContext.Post(delegate
            {
                getTcpInfo(ar);
            }, null);
        }

		private void getTcpInfo(IAsyncResult ar)
		{
            // The port may have been closed between the accept and the posted call; the listener
            // is then left stopped.
            if (server == null)
            {
                return;
            }
            TcpClient myClient = null;
            try
            {
                // EndAcceptTcpClient throws once the listener has been stopped; that case returns
                // without re-arming.
                myClient = server.EndAcceptTcpClient(ar);  //开始接受传入的连接请求
            }
            catch (Exception)
            {
                return;
            }
            try
            {
			NetworkStream ns = myClient.GetStream();
			string data = String.Empty;
			byte[] buffer = new byte[1024];
			// Reads only bytes already buffered on the socket, in 1024-byte chunks, decoding each
			// chunk with Encoding.Default.
			while (ns.DataAvailable)
			{
				int readCount = ns.Read(buffer, 0, buffer.Length);
				data += Encoding.Default.GetString(buffer, 0, readCount);
			}

			// An empty request, or one whose first '?' is missing or at position 0, is closed
			// without a reply and the listener is re-armed.
			if (String.IsNullOrEmpty(data) || data.IndexOf("?") <= 0)
			{
				myClient.Close();
				//开始侦听，接受来自网络的连接请求。连续侦听
				tcpServerReStart();
				return;
			}
			// Cuts the query string out of a request line. Example: "GET
			// /p?picklist_no=A1&picker_id=7 HTTP/1.0\r\n" keeps "picklist_no=A1&picker_id=7
			// HTTP/1.0\r\n", and the cut at the first space leaves "picklist_no=A1&picker_id=7".
			data = data.Substring(data.IndexOf("?") + 1);
			if (data.IndexOf(" ") > 0)
				data = data.Substring(0, data.IndexOf(" "));
			if (data.IndexOf("\r") > 0)
				data = data.Substring(0, data.IndexOf("\r"));
			if (data.IndexOf("\n") > 0)
				data = data.Substring(0, data.IndexOf("\n"));

            Dictionary<string, string> parame = GetFormData(data);
            string picklistNo = parame.GetValue("picklist_no", string.Empty);

            String pickerIdStr = parame.GetValue("picker_id", string.Empty);
            // The field is set before printing because PrintStockouts reads pickerId rather than
            // taking it as an argument.
            pickerId = pickerIdStr.ToInteger();

            String codeStr = parame.GetValue("unique_code", string.Empty);

            Dictionary<String, Object> respond = null;

            // A request with a different non-empty code gets a success reply and nothing is
            // printed; a request without a code is printed.
            if(!string.IsNullOrEmpty(codeStr) && codeStr.ToInteger() != uniqueCode)
            {
                respond = new Dictionary<string, object> {
                        { "code", 0 },
                        { "message", "打印成功" },
                        { "info", "打印成功" }
                        };

            }
            else
            {
                // PrintPicklist returns an empty string when everything printed; any text becomes
                // a code 10 reply carrying that text.
                string printResult = PrintPicklist(picklistNo, pickerId);
                if (String.IsNullOrEmpty(printResult))
                {
                    respond = new Dictionary<string, object> {
                        { "code", 0 },
                        { "message", "打印成功" },
                        { "info", "打印成功" }
                        };
                }
                else
                {
                    respond = new Dictionary<string, object> {
                    { "code", 10 },
                    { "message", printResult },
                    { "info", "" }
                    };
                }
            }

            string result = CommonUtil.JSON.Stringify(respond);
            // The status line and headers are sent on one line separated by spaces, then a blank
            // line, the JSON body and CRLF. Content-Length is the character count of result.
            Byte[] sendBytes = Encoding.UTF8.GetBytes("HTTP/1.0 200 OK Content-Type: text/plain; charset=utf-8 Content-Length: " + result.Length + "\r\n\r\n" + result + "\r\n");
            try
            {
                ns.Write(sendBytes, 0, sendBytes.Length);
            }
            catch (System.IO.IOException) { }
            ns.Flush(); ns.Close();
            ns = null; myClient.Close();
            }
            catch
            {
                // Any other failure closes the client, re-arms the listener, and rethrows to the
                // synchronization context.
                myClient.Close();
                tcpServerReStart();
                throw;
            }

            //开始侦听，接受来自网络的连接请求。连续侦听
            tcpServerReStart();
        }

        void tcpServerReStart()
        {
            // Stop closes the listening socket, so connections still waiting in its backlog are
            // dropped before Start listens again.
            server.Stop();
            server.Start();
            server.BeginAcceptTcpClient(new AsyncCallback(makeTcpToMain), server);
        }
		private Dictionary<string, string> GetFormData(string formData)
		{
			try
			{
				// Splits on '&' and then on the first '=' of each piece. Keys are kept raw and
				// values are percent-decoded. Example: "a=1&b=x%20y" gives a="1" and b="x y".
				String[] strParam = formData.Split('&');
				Dictionary<String, String> ret = new Dictionary<string, string>();
				for (int i = 0; i <= strParam.Length - 1; i++)
				{
					String strKey = strParam[i];
					Int32 idx = strKey.IndexOf("=");
					// Pieces without '=' or starting with '=' are skipped.
					if (idx <= 0)
					{
						continue;
					}
					String strKey1 = strKey.Substring(0, idx);
					String strValue = strKey.Substring(idx + 1, strKey.Length - idx - 1);
					String strDecode = System.Uri.UnescapeDataString(strValue);
					// A repeated key makes Add throw; the catch below rethrows it as a plain
					// Exception carrying only the message.
					ret.Add(strKey1, strDecode);
				}
				return ret;

			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}

		[Click("#open_port")]
		private void OnClickOpenPort()
		{
			bool enable = Q("#open_port").GetValue().ToBool();
            // The toggle is persisted so that sysPort opens or skips the listener on the next
            // load.
            LDB.Cfg["cfg_pda_print_port_open"] = enable;
			if (enable)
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
			Dictionary<string, object> param = new Dictionary<string, object>();
			param.Add("port_id", portId);
            param.Add("unique_code", uniqueCode);
			// The dialog receives the port id and the unique code; a result of 1 is the only case
			// that reloads anything.
			int rt = DoModal<PdaPrintSettingWindow, Dictionary<string, object>>(null, param);

			if (rt == 1)
			{
				Row portInfo = DB.Row("cfg_print_port_get", new object[] { portId, uniqueCode });
				// The listener is restarted only when the stored ip or port differs from the bound
				// one; a name-only change just updates the label.
				if (ip != portInfo["ip"].ToString() ||
					port != portInfo["port"].ToInteger())
				{
					bool portState = Q("#open_port").GetValue().ToBool();
                    if (portState)
                    {
                        closePort();
                    }

					ip = portInfo["ip"].ToString();
					port = portInfo["port"].ToInteger();
                    //重新打开同一个端口会异常
                    if (portState)
                    {
                        // openPort runs on a later timer tick, after closePort has returned.
                        Window.SetTimeout(() => 
                        {
                            openPort();
                            
                        }, 10);
                    }
                }

                Q("#port_name").SetValue(portInfo["port_name"].ToString(), true);
				// Reread so the next print uses whatever options are now stored in config.
				autoGet = LDB.Cfg.Get("pda_print_ip_auto_get", true);
				printSendbill = LDB.Cfg.Get("pda_print_sendbill", false);
				printLogistics = LDB.Cfg.Get("pda_print_logistics", true);
				printShoptag = LDB.Cfg.Get("pda_print_shoptag", false);
			}
		}

		///双击行打印
		[DblClickTR("#picklist_list")]
		private void OnDbclickPicklist()
		{
			// Shows the orders of a history row in #order_list without printing anything.
			Element curr_row = Q("#picklist_list > tr:checked");
			if (curr_row == null) return;
			String picklistNo = curr_row.Field("picklist_no").StringValue;
			Int32 pickerId = curr_row.Field("picker_id").IntegerValue;

			RowSet tradeDetails = DB.Rows("picking_list_detail_get_by_picklist_no", new object[] { picklistNo });
			String printTime = curr_row.Field("print_time").StringValue;
			Element list = Q("#order_list");
			list.ListViewClear();

			foreach (Row order in tradeDetails)
			{
				Element trTemplate = Q("#order_temp >tr").Clone();
				list.Append(trTemplate, true);
				order["print_time"] = printTime;
				order["picker_id"] = pickerId;
				order["shoptag_print_status"] = printShoptag ? 1 : 0;
				// With the option on, a stored status below 2 is shown as 2 and anything else as
				// 1; with it off the column shows 0. Example: stored 0 shows 2, stored 3 shows 1.
				order["logistics_print_status"] = printLogistics ? ((order["logistics_print_status"].ToInteger() < 2) ? 2 : 1) : 0;
				order["sendbill_print_status"] = printSendbill ? ((order["sendbill_print_status"].ToInteger() < 2) ? 2 : 1) : 0;
				trTemplate.Bind(order, "stockout_id")
					.SetData("owner_id", order["owner_id"])
					.SetData("logistics_id", order["logistics_id"])
					.SetData("picklist_no", order["picklist_no"])
					.SetData("logistics_no", order["owner_id"]);
			}
		}

        /// <summary>
        /// Status selects the column: 1 logistics, 2 sendbill, 3 shop tag. That column is set to 2,
        /// the value the failure paths use. A null list does nothing, and ids without a row are
        /// skipped.
        /// </summary>
        private void ChangeTrStatus(int status,List<long> stockoutIds = null)
        {
            if (stockoutIds == null) return;
            foreach (long id in stockoutIds)
            {
                Element trUpdate = Q(string.Format("#order_list >tr[rec_id={0}]", id));
                if (trUpdate == null)
                {
                    continue;
                }
                switch (status)
                {
                    case 1:
                        trUpdate.Field("logistics_print_status").SetValue(2, true);
                        break;
                    case 2:
                        trUpdate.Field("sendbill_print_status").SetValue(2, true);
                        break;
                    case 3:
                        trUpdate.Field("shoptag_print_status").SetValue(2, true);
                        break;
                }
                
            }
        }

        private void ShowMsg(string msg, bool status)
        {
            // Blue for success, red for errors.
            Q("#txt_tradeerror").SetValue(msg, true)
                .SetStyleAttr("color", status ? "blue" : "red", true);
        }

		//printPicklist
		public String PrintPicklist(string picklistNo, int pickerId)
		{
			string result = string.Empty;
			int tradeCount = 0;
            
			// Bit 0 is logistics, bit 1 sendbill, bit 2 shop tag; these bits seed each row's
			// status columns. Example: logistics and shop tag on gives 1|4=5, so the columns start
			// at 1, 0 and 1.
			int finishMask = 0;
			if (printLogistics)
			    finishMask = 1;
			if (printSendbill)
				finishMask |= 1 << 1;
            if (printShoptag)
                finishMask |= 1 << 2;

            // Status 10 marks the port as busy in the UI and, inside the try, in the port record.
            Q("#port_status").SetValue(10, true);
            Q("#txt_tradeerror").SetValue(string.Empty, true); //清除重新打印时的错误信息

            
            //根据出库单id数组查询所有出库单明细详情
            RowSet rowset = null;
            try
            {
                DB.Exec("cfg_print_port_update_status", new object[] { (object)10, (object)portId, (object)uniqueCode });
                rowset = DB.Rows("stockout_order_detail_by_picklist", new object[] { picklistNo, 0, 0 });
            }
            catch (DbException e)
            {
                ShowMsg(e.ToString(), false);
            }
            if(rowset == null)
            {
                return "打印失败";
            }
			Element list = Q("#order_list");
			list.ListViewClear();
			Element pickTbl = Q("#picklist_list");
			// The history table is cleared once it holds more than 80 rows, before the new row is
			// appended.
			if (pickTbl.ChildrenCount > 80)
				pickTbl.ListViewClear();
			Element picklistTr = Q("#picklist_temp >tr").Clone();
			pickTbl.Append(picklistTr, true);
			picklistTr.Field("picklist_no").SetValue(picklistNo, true);
			picklistTr.Field("picker_id").SetValue(pickerId, true);
			picklistTr.Field("print_time").SetValue(Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), true);
			if (rowset.Count > 0)
				picklistTr.Field("print_remark").SetValue(rowset[0]["remark"].ToString(), true);

            stockoutList = new List<long>();
            logisticsMap = new Dictionary<int, List<long>>();
            sendbillMap = new Dictionary<int, List<long>>();

			// Detail rows can repeat a stockout; only its first appearance creates a row in
			// #order_list.
			foreach (var row in rowset)
			{
				int logisticsid = row["logistics_id"].ToInteger();
				long stockoutId = row["stockout_id"].ToLong();
				String logisticsNo = row["logistics_no"].ToString();
				int logisticsType = Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsid, null).ToInteger();
				int picklistSeq = row["picklist_seq"].ToInteger();
				int ownerid = row["owner_id"].ToInteger();
				string stockoutNo = row["stockout_no"].ToString();
				if (!stockoutList.Contains(stockoutId))
				{
					stockoutList.Add(stockoutId);
					Element new_tr = Q("#order_temp >tr").Clone();
					list.Append(new_tr, true);
					new_tr.SetData("logistics_id", logisticsid);
					new_tr.SetData("picklist_no", picklistNo);
					new_tr.SetData("owner_id", ownerid);
					new_tr.SetAttr("rec_id", stockoutId, true);
					new_tr.Field("picklist_no").SetValue(picklistNo, true);
					new_tr.Field("stockout_no").SetValue(stockoutNo, true);
					new_tr.Field("picker_id").SetValue(pickerId, true);
					new_tr.Field("logistics_no").SetValue(row["logistics_no"].ToString(), true);
					new_tr.Field("picklist_seq").SetValue(row["picklist_seq"].ToString(), true);

					new_tr.Field("logistics_print_status").SetValue((finishMask & 1), true);
					new_tr.Field("sendbill_print_status").SetValue((finishMask & 1 << 1) > 0 ? 1 : 0, true);
                    new_tr.Field("shoptag_print_status").SetValue((finishMask & (1 << 2)) > 0 ? 1 : 0, true);
                    new_tr.Field("print_time").SetValue(Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), true);
				}

				// A missing logistics number aborts the whole picklist before anything is printed,
				// unless the cached logistics_type for that logistics id is 1.
				if (String.IsNullOrEmpty(logisticsNo) && logisticsType != 1)
				{
					result = "第" + picklistSeq + "单物流单号为空";
					ShowMsg(result, false);
					return result;
				}
				// Stockouts are grouped by logistics id for logistics labels and by owner id for
				// send bills, with no duplicate ids in a group.
				if (logisticsMap.ContainsKey(logisticsid))
				{
					if (!logisticsMap[logisticsid].Contains(stockoutId))
						logisticsMap[logisticsid].Add(stockoutId);

				}
				else
				{
					logisticsMap[logisticsid] = new List<long> { stockoutId };
				}

				//店铺发货单按店铺分开
				if (sendbillMap.ContainsKey(ownerid))
				{
					if (!sendbillMap[ownerid].Contains(stockoutId))
						sendbillMap[ownerid].Add(stockoutId);
				}
				else
				{
					sendbillMap[ownerid] = new List<long> { stockoutId };
				}

			}
            
            

			tradeCount = stockoutList.Count;
			Q("#picklist_no").SetValue(picklistNo, true);
            Q("#picker_id").SetValue(pickerId, true);
			Q("#trade_count").SetValue(tradeCount, true);
			if (printLogistics)
			{
				foreach (var item in logisticsMap)
				{
					try
					{
                        // The template config key is the cache-key prefix followed by the
                        // logistics id. A group without a template stops the whole print,
                        // including the send bills and shop tags after it.
                        string key = CloudPrint.GetPrintTemplateCacheKey(item.Key);
                        if (LDB.Cfg.Get(key + item.Key, 0) == 0)
                        {
                            result = "物流单模板没有选择，请选择后打印";
                            ChangeTrStatus(1, item.Value);
                            ShowMsg(result, false);
                            return result;
                        }
                        // Type 2 prints logistics labels. Error text is collected and the group's
                        // rows are marked failed, but printing continues with the next group.
                        String err = PrintStockouts(item.Value, item.Key, picklistNo, 2);
						if (!String.IsNullOrEmpty(err))
						{
							result = result + err + " ";
							ChangeTrStatus(1, item.Value);
						}
						
					}
					catch (PrintException e)
					{
						// A PrintException adds its message to the result without marking rows.
						result = result + e.Message + " ";
					}
				}
				if (result == string.Empty)
				{
					finishMask |= 1 << 2;
				}
			}

			if (printSendbill)
			{
				string billResult = string.Empty;
                bool isAllowPrint = true;

                // Each owner group is checked first. If any group reports shop_count above 0, no
                // send bill is printed for this picklist and every row is marked failed.
                foreach (var item in sendbillMap)
                {
                    string ids = DB.ImportArray(item.Value);
				    Row row = DB.Row("stockout_order_shop_print_sendbill", new object[] { ids });
                    if(row["shop_count"].ToInteger() > 0)
                    {
                        isAllowPrint = false;
                    }
				}

                if (!isAllowPrint)
                {
                    foreach (var item in sendbillMap)
                    {
                        ChangeTrStatus(2, item.Value);
                    }
                    billResult = "发货单打印失败，单据中有店铺禁止自动打印发货单";
                }
                else 
                {
                    foreach (var item in sendbillMap)
                    {
                        try
                        {
                            // Template config key is "print_temp_sendbill_" plus the owner id; a
                            // missing template stops everything still to be printed.
                            if (LDB.Cfg.Get("print_temp_sendbill_" + item.Key, 0) == 0)
                            {
                                result = "发货单模板没有选择，请选择后打印";
                                ChangeTrStatus(2, item.Value);
                                ShowMsg(result, false);
                                return result;
                            }
                            
                            String err = PrintStockouts(item.Value, item.Key, picklistNo, 1);
						    if (!String.IsNullOrEmpty(err))
						    {
							    billResult = billResult + err + " ";
							    ChangeTrStatus(2, item.Value);
						    }
						
					    }
					    catch (PrintException e)
					    {
						    // A PrintException here is added to result directly rather than to
						    // billResult.
						    result = result + e.Message + " ";
					    }
					    
				    }
                }

				
				if (billResult == string.Empty)
				{
					finishMask |= 1 << 3;
				}
				else
				{
					result = result + " " + billResult;
				}
			}
		
			if (printShoptag)

			{
                string shopTagResult = string.Empty;
                try
                {
                    // Shop tag failures come back as text, or as an exception whose message is
                    // added to result.
                    shopTagResult = PrintShoptag(picklistNo);
                }
                catch (System.Exception e)
                {
                    result = result + e.Message + " ";
                }
				
				if (shopTagResult == string.Empty)
				{
					finishMask |= 1 << 5;
				}
				else
				{
					result = result + " " + shopTagResult;
				}
			}
            
            // An empty result is the only case reported as complete. Status 5 returns the port to
            // idle.
            if(result == string.Empty)
            {
                ShowMsg("打印完成", true);
            }
            else
            {
                ShowMsg(result, false);
            }

            DB.Exec("cfg_print_port_update_status", new object[] { 5, portId, uniqueCode });
            Q("#port_status").SetValue(5, true);
            return result;
        }

		//重打物流单
		[Command("#mnu_reprint_logistics")]
		private void mnuReprintLogistics()
		{
			// Reprints the logistics labels of the checked rows, one stockout at a time.
			List<long> stockoutIds = Q("#order_list").SelectedRowsId();
			logisticsMap = new Dictionary<int, List<long>>();
			PdaPrintWindow self = this;
			string err = String.Empty;

			//标记为未打印
			DB.Exec("stockout_order_print_set", new Dictionary<string, object>
            {
                {"ids", DB.ImportArray(stockoutIds) },
                {"mask", 2 },
                {"sendbill_status", 0 },
                {"logistics_status", 0 },
                {"picklist_status", 0 }
            });
			
			Q("#order_list").ForEach((Element element) =>
            {
                int logisticsId = element.GetData("logistics_id", 0);
                long stockoutId = element.RecId();
                string picklistNo = element.GetData("picklist_no", string.Empty);
                string result = string.Empty;
                try
                {

                    // reprint=true makes the session user the printer id instead of the last
                    // picker.
                    result = self.PrintStockouts(new List<long>() { stockoutId }, logisticsId, picklistNo, 2, true);
                }
                catch (PrintException e)
                {
                    result = e.Message;
                }
                if (!String.IsNullOrEmpty(result))
                {
                    err = err + result + " ";
                    // 2 marks a failed reprint and 1 a successful one.
                    element.Field("logistics_print_status").SetValue(2, true);
                }
                else
                {
                    element.Field("logistics_print_status").SetValue(1, true);
                }

            }
            , "tr:checked");

            if(string.IsNullOrEmpty(err))
            {
                ShowMsg("打印成功", true);
            }
            else
            {
                ShowMsg(err, false);
            }
        }

		//重打发货单
		[Command("#mnu_reprint_sendbill")]
		private void mnuReprintSendbill()
		{
			// Reprints the send bills of the checked rows, one stockout at a time, keyed by each
			// row's owner_id.
			List<long> stockoutIds = Q("#order_list").SelectedRowsId();
			logisticsMap = new Dictionary<int, List<long>>();
			PdaPrintWindow self = this;
			string err = String.Empty;

			//标记未打印
			DB.Exec("stockout_order_print_set", new Dictionary<string, object>
            {
                {"ids", DB.ImportArray(stockoutIds) },
                {"mask", 1 },
                {"sendbill_status", 0 },
                {"logistics_status", 0 },
                {"picklist_status", 0 }
            });
			Q("#order_list").ForEach((Element element) =>
			{
				int shopId = element.GetData("owner_id", 0);
				long stockoutId = element.RecId();
				string picklistNo = element.GetData("picklist_no", string.Empty);
				string result = string.Empty;

                Row row = DB.Row("stockout_order_shop_print_sendbill2", new object[] { stockoutId });
                // Each stockout is checked individually. A non-zero shop_count skips it, adds a
                // message and leaves its column unchanged.
                if (row["shop_count"].ToInteger() == 0)
                {
                    try
                    {
                        result = self.PrintStockouts(new List<long>() { stockoutId }, shopId, picklistNo, 1, true);
                    }
                    catch (PrintException e)
                    {
                        result = e.Message;
                    }
                    if (!String.IsNullOrEmpty(result))
                    {
                        err = err + result + " ";
                        element.Field("sendbill_print_status").SetValue(2, true);
                    }
                    else
                    {
                        element.Field("sendbill_print_status").SetValue(1, true);
                    }
                }
                else
                {
                    err += "发货单打印失败，单据中有店铺禁止自动打印发货单 ";
                }

        
			}
			, "tr:checked");

            if (string.IsNullOrEmpty(err))
            {
                ShowMsg("打印成功", true);
            }
            else
            {
                ShowMsg(err, false);
            }
        }

        private String PrintShoptag(String picklistNo)
        {
            string result = string.Empty;
            // The COM automation object is looked up by its ProgID; if none is returned, the shop
            // tags fail with a message and nothing is printed.
            dynamic bartender = DynamicScriptObject.GetObject("BarTender.Application");
            if (bartender == null)
            {
                result = "无法连接到BarTender!";
                return result;
            }
            string printer = LDB.Cfg.Get("stockout_sales_label_print_printer", string.Empty);
            if (string.IsNullOrEmpty(printer))
            {
                result = "未设置打印机!";
                return result;
            }
            // 11 fixed names plus 6 goods_prop and 6 goods_spec_prop config values give 23 names,
            // which printGoodsHandTagOnce pairs by position with the row's columns.
            List<string> headerFields = new List<string>{
                "店铺", "商家编码", "货品名称", "货品编号", "规格名称", "规格码", "分类名称",
                "货品简称", "品牌", "条码", "店铺备注"
            };
            for (var i = 1; i <= 6; i++)
            {
                headerFields.Add(Cache.GetCfg("goods_prop" + i, String.Empty, false));
            }
            for (var i = 1; i <= 6; i++)
            {
                headerFields.Add(Cache.GetCfg("goods_spec_prop" + i, String.Empty, false));
            }

            RowSet rowset = DB.Rows("stock_sales_hand_tag_get_by_picklist", new Object[] { picklistNo });
            List<long> error = new List<long>();
            foreach (Row row in rowset)
            {
                string shopName = row["shop_name"].ToString();
                long stockoutId = row["stockout_id"].ToLong();
                string src_order_no = row["src_order_no"].ToString();
                int shopId = row["shop_id"].ToInteger();
                // A row without a shop name is reported once per stockout, and its shop tag column
                // is marked failed.
                if (String.IsNullOrEmpty(shopName))
                {
                    if (!error.Contains(stockoutId))
                    {
                        result = result + src_order_no + "：无店铺名称 ";
                        error.Add(stockoutId);
                        ChangeTrStatus(3, new List<long> { stockoutId });
                    }
                    continue;
                }
                //根据店铺的打印配置打印
                string template = LDB.Cfg.Get("shop_tag_template_" + shopId, string.Empty);
                // The per-shop template setting can name a value that skips that shop's tags
                // entirely.
                if (template.Equals("无"))
                {
                    continue;
                }

                int templateId = 0;

                // Formats are 1-based. templateId stays 0 when no title matches, and 0 is still
                // passed on.
                for (int i = 1; i <= bartender.Formats.Count; i++)
                {
                    if (template.Equals(bartender.Formats.GetFormat(i).Title))
                    {
                        templateId = i;
                        break;
                    }
                }
                printGoodsHandTagOnce(bartender, printer, templateId, row, headerFields);
            }

            return result;
        }

        private void printGoodsHandTagOnce(dynamic comBarTender, string printer, int templateId, Row row, List<string> headerFields)
        {
            dynamic printFormat;
            try
            {
                // If the format cannot be opened or its printer set, an alert is shown and only
                // this row is skipped.
                printFormat = comBarTender.Formats.GetFormat(templateId);
                dynamic printSetup = printFormat.PrintSetup;
                printSetup.Printer = printer.ToString();
                printFormat.UseDatabase = 0;
            }
            catch (Exception)
            {
                Alert("BarTender调用失败！");
                return;
            }
            // A num of zero or less still prints one copy.
            int printCount = row["num"].ToInteger() > 0 ? row["num"].ToInteger() : 1;
            for (int i = 1; i <= headerFields.Count; i++)
            {
                // The i-th header gets the i-th column value, so the row needs at least as many
                // columns as headerFields. Names the format does not contain are ignored.
                string fieldValue = System.Linq.Enumerable.ElementAt(row.Values, i - 1).ToString();
                try
                {
                    printFormat.SetNamedSubStringValue(headerFields[i - 1], fieldValue);
                }
                catch (System.Exception)
                {

                }
            }

            try
            {
                printFormat.IdenticalCopiesOfLabel = printCount;
                printFormat.PrintOut(0, 0);
            }
            catch (Exception)
            {
                Alert("BarTender调用失败");
            }

        }

		private String PrintStockouts(List<long> stockoutIds, int ownerlogisticsId, string picklistNo, int type, bool reprint = false)
		{
			// Type 2 means logistics labels and type 1 means send bills. ownerlogisticsId is a
			// logistics id for type 2 and an owner id for type 1.
			int printerId = reprint ? Session.UID() : pickerId; 
			if (type == 2 && CloudPrint.IsCloudPrint(ownerlogisticsId))
			{
				try
				{
					// 云打印
					CloudPrint.SetPrinterId(printerId);
					// Cloud-printed logistics labels go through ExternalPrintUtils with the chosen
					// printer id set on CloudPrint first.
					ExternalPrintUtils.ModulePrintSalesOrder<object>(this, new ModulePrintParams
					{
						StockoutIds = stockoutIds,
						LogisticsId = ownerlogisticsId,
						PrinterId = printerId
					});
				}
				catch (DbException e)
				{
					return e.ToString();
				}
			}
			else
			{
				PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(this, type, ownerlogisticsId, true, true, true);
				//如果物流公司没有模板
				if (cfg == null)
				{
					// With no print config the group counts as printed and nothing is sent to a
					// printer.
					return string.Empty;
				}
				try
				{
					PrintTemplate doc = GetDocByTemplate(cfg.template, cfg.printer);
					RefValue<int> total = new RefValue<int>(0);
					// Each stockout's print data is printed cfg.copies times inside a single job,
					// between StartJob and EndJob.
					List<PrintData> printDatas = PrintDataUtils.GetSalesTradePrintData(stockoutIds, doc, total,
						type, 0, 0);
					Printer printer = doc.Printer;
					printer.StartJob(type == 1 ? "分拣单发货单" : "分拣单物流单");
					for (int i = 0; i < printDatas.Count; i++)
					{
						PrintData data = printDatas[i];
						for (int j = 0; j < cfg.copies; j++)
						{
							doc.PrintPages(data.Order, data.Tables);
						}
					}
					printer.EndJob();
					string ids = DB.ImportArray(stockoutIds);

					// The log is written only after EndJob. A DbException becomes the returned
					// text, while other exceptions, such as PrintException, propagate to the
					// callers.
					ExternalPrintUtils.InsertPrintLog(ids, type == 1 ? 1 : 258, new LogSourceParams { window = this }, printerId);
				}
				catch (DbException e)
				{
					return e.ToString();
				}
			}
			return string.Empty;
		}

		//根据模板ID获取模板对象
		PrintTemplate GetDocByTemplate(int id, string printer)
		{
			// The cache key joins id and printer. Example: template 12 on printer "P" gives
			// "12__P". Cached templates live until OnUnload drops the dictionary.
			string key = id + "__" + printer;
			if (templates.ContainsKey(key))
				return templates[key];
			templates[key] = PrintTemplate.Load(id, printer, false);
			return templates[key];
		}

    } 


}
