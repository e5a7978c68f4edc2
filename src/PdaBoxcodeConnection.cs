/*
 * Takes the "query" dictionary from an incoming message, turns it back into JSON and passes it to
 * the window's PrintBoxcodelist. The reply is sent through Response with a plain-text UTF-8 type.
 * An empty result gives code 0 and a success message; any other text gives code 10 with that text
 * as the message. Exceptions go to DB.Exec as "sys_log_write". Messages without "query" get no
 * reply.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
	/// <summary>
	/// pda配货拣货箱号打印
	/// </summary>
	internal class PdaBoxcodeConnection : HttpConnection
	{
		public PdaBoxcodeConnection(object connect) : base(connect)
		{
		}

		private void OnRecv(object message, object context)
		{
			var dic = (Dictionary<string, object>)message;
			var win = (StockPdaBoxcodePrintWindow)context;
			if(dic.ContainsKey("query"))
			{
				try
				{
					var query = (Dictionary<string, object>)dic["query"];
					var queryJson = JSON.Stringify(query);

					var response = new Dictionary<string, object> { { "type", "text/plain; charset=utf-8" } };

					var printmesg = win.PrintBoxcodelist(queryJson);

					object stateObj = null;
					// Null and empty both count as success, so PrintBoxcodelist has to return text
					// only when printing failed.
					if(string.IsNullOrEmpty(printmesg))
					{
						stateObj = new Dictionary<string, object> {
							{ "code", 0 },
							{ "message", "打印成功" },
							{ "info", "打印成功" }
						};
					}
					else
					{
						stateObj = new Dictionary<string, object> {
							{ "code", 10 },
							{ "message", printmesg },
							{ "info", string.Empty }
						};
					}

					this.Response(JSON.Stringify(stateObj), JSON.Stringify(response));
				}
				catch(Exception ex)
				{
					DB.Exec("sys_log_write", ex.ToString());
				}
				
			}
		}
	}
}
