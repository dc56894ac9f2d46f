using Google.Hpe.Service.Util;

namespace Google.Hpe.Service.Tests.Accounts;

/// <summary>Stands in for the OAuth servers: records each request, then fails it as an unreachable server would.</summary>
internal sealed class RecordingHttpRequestManager : IHttpRequestManager
{
    public List<(string Url, Dictionary<string, string> Form)> Requests { get; } = new();

    private Task<TResponse> Record<TResponse>(string url, IEnumerable<KeyValuePair<string, string>> form)
    {
        lock (Requests)
        {
            Requests.Add((url, new Dictionary<string, string>(form)));
        }
        return Task.FromException<TResponse>(new HttpRequestException("No server at " + url));
    }

    public Task<TResponse> SendHeadAsync<TResponse>(string url, Func<HttpResponseMessage, Task<TResponse>> parseResponse,
        CancellationToken cancellationToken = default) => Record<TResponse>(url, new Dictionary<string, string>());

    public Task<TResponse> SendGetAsync<TResponse>(string url, Func<HttpResponseMessage, Task<TResponse>> parseResponse,
        CancellationToken cancellationToken = default) => Record<TResponse>(url, new Dictionary<string, string>());

    public Task<TResponse> SendPostUrlEncodedAsync<TResponse>(string url,
        IEnumerable<KeyValuePair<string, string>> requestBodyFormParams,
        Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken = default) =>
        Record<TResponse>(url, requestBodyFormParams);

    public Task<TResponse> SendPostJsonAsync<TResponse>(string url, string jsonPostBody,
        Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken = default) =>
        Record<TResponse>(url, new Dictionary<string, string>());
}
