namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// A basic result type with an error indicating failure or success
    /// </summary>
    /// <typeparam name="E">The custom error type</typeparam>
    public class Result<E>
    {
        /// <summary>
        /// Returns true if this result represents success, false if it represents failure.
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// On success this is default(E), for example null for string.
        /// </summary>
        public E Error { get; }

        /// <summary>
        /// Instances are only created through the static factories, which keep IsSuccess and Error
        /// consistent.
        /// </summary>
        protected Result(bool isSuccess, E error)
        {
            IsSuccess = isSuccess;
            Error = error;
        }

        /// <summary>
        /// Create a new success result (no data)
        /// </summary>
        /// <returns>representing success</returns>
        public static Result<E> NewSuccess()
        {
            return new Result<E>(true, default(E));
        }

        /// <summary>
        /// Create a new error result
        /// </summary>
        /// <param name="error">the error to store in the result</param>
        /// <returns>a new result representing failure</returns>
        public static Result<E> NewError(E error)
        {
            return new Result<E>(false, error);
        }

        /// <summary>
        /// Create a new result which may be either success or failure depending on <paramref name="isSuccess"/>
        /// </summary>
        /// <param name="isSuccess">if true, will create a success result. Otherwise, it will create an error result</param>
        /// <param name="error"></param>
        /// <returns>either a success or failure result, depending on <paramref name="isSuccess"/></returns>
        public static Result<E> New(bool isSuccess, E error)
        {
            // When isSuccess is true, error is ignored and Error becomes default(E).
            if (!isSuccess)
            {
                return Result<E>.NewError(error);
            }

            return Result<E>.NewSuccess();
        }

    }

    /// <summary>
    /// Represents the result of a data-providing operation
    /// </summary>
    /// <typeparam name="T">The type of the data provided</typeparam>
    /// <typeparam name="E">The type of error stored in the result if the operation failed</typeparam>
    public class Result<T, E> : Result<E>
    {
        /// <summary>
        /// On failure this is default(T).
        /// </summary>
        public T Value { get; }

        /// <summary>
        /// The error is stored by the base class; the value only by this class.
        /// </summary>
        protected Result(bool isSuccess, T value, E error) : base(isSuccess, error)
        {
            Value = value;
        }

        /// <summary>
        /// Create a new successful result with the provided value
        /// </summary>
        /// <param name="value">the data yielded by the op</param>
        /// <returns>a new Result which is set to success</returns>
        public static new Result<T, E> NewSuccess(T value)
        {
            // The "new" static methods hide the base factories, so Result<T,E>.NewSuccess() with
            // no arguments still returns a plain Result<E>.
            return new Result<T, E>(true, value, default(E));
        }

        /// <summary>
        /// Create a new error result
        /// </summary>
        /// <param name="error">the error stored in the result</param>
        /// <returns>a new Result set to failure with the stored error</returns>
        public static new Result<T, E> NewError(E error)
        {
            return new Result<T, E>(false, default(T), error);
        }

        /// <summary>
        /// Create a new result with the provided data
        /// </summary>
        /// <param name="isSuccess">if true, the new result will be set to success, otherwise it will be set to failure with the provided error</param>
        /// <param name="value">the data yielded by the op</param>
        /// <param name="error">the error to store if isSuccess is false</param>
        /// <returns>either a success result, or failure result depending on <paramref name="isSuccess"/></returns>
        public static new Result<T, E> New(bool isSuccess, T value, E error)
        {
            // When isSuccess is true, error is discarded; when false, value is discarded.
            if (!isSuccess)
            {
                return Result<T, E>.NewError(error);
            }

            return Result<T, E>.NewSuccess(value);
        }

    }
}
