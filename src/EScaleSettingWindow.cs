/*
 * Edits the electronic scale settings kept in the local config store LDB.Cfg: device type, COM
 * port and baud rate. OnLoad fills the three fields from the stored values, defaulting to 0, 0 and
 * 7200. Save checks each field in turn and writes all three only when every check passes, then
 * closes with IDOK. Choosing a device type loads that option's "bandrate" data into the baud rate
 * field.
 */
using System;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 设置电子秤型号
    /// </summary>
    [Window(View = "setting/local/escale.html", Title = "电子秤设置", Width = 400, Height = 250)]
    class EScaleSettingWindow : BaseWindow<bool>
    {
        protected override void OnLoad()
        {
            this.Q("#device_type").SetValue(LDB.Cfg.Get("weight_escale_type",0),true);
            this.Q("#com_port").SetValue(LDB.Cfg.Get("weight_com_port", 0), true);
            this.Q("#bandrate").SetValue(LDB.Cfg.Get("weight_com_bandrate",7200),true);
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var device_type = this.Q("#device_type");
            var device = device_type.GetValue();
            if (device == null)
            {
                this.Alert("请选择电子称型号",false,"旺店通WMS");
                return;
            }

            Object comport = this.Q("#com_port").GetValue();
            
            if (comport == null) 
            {
                this.Alert("请选择串口",false,"旺店通WMS");
                return;
            }

            // A converted value of 0 counts as unset and blocks saving.
            int bandrate = this.Q("#bandrate").GetValue().ToInteger();
            

            if (bandrate == 0) {
                this.Alert("请设置波特率",false,"旺店通WMS");
                return ;
            }

            // All writes come after the checks, so a rejected save leaves the stored settings
            // unchanged.
            LDB.Cfg["weight_escale_type"] = device;
            LDB.Cfg["weight_com_port"] = comport;
            LDB.Cfg["weight_com_bandrate"] = bandrate;
            this.EndDialog(IDOK);

           
        }

        [SelectChanged("#device_type")]
        void OnSelectDeviceType(Element e)
        {
            // An option with no bandrate data yields 0, which fills the field with 0; saving is
            // then refused until a rate is entered.
            int dft_bandrate = this.Q("#device_type option:checked").GetData("bandrate", 0);
            this.Q("#bandrate").SetValue(dft_bandrate, true);
        }
    }
}
