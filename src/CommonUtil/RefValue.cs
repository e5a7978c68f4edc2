namespace CommonUtil
{
    /// <summary>
    /// A value passed by reference through calls that cannot take a ref parameter (a running
    /// sequence number that the print data builders advance).
    /// </summary>
    public class RefValue<T>
    {
        public T Value;

        public RefValue(T value)
        {
            Value = value;
        }
    }
}
