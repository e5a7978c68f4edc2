namespace CommonUtil
{
    /// <summary>
    /// A value that a called method reads and updates for its caller, held by reference (a
    /// running sequence number, a count the callee adds to).
    /// </summary>
    public class RefValue<T>
    {
        public T Value { get; set; }

        public RefValue()
        {
        }

        public RefValue(T value)
        {
            Value = value;
        }
    }
}
