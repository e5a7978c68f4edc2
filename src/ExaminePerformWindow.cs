/*
 * Binds the sta_live_view_examine result into #examine_performance when the window loads and again
 * every five minutes. The timer id is kept so that unloading can stop the refresh.
 */
using System;
using CommonUtil;
using Htmlayout;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(
        Title = "验货业绩",
        View = "statistic/sta_live_view/examine_perform.html",
        Style = Style.WS_OVERLAPPED,
        Width = 960, Height = 640)]
    public class ExaminePerformWindow : BaseWindow<object>
    {
        private int timeId;

        protected override void OnLoad()
        {
            this.LoadInfo();
            // Five minutes becomes 300000 ms. The returned id is stored for OnUnload.
            this.timeId = Window.SetInterval(() => { this.LoadInfo(); }, (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
        }

        protected override void OnUnload()
        {
            Window.ClearTimer(this.timeId);
        }

        private void LoadInfo()
        {
            Q("#examine_performance").DbBind("sta_live_view_examine", 0);
        }
    }
}
