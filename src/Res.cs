namespace RaldeRix.Control
{
    /// <summary>
    /// Names of server commands, as the windows pass them to DB and to the list bindings.
    /// </summary>
    static class Res
    {
        public const string goods_goods_query = "goods_goods_query";
        public const string goods_goods_get = "goods_goods_get";
        public const string goods_goods_delete = "goods_goods_delete";
        public const string goods_goods_restore = "goods_goods_restore";
        public const string goods_goods_cur_select = "goods_goods_cur_select";
        public const string goods_goods_chg_flag = "goods_goods_chg_flag";
        public const string goods_log_by_goodsid = "goods_log_by_goodsid";
        public const string goods_spec_get_bygoodsid = "goods_spec_get_bygoodsid";
        public const string goods_spec_get_bygoodsid_deleted = "goods_spec_get_bygoodsid_deleted";
        public const string sys_import_tmp = "sys_import_tmp";
    }
}
