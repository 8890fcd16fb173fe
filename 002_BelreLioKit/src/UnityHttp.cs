/*
 * Wraps UnityWebRequest GET and POST calls as Tasks that resolve to an HttpResult. Get and Post
 * each create a completion source, reject an already-cancelled token at once, and queue Start on
 * the main thread through MainThread.Run. Start builds the request, sets headers and a
 * whole-second timeout, and links the token to an abort. When the request finishes, the completion
 * source gets the status code, body and a network-error flag. Failures to build the request also
 * resolve as a result rather than a thrown exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using BelreLio.Kit.Core;
using UnityEngine.Networking;

namespace BelreLio.Kit
{
    public sealed class UnityHttp : IHttp
    {
        public Task<HttpResult> Get(string url, string bearer, int timeoutMs, CancellationToken ct)
        {
            // Continuations are forced off the completing thread, so awaiting code does not run
            // inline inside the completed callback.
            var tcs = new TaskCompletionSource<HttpResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (ct.IsCancellationRequested) { tcs.TrySetCanceled(); return tcs.Task; }
            MainThread.Run(() => Start(url, bearer, timeoutMs, ct, tcs));
            return tcs.Task;
        }

        public Task<HttpResult> Post(string url, string bearer, string jsonBody, int timeoutMs, CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<HttpResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (ct.IsCancellationRequested) { tcs.TrySetCanceled(); return tcs.Task; }
            // A null body is sent as an empty JSON object; any non-null postBody makes Start build
            // a POST.
            MainThread.Run(() => Start(url, bearer, timeoutMs, ct, tcs, jsonBody ?? "{}"));
            return tcs.Task;
        }

        static void Start(string url, string bearer, int timeoutMs, CancellationToken ct,
            TaskCompletionSource<HttpResult> tcs, string postBody = null)
        {
            // The token can be cancelled between queueing and running, so it is checked again
            // here.
            if (ct.IsCancellationRequested) { tcs.TrySetCanceled(); return; }

            UnityWebRequest req;
            // If building the request throws, the task resolves with status 0, a null body and the
            // network-error flag set.
            try
            {
                if (postBody == null) req = UnityWebRequest.Get(url);
                else
                {
                    req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postBody));
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Content-Type", "application/json");
                }
            }
            catch (Exception) { tcs.TrySetResult(new HttpResult(0, null, true)); return; }

            // The timeout is rounded up to whole seconds, with a minimum of 1: 1500 ms gives
            // 2499/1000 = 2, and 0 or negative values give 1.
            // A header value the request rejects resolves the same way as a failed build.
            try
            {
                req.timeout = Math.Max(1, (timeoutMs + 999) / 1000);
                if (!string.IsNullOrEmpty(bearer))
                    req.SetRequestHeader("Authorization", "Bearer " + bearer);
                req.SetRequestHeader("Accept", "application/json");
            }
            catch (Exception) { req.Dispose(); tcs.TrySetResult(new HttpResult(0, null, true)); return; }

            // The cancel callback may run on any thread, so the abort is marshalled to the main
            // thread; whichever of TrySetCanceled and the completed handler's TrySetResult comes
            // first decides the task's outcome.
            var reg = ct.Register(() => MainThread.Run(() =>
            {
                try { req.Abort(); } catch (Exception) { }
                tcs.TrySetCanceled();
            }));

            var op = req.SendWebRequest();
            op.completed += _ =>
            {
                // Dropping the registration first keeps a later cancel from aborting a request
                // that is about to be disposed.
                reg.Dispose();
                // Only connection and data-processing failures set the flag; HTTP error statuses
                // arrive as a normal code and body with the flag false.
                var neterr = req.result == UnityWebRequest.Result.ConnectionError
                          || req.result == UnityWebRequest.Result.DataProcessingError;
                tcs.TrySetResult(new HttpResult((int)req.responseCode, req.downloadHandler?.text, neterr));
                // Disposal comes after the body text is read, because the download handler belongs
                // to the request.
                req.Dispose();
            };
        }
    }
}
