/*
 * Sends print requests to a local WebSocket print component and blocks the caller until the
 * component answers. Print opens the socket through Connect, sends the request and waits on a
 * shared AutoResetEvent. While isCalling is set, the socket callbacks store any failure text in
 * message and signal that event. WaitResult then turns a stored message into an AlertException, so
 * a call returns normally only when no error text was recorded. Calls must not overlap, since one
 * event and one message field serve every request.
 */
namespace RaldeRix.Control {
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using CommonUtil;
    using Htmlayout;
    using WebSocketSharp;

    internal class ExternalPrintService : IDisposable {
        private int printType;
        private WebSocket client;
        private volatile bool isCalling;
        private volatile string message;
        private bool isConnected;
        private AutoResetEvent evt;

        private string socketUrl = "ws://127.0.0.1:13528";

        /// <summary>
        /// The template type picks the local port, and any value other than 2 or 3 uses the same
        /// address as 1. The type is also kept so the close handler can name the component in its
        /// error text.
        /// </summary>
        public ExternalPrintService(int templateType) {
            this.printType = templateType;
            switch (templateType) {
                case 1:
                    socketUrl = "ws://127.0.0.1:13528";
                    break;
                case 2:
                    socketUrl = "ws://127.0.0.1:5000";
                    break;
                case 3:
                    socketUrl = "ws://127.0.0.1:56322";
                    break;
                default:
                    socketUrl = "ws://127.0.0.1:13528";
                    break;
            }
        }

        /// <summary>
        /// The client and event are created only on first use, so the handlers are attached once,
        /// and later calls reconnect the same client after a close. The call blocks until open,
        /// close or error signals the event.
        /// </summary>
        private void Connect() {
            if (this.isConnected) {
                return;
            }

            if (this.client == null) {
                this.client = new WebSocket(this.socketUrl);
                this.evt = new AutoResetEvent(false);

                this.client.EmitOnPing = true;
                this.client.OnOpen += this.OnSocketOpen;
                this.client.OnError += this.OnSocketError;
                this.client.OnClose += this.OnSocketClose;

                this.client.OnMessage += this.OnSocketMessage;
            }

            this.isCalling = true;
            this.client.Connect();
            WaitResult();
        }

        /// <summary>
        /// WaitOne has no timeout, so this returns only after a callback signals. The message is
        /// cleared before throwing so that the next call does not see an old error.
        /// </summary>
        private void WaitResult() {
            this.evt.WaitOne();

            this.isCalling = false;
            if (this.message != null) {
                String errMessage = this.message;
                this.message = null;
                throw new AlertException(errMessage);
            }
        }

        private void OnSocketOpen(Object sender, EventArgs e) {
            this.isConnected = true;
            if (this.isCalling) {
                this.evt.Set();
            }
            this.message = null;
        }

        private void OnSocketClose(Object sender, EventArgs e) {
            this.isConnected = false;
            if (this.isCalling) {
                string name = string.Empty;
                switch (this.printType) {
                    case 1:
                        name = "菜鸟"; break;
                    case 2:
                        name = "拼多多"; break;
                    case 3:
                        name = "云集"; break;
                    default:
                        break;
                }
                // For any other type the name stays empty, so the text still reads but names no
                // component.
                this.message = "使用组件失败,请检查" + name + "组件是否正常开启";
                this.evt.Set();
            }
        }

        private void OnSocketError(Object sender, ErrorEventArgs args) {
            this.isConnected = false;
            if (this.isCalling) {
                this.message = args.Message;
                this.evt.Set();
            }
        }

        /// <summary>
        /// Error text is set when a reply has no cmd (its msg is used), when a print reply's status
        /// is not null and not "success" (a missing status reads as empty, which counts as a
        /// failure), when a result notification carries errorCode, or when a task callback has a
        /// non-zero code. Other replies leave message unchanged.
        /// </summary>
        private void OnSocketMessage(Object sender, MessageEventArgs args) {
            String data = args.Data;

            try {
                IDictionary<String, Object> callBack = (IDictionary<String, Object>) JSON.Decode(data);

                if (!callBack.ContainsKey("cmd")) {
                    this.message = (String) callBack["msg"];
                } else {
                    string cmd = (string)callBack["cmd"];
                    if (cmd == "print") {
                        string status = (string) callBack.GetValue("status", string.Empty);
                        if (status == null || "success" == status) {
                            this.message = null;
                        } else {
                            this.message = (string) callBack.GetValue("msg", "打印组件交互错误");
                        }

                    } else if (cmd == "notifyPrintResult" && callBack.ContainsKey("errorCode")) {
                        this.message = (String) callBack["msg"];
                    } else if ("PRINT_TASK_CALLBACK" == cmd && callBack.ContainsKey("code") && callBack["code"].ToInteger() != 0) {
                        this.message = (String) callBack["msg"];
                    }
                }
            } catch (Exception e) {
                this.message = e.Message;
            }

            // Any incoming message wakes the waiting caller, so a reply that sets no error ends
            // the wait as a success.
            if (this.isCalling) {
                this.evt.Set();
            }
        }

        /// <summary>
        /// The client and event are nulled, so a later Print would create them again through
        /// Connect.
        /// </summary>
        public void Dispose() {
            this.isConnected = false;
            if (this.client != null) {
                ((IDisposable) this.client).Dispose();
                this.client = null;
            }

            if (this.evt != null) {
                this.evt.Dispose();
                this.evt = null;
            }
        }

        /// <summary>
        /// isCalling is set again because WaitResult inside Connect cleared it. Without this, the
        /// reply would not signal the event.
        /// </summary>
        public void Print(String printRequest) {
            this.Connect();
            this.isCalling = true;
            this.client.Send(printRequest);
            this.WaitResult();
        }
    }
}
