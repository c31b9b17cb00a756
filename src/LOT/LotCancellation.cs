namespace TalroTix.LOT
{
  /// <summary>
  /// A timeout raised by a LOT action operation, kept distinct from a
  /// cancellation of the run.
  /// </summary>
  public sealed class LotActionTimeoutException : TimeoutException
  {
    public LotActionTimeoutException(string message) : base(message) { }
    public LotActionTimeoutException(string message, Exception innerException) : base(message, innerException) { }
  }

  /// <summary>
  /// Distinguishes a genuine cancellation from an operation that timed out on its own.
  /// </summary>
  public static class LotCancellation
  {
    /// <summary>
    /// True when <paramref name="ex"/> is an OperationCanceledException, except a
    /// TaskCanceledException whose InnerException is a TimeoutException.
    /// </summary>
    public static bool IsGenuineCancellation(Exception ex)
    {
      var core = Unwrap(ex);
      if (core is OperationCanceledException)
        return core is not TaskCanceledException { InnerException: TimeoutException };
      return false;
    }

    /// <summary>
    /// Peels AggregateException wrappers down to the single exception they carry.
    /// A flattened aggregate with other than one inner exception is returned as is.
    /// </summary>
    public static Exception Unwrap(Exception ex)
    {
      var e = ex;
      while (e is AggregateException agg)
      {
        var flattened = agg.Flatten();
        if (flattened.InnerExceptions.Count != 1)
          return flattened;
        e = flattened.InnerExceptions[0];
      }
      return e;
    }
  }
}
