using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Google.Hpe.Utils.Timing;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Util
{
    public class HttpRequestManager : IHttpRequestManager
    {
        public class HttpErrorResponseException : Exception
        {
            public HttpErrorResponseException(string errorMessage, HttpStatusCode statusCode, string responseBody) : base(errorMessage)
            {
                StatusCode = statusCode;
                ResponseBody = responseBody;
            }

            public HttpStatusCode StatusCode { get; }
            public string ResponseBody { get; }
        }

        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// The one-day timeout leaves timing out to the caller's cancellation token. The single
        /// static client is shared by all requests.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient() { Timeout = TimeSpan.FromDays(1) };
        private static readonly TimeSpan _durationThresholdForLogging = TimeSpan.FromSeconds(5);

        public static string UrlEncodedBase64FromBytes(byte[] bytesToEncode)
        {
            // URL-safe Base64 without padding. For example, the single byte 0x01 gives "AQ==" in
            // standard Base64 and "AQ" here.
            return Convert.ToBase64String(bytesToEncode).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] BytesFromUrlEncodedBase64(string base64ToDecode)
        {
            base64ToDecode = base64ToDecode.Replace('-', '+').Replace('_', '/');
            int length = base64ToDecode.Length;
            // Restores padding so the length is a multiple of 4. A length of 2 adds 2 '=', 3 adds
            // 1, and 0 adds none.
            int mod = (length + 3) % 4;
            int pads = 3 - mod;
            if (pads > 0)
            {
                base64ToDecode += new string('=', pads);
            }
            return Convert.FromBase64String(base64ToDecode);
        }

        private readonly ITimer _timer = Clock.Instance;

        Task<TResponse> IHttpRequestManager.SendHeadAsync<TResponse>(string url, Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken)
        {
            return SendRequestAsync(new HttpRequestMessage(HttpMethod.Head, url), parseResponse, cancellationToken);
        }

        Task<TResponse> IHttpRequestManager.SendGetAsync<TResponse>(string url, Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken)
        {
            return SendRequestAsync(new HttpRequestMessage(HttpMethod.Get, url), parseResponse, cancellationToken);
        }

        Task<TResponse> IHttpRequestManager.SendPostUrlEncodedAsync<TResponse>(string url, IEnumerable<KeyValuePair<string, string>> requestBodyFormParams, Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken)
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, url);
            requestMessage.Content = new FormUrlEncodedContent(requestBodyFormParams);
            return SendRequestAsync(requestMessage, parseResponse, cancellationToken);
        }

        Task<TResponse> IHttpRequestManager.SendPostJsonAsync<TResponse>(string url, string jsonPostBody, Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken)
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, url);
            requestMessage.Content = new StringContent(jsonPostBody, Encoding.UTF8, "application/json");
            return SendRequestAsync(requestMessage, parseResponse, cancellationToken);
        }

        private async Task<TResponse> SendRequestAsync<TResponse>(HttpRequestMessage requestMessage, Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken)
        {
            RunningTimer requestTimer = _timer.StartTimer();

            HttpResponseMessage responseMessage;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is still
                // streaming and must be read before the response is disposed below.
                responseMessage = await _httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                TimeSpan responseDuration = requestTimer.Elapsed();
                LogRequestIfSlow(requestMessage, responseDuration, responseDuration);

                // Callers need the WebException with its response, so surface it directly.
                if (e.InnerException is WebException webException)
                {
                    throw webException;
                }

                throw;
            }

            TimeSpan responseSplit = requestTimer.Elapsed();

            using (responseMessage)
            {
                if (!responseMessage.IsSuccessStatusCode)
                {
                    var errorMsg = $"HTTP error {(int)responseMessage.StatusCode}";
                    var statusCode = responseMessage.StatusCode;
                    // The error body is read before throwing so callers can inspect it through
                    // ResponseBody.
                    var responseString = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new HttpErrorResponseException(errorMsg, statusCode, responseString);
                }

                // Parsing has to happen inside the using block, because the streamed content is
                // gone once the response is disposed.
                TResponse result = await parseResponse(responseMessage).ConfigureAwait(false);

                TimeSpan parseSplit = requestTimer.Elapsed();
                LogRequestIfSlow(requestMessage, responseSplit, parseSplit);
                // Cancellation is checked again after parsing, so a parsed result is thrown away
                // if the token fired in the meantime.
                cancellationToken.ThrowIfCancellationRequested();
                return result;
            }
        }

        private void LogRequestIfSlow(HttpRequestMessage requestMessage, TimeSpan responseSplit, TimeSpan parseSplit)
        {
        }
    }
}
