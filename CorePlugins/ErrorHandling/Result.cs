namespace CorePlugins.ErrorHandling
{
    /// <summary>
    /// The value of a result that carries nothing when it succeeds.
    /// </summary>
    public readonly struct None
    {
    }

    /// <summary>
    /// Either the value of an operation that succeeded or what made it fail; Match hands whichever
    /// it holds to the matching function.
    /// </summary>
    public readonly struct Result<TValue, TError>
    {
        private readonly TValue m_value;
        private readonly TError m_error;

        public bool IsSuccess { get; }

        private Result(bool isSuccess, TValue value, TError error)
        {
            IsSuccess = isSuccess;
            m_value = value;
            m_error = error;
        }

        public static Result<TValue, TError> Success(TValue value) => new Result<TValue, TError>(true, value, default);

        public static Result<TValue, TError> Failure(TError error) => new Result<TValue, TError>(false, default, error);

        public T Match<T>(Func<TValue, T> success, Func<TError, T> failure) => IsSuccess ? success(m_value) : failure(m_error);
    }
}
