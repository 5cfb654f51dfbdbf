using System;

namespace Selbevan.Client
{
    /// <summary>
    /// A refused REST call: the HTTP status (0 when no answer came), the error code from the
    /// answer's body, and the server's Retry-After in seconds (0 when it gave none).
    /// </summary>
    public class ApiException : Exception
    {
        public int Status { get; }
        public string Code { get; }
        public int RetryAfterSeconds { get; }

        public ApiException(int status, string code, int retryAfterSeconds)
            : base(code + " (" + status + ")")
        {
            Status = status;
            Code = code ?? "";
            RetryAfterSeconds = retryAfterSeconds;
        }
    }
}
