namespace RaldeRix.Config
{
    /// <summary>
    /// Names of the columns of the server's tables, for code that names them through constants
    /// rather than as literals (the consumables screens): each is the column name itself, as the
    /// screens beside them spell it ("consume_out_id", "img_url", ...).
    /// </summary>
    public static class StandardTableColumn
    {
        public const string REC_ID = "rec_id";
        public const string SHOP_ID = "shop_id";
        public const string SEQ = "seq";
        public const string MESSAGE = "message";
        public const string CONSUME_ID = "consume_id";
        public const string CONSUME_NO = "consume_no";
        public const string CONSUME_CODE = "consume_code";
        public const string CONSUME_NAME = "consume_name";
        public const string CONSUME_OUT_ID = "consume_out_id";
        public const string CONSUME_OUT_NO = "consume_out_no";
        public const string IMG_URL = "img_url";
        public const string NUM = "num";
        public const string PRICE = "price";
        public const string REMARK = "remark";
    }
}
