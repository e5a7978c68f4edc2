/*
 * On load, ticks the message-topic menu items named in a stored comma-separated list, or every
 * topic item when no list is stored. When sound is enabled, it also loads and opens a ring audio
 * player.
 */
using System;
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;

using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(Title = "MainWindowHook")]
    class MainWindowHook : BaseWindow<object>
    {
        // 提示类型
        string[] msgTopicsShow;

        // 消息音频
        WaveOut msgAudio;

        protected override void OnLoad()
        {
            string topics = LDB.Cfg.Get("msg_topics_show");
            // A stored value of "a,b" splits into two entries, so only li[topic=a] and li[topic=b]
            // under #mnu_setting are looked up.
            if (topics != null)
                msgTopicsShow = topics.Split(',');
            // 消息提示菜单
            if (msgTopicsShow == null) Q("#mnu_setting > li[topic]").SetValue(true, true);
            else
            {
                foreach (var topic in msgTopicsShow)
                {
                    Element msgTopic = Q(string.Format("#mnu_setting > li[topic={0}]", topic));
                    if(msgTopic.ToBool()) msgTopic.SetValue(true,true);
                }
            }

            try
            {
                // 提示声音
                if (LDB.Cfg.Get("msg_play_audio", 1).ToBool())
                {
                    Q("#play_msg_audio").SetValue(true, true);
                    msgAudio = new WaveOut();
                    msgAudio.Load('m', "/wav/ring.wav");
                    msgAudio.Open();
                }
            }catch(Exception ex){ ShowException(ex); }
           
        }

        private void OnIncomingMessage(Dictionary<string, object> msg)
        {
        }

        void OnTipMessage()
        {
        }
    }
}
