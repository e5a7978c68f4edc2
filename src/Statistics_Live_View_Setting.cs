/*
 * Runs a settings dialog for a live statistics board. OnLoad fills each form control from Cfg,
 * using a default when a key is absent, builds the monitor dropdown from args.monitor, and then
 * re-selects the saved monitor by matching its name. Saving first checks the row count and the
 * scroll interval, then writes every control back under the same Cfg keys and closes the dialog
 * with 1. Load and save depend on sharing identical key strings.
 */
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using static RaldeRix.Model.LDB;
using fastJSON;
using ZedGraph;


namespace RaldeRix.Control
{
    class StatisticsLiveViewSettingParams
    {
        public List<KeyValuePair<int, string>> monitor;
    }

    [Window(Title = "实时看板设置", View = "statistic/sta_live_view/statistics_live_view_setting.html", Style = Style.WS_DLGFRAME, Width = 470, Height = 420)]
    class StatisticsLiveViewSettingWindow : BaseWindow<StatisticsLiveViewSettingParams>
    {
        protected override void OnLoad()
        {
            Q("#data_type").SetValue(Cfg.Get("sta_live_view_data_type", string.Empty));
            Q("#warehouse_list").SetValue(Cfg.Get("sta_live_view_warehouse_list", string.Empty));
            Q("#roll_num").SetValue(Cfg.Get("sta_live_view_roll", 10));
            Q("#roll_second").SetValue(Cfg.Get("sta_live_view_roll_second", 8));
            Q("#is_roll").SetValue(Cfg.Get("sta_live_view_is_roll", false));
            Q("#title_size").SetValue(Cfg.Get("sta_live_view_data-title_size", 24));
            Q("#header_size").SetValue(Cfg.Get("sta_live_view_data-header_size", 18));
            Q("#td_size").SetValue(Cfg.Get("sta_live_view_data-td_size", 16));
            Q("#slogan_text").SetValue(Cfg.Get("sta_live_view_slogan_text", string.Empty));
            Q("#filter_range").SetValue(Cfg.Get("sta_live_view_filter_range", string.Empty));
            Q("#filter_employee").SetValue(Cfg.Get("sta_live_view_filter_employee", string.Empty));

            var op_monitor = Q("#monitor > popup");

            // Each pair becomes one option, with the int key as its value and the string as its
            // visible text.
            foreach(var info in args.monitor)
            {
                var op_item = new Htmlayout.Element("option")
                    .SetAttr("value", info.Key)
                    .SetText(info.Value);

                op_monitor.Append(op_item);
            }

            // Selects the option whose text is the saved monitor name.
            foreach (var info in args.monitor.Where(m => m.Value == Cfg.Get("sta_live_view_select_monitor", string.Empty)))
                Q("#monitor").SetValue(info.Key);
        }

        [Htmlayout.Click("#btn_save")]
        private void OnClickSave()
        {
            // Both checks run before any Cfg.Set, so a rejected value leaves every stored setting
            // unchanged.
            if (Q("#roll_num").IntegerValue <= 0)
            {
                Alert("行数必须大于0", false, "星仓WMS");
                return;
            }

            if (Q("#roll_second").IntegerValue <= 0)
            {
                Alert("滚动间隔必须大于0", false, "星仓WMS");
                return;
            }

            // These keys must match those read in OnLoad character for character, including the
            // hyphenated data- keys, or saved values will not be read back.
            Cfg.Set("sta_live_view_data_type", Q("#data_type").StringValue);
            Cfg.Set("sta_live_view_warehouse_list", Q("#warehouse_list").StringValue);
            Cfg.Set("sta_live_view_roll", Q("#roll_num").GetValue());
            Cfg.Set("sta_live_view_roll_second", Q("#roll_second").GetValue());
            Cfg.Set("sta_live_view_is_roll", Q("#is_roll").GetValue());
            Cfg.Set("sta_live_view_data-title_size", Q("#title_size").GetValue());
            Cfg.Set("sta_live_view_data-header_size", Q("#header_size").GetValue());
            Cfg.Set("sta_live_view_data-td_size", Q("#td_size").GetValue());
            Cfg.Set("sta_live_view_slogan_text", Q("#slogan_text").GetValue());
            Cfg.Set("sta_live_view_filter_range", Q("#filter_range").StringValue);
            Cfg.Set("sta_live_view_filter_employee", Q("#filter_employee").GetValue());

            // The monitor is stored by its display text, not its id. For example, if id 3 is
            // selected, the text of option[value='3'] is saved. If two monitors share that text,
            // OnLoad matches both and the later one ends up selected.
            var mon_id = Q("#monitor").IntegerValue;
            var mon_name = Q("#monitor").Q(string.Format("option[value='{0}']", mon_id)).Text;

            Cfg.Set("sta_live_view_select_monitor", mon_name);

            // The dialog ends with 1 only here, after validation has passed and all values have
            // been saved.
            EndDialog(1);
        }
    }
}
