/*
 * Monitors background export jobs and lets the user stop them or fetch their results. While the
 * window is open it subscribes to push channel 8, and OnExportMessage updates the task grid by
 * status. Status 0 refreshes the whole list; 1 updates the started row's totals and progress; 2
 * marks a finished row downloadable and stores its url; any other code writes the status name and
 * message. Stop sends the selected ids to a procedure, and download fetches a finished task's file
 * over http from the push host and saves it to the chosen csv path.
 */
using System.Collections.Generic;
using System.IO;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "common/export_task.html", Title = "导出任务列表", Style = Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_MINIMIZEBOX, Width = 800, Height = 450)]
    class ExportTaskWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Cookie returned by PushMessage.Advise. OnUnload passes it back so the handler is
        /// detached when the window closes.
        /// </summary>
        int exportMessageCookieId;
        protected override void OnLoad()
        {
            exportMessageCookieId = PushMessage.Advise(8, OnExportMessage);
        }

        protected override void OnUnload()
        {
            PushMessage.Unadvise(exportMessageCookieId);
        }

        void OnExportMessage(object msg)
        {
            var msgOrigin = (Dictionary<string, object>)msg;
            var status = msgOrigin["status"].ToInteger();
            var taskList = Q("#task_list");
            switch (status)
            {
                case 0://更新进度
                    taskList.Xcall("refresh");
                    taskList.ForEach(o =>
                    {
                        // After the refresh, each row's progress value is copied into the
                        // progress_val column so both columns show the same figure.
                        o.Field("progress_val").SetValue(o.Field("progress").GetValue(), true);
                    }, "tr:not(.header)");
                    break;
                case 1://开始
                    var recId = msgOrigin["rec_id"].ToInteger();
                    var row = taskList.Q(string.Format("[rec_id={0}]", recId));
                    if (row != null)
                    {
                        row.Field("total_rows").SetValue(msgOrigin["total_rows"].ToInteger(), true);
                        // The status text is overwritten only while the row's data-status is still
                        // 1.
                        if (row.GetData("status", 0) == 1)
                        {
                            row.Field("status").SetValue(msgOrigin["status_name"].ToString(), true);
                        }
                        row.Field("progress").SetValue(msgOrigin["progress"].ToInteger(), true);
                        row.Field("progress_val").SetValue(msgOrigin["progress"].ToInteger(), true);
                    }
                    else
                    {
                        // A start message for a task not yet in the grid reloads the list so the
                        // new task appears.
                        taskList.Xcall("refresh");
                    }
                    break;
                case 2://结束
                    recId = msgOrigin["rec_id"].ToInteger();
                    row = taskList.Q(string.Format("[rec_id={0}]", recId));
                    if (row != null)
                    {
                        row.Field("status").SetValue(msgOrigin["status_name"], true);
                        row.Field("msg").SetValue(msgOrigin["msg"], true);
                        row.Field("progress").SetValue(msgOrigin["progress"].ToInteger(), true);
                        row.Field("progress_val").SetValue(msgOrigin["progress"].ToInteger(), true);
                        // data-download=1 is the flag that the download command and the popup menu
                        // test before allowing a download.
                        row.SetData("download", "1");
                        row.SetData("url",msgOrigin["url"]);
                    }
                    break;
                default:
                    recId = msgOrigin["rec_id"].ToInteger();
                    row = taskList.Q(string.Format("[rec_id={0}]", recId));
                    if (row != null)
                    {
                        row.Field("status").SetValue((string)msgOrigin["status_name"], true);
                        row.Field("msg").SetValue((string)msgOrigin["msg"], true);
                    }
                    break;
            }
        }

        
        [Click("#btn_refresh")]
        void OnClickRefresh()
        {
            Q("#task_list").Xcall("refresh");
        }
        [Click("#btn_stop")]
        void OnClickStop()
        {
            // Nothing happens when no row is checked. Otherwise all selected ids are imported as
            // one array and passed to the stop procedure in a single call.
            var sel = Q("#task_list>tr:not(.header):checked");
            if (sel == null)
                return;
            var ids = Q("#task_list").SelectedRowsId();
            var idsParam = DB.ImportArray(ids);
            DB.Exec("sys_export_task_stop", idsParam);
            
            Q("#task_list").Xcall("refresh");
        }

        [Command("#download")]
        void OnCommadDownload()
        {
            var sel = Q("#task_list>tr:not(.header):checked");
            if (!sel.Test("[data-download=1]"))
            {
                Alert("无法下载未完成的导出");
                return ;
            }
            var recId = sel.RecId();
            var fileName = sel.Field("created").StringValue;
            // The default file name is the created timestamp with dashes, spaces and colons turned
            // into underscores. For example, "a-b c:d" becomes "a_b_c_d.csv".
            fileName = fileName.Replace("-", "_").Replace(" ", "_").Replace(":", "_") + ".csv";
            var savePath = Utils.GetSaveFile(Hwnd(), "Excel(*.csv)|*.csv;|", null, fileName);
            if (string.IsNullOrEmpty(savePath))
                return ;
            if (Path.GetExtension(savePath).ToLower() != ".csv")
            {
                Alert("必须选择保存成csv文件格式");
                return ;
            }
            // The download first lands in a temp file beside the chosen path, named after the task
            // id.
            var zipTmpFile = Path.Combine(Path.GetDirectoryName(savePath), "export_" + recId + ".zip");
            var url = sel.GetData("url", string.Empty);
            if (string.IsNullOrEmpty(url))
                return ;
            url = "http://" + Utils.GetAppPushHost() + url;
            // A null result ends quietly. A returned path that differs from the chosen one is
            // moved onto it, deleting any existing file there first; a failed delete aborts with
            // its message.
            var fileTmp = Utils.HttpDownload(Hwnd(), url, zipTmpFile);
            if (fileTmp == null)
                return;
            if (fileTmp != savePath)
            {
                if (File.Exists(savePath))
                {
                    try
                    {
                        File.Delete(savePath);
                    }
                    catch (System.Exception ex)
                    {
                        Alert("删除文件失败：" + ex.Message);
                        return ;
                    }
                }
                File.Move(fileTmp, savePath);
            }
            if (Confirm("导出成功，是否立即打开文件？"))
            {
                Utils.ShellExec(savePath);
            }
        }

        [UpdatePopupUI("#mnu_setting")]
        void OnInitPopupMenu(Element e)
        {
            var sel = Q("#task_list>tr:not(.header):checked");
            if (sel != null && sel.Test("[data-download=1]"))
            {
                // The first argument sets state bits and the second clears them, so the download
                // item is enabled only for a checked, finished task.
                Q("#download").SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#download").SetState(ElementState.STATE_DISABLED, 0);
            }
        }

        [Click(".download")]
        void OnDownloadUrl(Element btn)
        {
            // The button's own row supplies the url. An empty url does nothing; otherwise the full
            // address is opened with the shell.
            var row = btn.P("tr");
            var path = row.GetData("url", string.Empty);
            if (!string.IsNullOrEmpty(path))
            {
                var url = "http://" + Utils.GetAppPushHost() + path;
                Utils.ShellExec(url);
            }
        }
    }
}
