/*
 * Holds the packaging-machine settings read from DB.Cfg: four field names used for scanned data,
 * the LAN port, the interface path and the LAN-mode flag. It also holds a WebSocket URL built from
 * the port and path. Callers get the one shared instance through GetInstance, which builds it on
 * first use. The private constructor reads every key once, and the read-only properties expose
 * those values afterwards.
 */
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// 自动打包机配置模块
    /// </summary>
    public class SinglePackageMachineConfig
    {
        /// <summary>
        /// WebSocket服务地址
        /// </summary>
        private const string WS_LOCAL_HOST = "ws://127.0.0.1:";

        /// <summary>
        /// 打包机配置对象
        /// </summary>
        private static SinglePackageMachineConfig PackageMachineConfigInstance;

        /// <summary>
        /// 是否打开局域网模式 -- 单验界面
        /// </summary>
        private bool openLAN;
        /// <summary>
        /// 物流公司对应的字段名
        /// </summary>
        private string autoPackageLogisticsCompany = "ExpressCompanyCode";
        /// <summary>
        /// 物流单号对应的字段名
        /// </summary>
        private string autoPackageLogisticsNo = "ExpressFaceCode";
        /// <summary>
        /// 来源单号对应的字段名
        /// </summary>
        private string autoPackageSrcOmsNo = "OrderId";
        /// <summary>
        /// 扫描条码对应的字段名
        /// </summary>
        private string autoPackageBarcode = "Sku";
        /// <summary>
        /// 自动打包机接口名
        /// </summary>
        private string autoPackageMachineInterfaceName = "/SmartPack/Examine";
        /// <summary>
        /// 自动打包机局域网通讯端口
        /// </summary>
        private int autoPackageMachineLANPort = 8080;

        /// <summary>
        /// 封装要发送的WebSocket请求
        /// </summary>
        private string packageRequestUrl = string.Empty;

        /// <summary>
        /// 打包机配置私有构造函数
        /// </summary>
        private SinglePackageMachineConfig()
        {
            // Each setting is read with a default equal to its field initializer, so a missing key
            // leaves the value as initialized. The port and interface keys and defaults are the
            // same ones AutoPackageSettingWindow edits.
            openLAN = DB.Cfg.Get("open_LAN_in_single_inspection", false);
            autoPackageLogisticsCompany = DB.Cfg.Get("auto_package_logistics_company", "ExpressCompanyCode");
            autoPackageLogisticsNo = DB.Cfg.Get("auto_package_logistics_no", "ExpressFaceCode");
            autoPackageBarcode = DB.Cfg.Get("auto_package_barcode", "Sku");
            autoPackageSrcOmsNo = DB.Cfg.Get("auto_package_src_oms_no", "OrderId");
            autoPackageMachineLANPort = DB.Cfg.Get("auto_package_machine_LAN_port", 8080);
            autoPackageMachineInterfaceName = DB.Cfg.Get("auto_package_machine_interface_name", "/SmartPack/Examine");
            packageRequestUrl = WS_LOCAL_HOST + autoPackageMachineLANPort + autoPackageMachineInterfaceName;
        }


        /// <summary>
        /// 获取发送WebSocket请求地址
        /// </summary>
        public string PackageRequestUrl { get { return packageRequestUrl; } }
        /// <summary>
        /// 获取打包机扫描条码对应的字段名
        /// </summary>
        public string AutoPackageBarcode { get { return autoPackageBarcode; } }
        /// <summary>
        /// 获取打包机扫描物流单号对应的字段名
        /// </summary>
        public string AutoPackageLogisticsNo { get { return autoPackageLogisticsNo; } }
        /// <summary>
        /// 获取打包机扫描来源单号对应的字段名
        /// </summary>
        public string AutoPackageSrcOmsNo { get { return autoPackageSrcOmsNo; } }
        /// <summary>
        /// 获取物流公司对应的字段名
        /// </summary>
        public string AutoPackageLogisticsCompany { get { return autoPackageLogisticsCompany; } }
        /// <summary>
        /// 获取打包机接口名
        /// </summary>
        public string AutoPackageMachineInterfaceName { get { return autoPackageMachineInterfaceName; } }
        /// <summary>
        /// 获取打包机局域网端口
        /// </summary>
        public int AutoPackageMachineLANPort { get { return autoPackageMachineLANPort; } }
        /// <summary>
        /// 获取是否打开局域网模式
        /// </summary>
        public bool OpenLAN { get { return openLAN; } }


        /// <summary>
        /// 获取打包机配置对象
        /// </summary>
        public static SinglePackageMachineConfig GetInstance()
        {
            // The first call runs the constructor and caches the result. Every later call returns
            // that same object without rereading DB.Cfg.
            if (PackageMachineConfigInstance == null)
            {
                // The instance is kept in a static field that nothing shown resets, so values
                // saved to DB.Cfg after this point are not reflected in it.
                PackageMachineConfigInstance = new SinglePackageMachineConfig();
            }
            return PackageMachineConfigInstance;
        }
    }
}
