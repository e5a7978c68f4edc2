/*
 * Maps a numeric print method to a print service; the five instances are built once when the class
 * initialises and shared by every caller.
 */
using Htmlayout;
using System.Collections.Generic;

namespace RaldeRix.Control
{
    public class PrintFactory
    {
        /// <summary>
        /// 电子面单/云打印方式
        /// 1 菜鸟本地打印组件
        /// 2 拼多多云打印组件
        /// 3 云集物流平台打印组件
        /// 4 京东自营面单打印组件
        /// 5 抖音打印组件
        /// </summary>
        static Dictionary<int, CloudPrint> componentPrintServiceMap = new Dictionary<int, CloudPrint>()
        {
            {1,new CaiNiaoPrint() },
            {2,new PddPrint() },
            {3, new YunJiPrint() },
            {4,new JDPrint() },
            {5, new TikTokPrint() }
        };
        public static CloudPrint getInstance(int printMethod)
        { 
            // Any other method number throws KeyNotFoundException from the dictionary indexer.
            return componentPrintServiceMap[printMethod];
        }
    }
}
