/*
 * HTTP abstraction: GET and POST calls taking a bearer token, a timeout in milliseconds and
 * cancellation, each returning an HttpResult asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BelreLio.Kit.Core
{
    public interface IHttp
    {
        Task<HttpResult> Get(string url, string bearer, int timeoutMs, CancellationToken ct);
        Task<HttpResult> Post(string url, string bearer, string jsonBody, int timeoutMs, CancellationToken ct);
    }
}
