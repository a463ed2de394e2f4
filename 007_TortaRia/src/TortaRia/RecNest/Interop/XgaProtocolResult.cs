/*
 * Holds the outcome of a protocol operation: on success, a value with a null error code and
 * message; on failure, the type's default value with an error code and message. Instances come
 * only from the internal Ok and Fail factories and never change.
 */
namespace TortaRia.RecNest.Interop
{
    public sealed class XgaProtocolResult<T>
    {
        private readonly bool _success;
        private readonly T _value;
        private readonly string _errorCode;
        private readonly string _message;

        private XgaProtocolResult(bool success, T value, string errorCode, string message)
        {
            _success = success;
            _value = value;
            _errorCode = errorCode;
            _message = message;
        }

        public bool Success => _success;
        public T Value => _value;
        public string ErrorCode => _errorCode;
        public string Message => _message;

        internal static XgaProtocolResult<T> Ok(T value)
        {
            return new XgaProtocolResult<T>(true, value, null, null);
        }

        internal static XgaProtocolResult<T> Fail(string errorCode, string message)
        {
            return new XgaProtocolResult<T>(false, default(T), errorCode, message);
        }
    }
}
