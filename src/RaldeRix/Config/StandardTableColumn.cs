namespace RaldeRix.Config
{
    /// <summary>
    /// The names of the standard table columns that the windows read and write by name.
    /// </summary>
    public static class StandardTableColumn
    {
        public const string SHOP_ID = "shop_id";
    }
}
