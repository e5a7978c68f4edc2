namespace CommonUtil
{
    /// <summary>
    /// A value passed by reference through calls that cannot take a ref parameter (lambdas,
    /// stored jobs): the callee reads and updates Value, the caller sees the change.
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
