/*
 * Defines the HTTP seam both clients run on. IHttp performs a GET or a JSON POST with an optional
 * bearer token, a deadline and a cancellation token, and returns an HttpResult. Callers branch on
 * the result's status, body and transport-failure flag instead of catching exceptions.
 */
using System.Threading.Tasks;

namespace BelreLio.Kit.Core
{
    /// <summary>
    /// One HTTP answer as the kit core sees it: every HTTP status is a value, not an
    /// exception — the classifier (BelreLioClient.Classify) needs 401/403/404/429/5xx
    /// as branches, and transport failures report Status == 0 with NetworkError == true.
    /// </summary>
    public readonly struct HttpResult
    {
        public readonly int Status;
        public readonly string Body;
        /// <summary>
        /// Callers also test Status == 0 or Status &lt; 200 on their own, so an implementation that
        /// reports 0 without this flag is still treated as a failed request.
        /// </summary>
        public readonly bool NetworkError;

        public HttpResult(int status, string body, bool networkError)
        {
            Status = status;
            Body = body;
            NetworkError = networkError;
        }
    }

    /// <summary>
    /// The one engine-dependent seam under the kit core: adapters back it with their
    /// engine's HTTP stack, or a test fake.
    /// </summary>
    public interface IHttp
    {
        /// <summary>GET a URL, with an optional bearer token.</summary>
        Task<HttpResult> Get(string url, string bearerToken, int timeoutMs,
            System.Threading.CancellationToken ct);

        /// <summary>POST a JSON body to a URL, with an optional bearer token.</summary>
        Task<HttpResult> Post(string url, string bearerToken, string jsonBody, int timeoutMs,
            System.Threading.CancellationToken ct);
    }
}
