/*
 * Exception whose flag records whether the HTTP status code it was built from counts as
 * definitive.
 */
namespace QianchuanAuto {
    internal sealed class RenbetixApiException : System.Exception {
        internal readonly bool Definitive;
        internal RenbetixApiException(string message, int status) : base(message) {
            // True for 4xx except 408 and 429: 404 gives true, while 429 and 503 give false.
            Definitive = status >= 400 && status < 500 && status != 408 && status != 429;
        }
    }
}
