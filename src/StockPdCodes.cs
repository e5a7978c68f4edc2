namespace RaldeRix.Model
{
    /// <summary>
    /// Status numbers of a stock count (pd) order that the screens compare against. 30 is the
    /// order waiting to be counted (StockPdEntryWindow picks only those); the partly counted one
    /// comes next, its number is not in these sources.
    /// </summary>
    public static class Consts
    {
        public const int BILL_NEW = 30;
        public const int BILL_PART = BILL_NEW + 1;
    }
}
