namespace Google.Hpe.Service.Util;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;

/// <summary>
/// Sends HTTP requests and parses their responses.
/// </summary>
public interface IHttpRequestManager
{
    /// <summary>
    /// Sends a head request, parses the response and returns its content.
    /// </summary>
    /// <typeparam name="TResponse">Type to which response should be parsed to.</typeparam>
    /// <param name="url">url to send request to</param>
    /// <param name="parseResponse">method to parse http response to <typeparamref name="TResponse"/></param>
    /// <param name="cancellationToken">token to cancel the request</param>
    /// <returns>TResponse</returns>
    Task<TResponse> SendHeadAsync<TResponse>(
        string url,
        Func<HttpResponseMessage, Task<TResponse>> parseResponse,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends request to <paramref name="url"/>, parses the response and returns its content.
    /// </summary>
    /// <typeparam name="TResponse">Type to which response should be parsed to.</typeparam>
    /// <param name="url">url to send request to</param>
    /// <param name="parseResponse">method to parse http response to <typeparamref name="TResponse"/></param>
    /// <param name="cancellationToken">token to cancel the request</param>
    /// <returns>TResponse</returns>
    Task<TResponse> SendGetAsync<TResponse>(
        string url,
        Func<HttpResponseMessage, Task<TResponse>> parseResponse,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends post request with application/x-www-form-urlencoded post content to <paramref name="url"/>,
    /// parses the response and returns its content.
    /// </summary>
    /// <typeparam name="TResponse">Type to which response should be parsed to.</typeparam>
    /// <param name="url">URL to send request to.</param>
    /// <param name="requestBodyFormParams">Form parameters to be sent in request's body.</param>
    /// <param name="parseResponse">Method to parse http response to <typeparamref name="TResponse"/>.</param>
    /// <param name="cancellationToken">Token to cancel the request.</param>
    /// <returns>Response parsed to <typeparamref name="TResponse"/>.</returns>
    Task<TResponse> SendPostUrlEncodedAsync<TResponse>(
        string url,
        IEnumerable<KeyValuePair<string, string>> requestBodyFormParams,
        Func<HttpResponseMessage, Task<TResponse>> parseResponse,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends post request with JSON object to <paramref name="url"/>, parses the response and returns its content.
    /// </summary>
    /// <typeparam name="TResponse">Type to which response should be parsed to.</typeparam>
    /// <param name="url">URL to send request to.</param>
    /// <param name="jsonPostBody">JSON object string to be sent in raw in request's body.</param>
    /// <param name="parseResponse">Method to parse http response to <typeparamref name="TResponse"/>.</param>
    /// <param name="cancellationToken">Token to cancel the request.</param>
    /// <returns>Response parsed to <typeparamref name="TResponse"/>.</returns>
    Task<TResponse> SendPostJsonAsync<TResponse>(
        string url,
        string jsonPostBody,
        Func<HttpResponseMessage, Task<TResponse>> parseResponse,
        CancellationToken cancellationToken = default);
}
