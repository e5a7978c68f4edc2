/*
 * Wraps a WebSocketSharp client so that connecting and sending look synchronous to the caller.
 * Connect and, for the cloud-print type, SendMessage wait up to 2000 ms on an AutoResetEvent. The
 * socket's event handlers store any error or reply text in _message and signal the event, but only
 * while _isCalling is set. After the wait, a non-empty _message is thrown as an AlertException.
 * Dispose releases the client and the event, and the next Connect creates them again.
 */
using System;
using System.Threading;
using WebSocketSharp;
using Htmlayout;

namespace RaldeRix.Control
{
    public class WebSocketUtil : IDisposable
    {
        /// <summary>
        /// Handlers signal the event only while this is true; it is volatile because the handlers
        /// set and read it from the socket's threads.
        /// </summary>
        private volatile bool _isCalling = false;
        /// <summary>
        /// Carries text from the handlers to the waiting thread; null or empty after a wait means
        /// the call succeeded.
        /// </summary>
        private volatile string _message;
        private bool _isConnected = false;
        private WebSocket _client;
        private AutoResetEvent _evt;
        private WebSocketRequestType _WebSocketRequestType;
        private string _exceptionErrorMsg = string.Empty;
        private string _url = string.Empty;

        public enum WebSocketRequestType : byte { AUTO_PACKAGE_MACHINE = 0, CLOUD_PRINT_COMPONENT };

        public WebSocketUtil(WebSocketRequestType webSocketRequestType, string url)
        {
            _WebSocketRequestType = webSocketRequestType;
            _url = url;
        }

        private void Connect()
        {
            if (_isConnected)
            {
                return;
            }

            // The client and the event are created once and reused for later reconnects; they are
            // rebuilt only after Dispose has set them to null.
            if (_client == null)
            {
                _client = new WebSocket(_url);
                _evt = new AutoResetEvent(false);
                _client.EmitOnPing = true;

                _client.OnOpen += OnSocketOpen;
                _client.OnClose += OnSocketClose;
                _client.OnError += OnSocketError;
                _client.OnMessage += OnSocketMessage;
            }

            // The flag is set before Connect so that an open or error event raised during the
            // connect attempt releases the wait.
            _isCalling = true;
            _client.Connect();
            WaitResult();
        }

        private void WaitResult()
        {            
            // A timeout returns false and is not checked, so a call with no signal and no message
            // is treated as success.
            _evt.WaitOne(2000);
            _isCalling = false;
            
            if (string.IsNullOrEmpty(_message) == false)
            {
                string info = _message;
                // The message is cleared before the throw so the next call does not see a stale
                // error.
                _message = null;
                throw new AlertException(info);
            }
        }

        private void OnSocketOpen(object sender, EventArgs e)
        {
            _isConnected = true;
            if (_isCalling)
            {
                _evt.Set();
            }
            this._message = null;
        }

        private void OnSocketClose(object sender, EventArgs e)
        {
            _isConnected = false;
            if (_isCalling)
            {
                // Closing during a call reports the caller's exceptionErrorMsg; an empty one makes
                // WaitResult return without throwing.
                _message = _exceptionErrorMsg;
                _evt.Set();
            }
        }

        private void OnSocketError(object sender, ErrorEventArgs args)
        {
            _isConnected = false;
            if (_isCalling)
            {
                _message = args.Message;
                _evt.Set();
            }
        }

        private void OnSocketMessage(object sender, MessageEventArgs args)
        {
            if (_WebSocketRequestType == WebSocketRequestType.AUTO_PACKAGE_MACHINE)
            {
                //处理自动打包机返回的Json
                return;
            }
            else if (_WebSocketRequestType == WebSocketRequestType.CLOUD_PRINT_COMPONENT)
            {
                //处理云打印客户端返回的Json
                var str = args.Data;
                try
                {
                    var printMethod = CloudPrint.GetPrintMethodBySocketUrl(this._url);
                    // The processed reply becomes _message, so any non-empty result from
                    // dealReceiveMsgFromComponent, or an exception's message, is thrown to the
                    // waiting caller as an AlertException.
                    _message = PrintFactory.getInstance(printMethod).dealReceiveMsgFromComponent(str);
                }
                catch(Exception e)
                {
                    _message = e.Message;
                }

                if (_isCalling)
                {
                    _evt.Set();
                }
            }
        }

        public void Dispose()
        {
            _isConnected = false;
            if (_client != null)
            {
                ((IDisposable)_client).Dispose();
                _client = null;
            }
            if (_evt != null)
            {
                _evt.Dispose();
                _evt = null;
            }
        }

        /// <summary>
        /// 发送连接请求
        /// </summary>
        /// <param name="requestContent">发送的Json内部可封装cmd</param>
        /// <param name="exceptionErrorMsg">异常错误处理</param>
        public void SendMessage(string requestContent, string exceptionErrorMsg = "")
        {
            // Stored for OnSocketClose, which reports it if the socket closes while this call is
            // waiting.
            _exceptionErrorMsg = exceptionErrorMsg;
            Connect();
            // Connect's WaitResult reset the flag to false, so it is set again before sending to
            // let the reply handler signal.
            _isCalling = true;
            _client.Send(requestContent);
            // Only the cloud-print type waits for a reply; the auto package machine type returns
            // right after the send.
            if (_WebSocketRequestType == WebSocketRequestType.CLOUD_PRINT_COMPONENT)
            {
                //云打印客户端需要返回Json的回调 当调用对应的方法并没有对应方法时 可以封装'cmd'
                WaitResult();
            }
        }
    }
}
