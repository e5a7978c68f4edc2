namespace RaldeRix.Model
{
    /// <summary>
    /// Codes keep fixed numeric values, so existing numbers must not be renumbered; 9 and 16 are
    /// unused gaps.
    /// </summary>
    public enum DbErrorCode : int
    {
        DBE_NO_ERROR = 0,              // success
        DBE_DRIVER_NOT_FOUND = 1,      // database driver not found
        DBE_INVALID_DRIVER = 2,        // invalid database driver
        DBE_INVALID_CONNECT_PARAMS = 3,// invalid database connect params
        DBE_INVALID_VERSION = 4,       // invalid version
        DBE_REDIRECT_TOO_TIMES = 5,    // too many times of redirect
        DBE_ALREADY_CONNECTED = 6,     // already connected to database
        DBE_INVALID_LICENSE = 7,       // inivalid license
        DBE_SIGN_EXPIRED = 8,          // the license was already expired
        DBE_INVALID_PWD = 10,          // user account or password is not correct
        DBE_REACH_LIMIT = 11,          // over spec limit
        DBE_DB_CONFIG = 12,            // database configuration wrong in ini file
        DBE_CLIENT_MUST_UPDATE = 13,   // client must update before connecting to server        
        DBE_DB_MUST_UPDATE = 14,       // database must update to new version
        DBE_DB_ACCOUNT_DISABLED = 15,  // DB account was disabled
        DBE_NEED_EXTRA_AUTH = 17,      // DB account need extra auth
        DBE_TIMEOUT = 18,              // server response timeout

        /// <summary>
        /// Codes 19 to 30 are connection and transport failures and 41 to 49 are request and result
        /// failures.
        /// </summary>
        DBE_OTHER_ERROR = 19,          // other errors
        DBE_ERR_REDIRECT = 20,         // 重定向连接失败
        DBE_DISCONNECTED = 21,         // 通信链路已断开
        DBE_OS_RESOURCE = 22,          // 系统资源不足
        DBE_NETWORK = 23,              // 网络错误
        DBE_INVALID_PACKET = 24,       // 发收不同错误
        DBE_FULL_OF_BUFFER = 25,       // 缓冲区满，响应客户端耗尽内存
        DBE_CMD_PROCESS = 26,          // 服务端处理指令失败，非INI_REPONSE状态

        DBE_NETWORK_DNS = 27,          // 网络错误:无法解析服务器名称(DNS) 客户端DNS或者服务器指向错误
        DBE_NETWORK_UNREACH = 28,      // 网络错误:网关或者路由器出错 网关配置错误
        DBE_NETWORK_TIMEOUT = 29,      // 网络错误:网络超时 网关或者路由器出错 
        DBE_NETWORK_REFUSE = 30,       // 网络错误:连接被拒绝 服务器负载过高 或者未开启/初始化完成

        /// <summary>
        /// 40 stands apart from the network range and asks the client to reconnect to the last
        /// server that worked.
        /// </summary>
        DBE_NEED_RECONNECT_LAST = 40,  // 需要连接上次成功的服务器

        DBE_INVALID_PARAMS = 41,       // invalid params
        DBE_NO_RESULT = 42,            // no result
        DBE_COLUMN_NOT_FOUND = 43,     // colunm not found
        DBE_NULL_FIELD = 44,           // null field
        DBE_OUT_OF_RANGE = 45,         // out of range
        DBE_DB_LOST = 46,              // database lost
        DBE_SQL_NOT_FOUND = 47,        // SQL not found
        DBE_OPERATION_ABORT = 48,      // operation abort
        DBE_CMD_BUSY = 49,             // command busy

        // Database common errror
        DEB_DATABASE = 100,            // database error
        /// <summary>
        /// 100 and above are database-side errors; 101 is a duplicate key.
        /// </summary>
        DBE_DUPLICATE_KEY = 101,       // DUPLICATE KEY
    }
}
