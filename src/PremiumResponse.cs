namespace Selbevan.Client
{
    /// <summary>How a premium call ended: the HTTP status (0 when no answer came), the error code, and the server's Retry-After.</summary>
    public sealed class PremiumResponse
    {
        public bool Ok { get; private set; }
        public int Status { get; private set; }
        /// <summary>Empty when the call succeeded.</summary>
        public string Code { get; private set; } = "";
        /// <summary>Seconds the server asked to wait before trying again; zero when it named none.</summary>
        public float RetryAfter { get; private set; }

        public static PremiumResponse Success(int status) => new PremiumResponse { Ok = true, Status = status };

        public static PremiumResponse Failure(int status, string code, float retryAfter) =>
            new PremiumResponse { Status = status, Code = code ?? "", RetryAfter = retryAfter };

        public static PremiumResponse Of(ApiException e) => Failure(e.Status, e.Code, e.RetryAfterSeconds);
    }
}
