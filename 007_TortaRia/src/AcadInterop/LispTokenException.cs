/*
 * Exception raised when LISP argument tokens cannot be read or written.
 */
namespace AcadInterop
{
    internal sealed class LispTokenException : System.Exception
    {
        internal LispTokenException(string message) : base(message)
        {
        }
    }
}
