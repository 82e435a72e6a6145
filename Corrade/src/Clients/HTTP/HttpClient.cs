using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Serialization;
using Newtonsoft.Json;
using Encoding = System.Text.Encoding;
using Properties = Corrade.Properties;

namespace Corrade.Clients.HTTP;

/// <summary>
/// Wraps System.Net.Http.HttpClient so that every verb returns a result object instead of throwing:
/// a non-success status gives a result with only StatusCode set, and any exception gives a result
/// with only Exception set.
/// </summary>
public class HttpClient : IDisposable
{
    private readonly CancellationToken _cancellationToken;
    private readonly string _mediaType;
    /// <summary>
    /// Passing false omits the byte-order mark, so string bodies start directly with their first
    /// character.
    /// </summary>
    private readonly Encoding _utf8Encoding = new UTF8Encoding(false);
    private System.Net.Http.HttpClient _httpClient;
    private HttpClientHandler _httpClientHandler;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;

    /// <summary>
    /// The parameterless constructor leaves the inner client null, so any request made on such an
    /// instance fails and comes back as a result carrying the exception.
    /// </summary>
    public HttpClient()
    {
    }

    public HttpClient(
        ProductInfoHeaderValue userAgent,
        CookieContainer cookieContainer,
        int timeout,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken) : this()
    {
        _configuration = configuration;
        // The handler is removed again in Dispose; without that removal the configuration would
        // keep this client reachable.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        _log = log;
        _cancellationToken = cancellationToken;
        _httpClientHandler = new HttpClientHandler
        {
            CookieContainer = cookieContainer,
            UseCookies = true,
            ClientCertificateOptions = ClientCertificateOption.Automatic
        };
        if (_httpClientHandler.SupportsRedirectConfiguration)
        {
            _httpClientHandler.AllowAutoRedirect = true;
        }
        if (_httpClientHandler.SupportsAutomaticDecompression)
        {
            _httpClientHandler.AutomaticDecompression = DecompressionMethods.All;
        }
        // Passing false means disposing the inner client leaves the handler alive, which is why
        // Dispose releases both of them explicitly.
        _httpClient = new System.Net.Http.HttpClient(_httpClientHandler, false);
        _httpClient.DefaultRequestHeaders.UserAgent.Add(userAgent);
        // The timeout is taken as milliseconds, so a value of 30000 allows 30 seconds per request.
        _httpClient.DefaultRequestHeaders.Add(@"Accept", @"*/*");
        _httpClient.Timeout = TimeSpan.FromMilliseconds(timeout);
        // The media type is fixed here from the configuration at construction time; a later change
        // to ScriptLanguage does not alter it for this instance.
        switch (_configuration.ScriptLanguage)
        {
            case @"WAS":
                _mediaType = @"application/x-www-form-urlencoded";
                break;

            case @"JSON":
                _mediaType = @"application/json";
                break;

            default:
                // An unknown or unset language is logged as a warning and falls back to text/plain
                // rather than stopping construction.
                _log.Warn(new LogMessage(new object[] { Properties.Strings.No_scripting_language_set }));
                _mediaType = @"text/plain";
                break;
        }
    }

    /// <summary>
    /// Fields are nulled after disposal so that a second call to Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }
        if (_httpClient != null)
        {
            _httpClient.Dispose();
            _httpClient = null;
        }
        if (_httpClientHandler != null)
        {
            _httpClientHandler.Dispose();
            _httpClientHandler = null;
        }
    }

    public async Task<PutResult> Put(string url, byte[] data, CancellationToken cancellationToken)
    {
        try
        {
            // Credentials written in the address, such as user:pass@host, become a Basic
            // Authorization header below; the user-info text is unescaped, then Base64-encoded.
            var uri = new Uri(url, UriKind.RelativeOrAbsolute);
            using var content = new ByteArrayContent(data);
            using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, uri) { Content = content };
            if (!string.IsNullOrEmpty(uri.UserInfo))
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                    @"Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri.UserInfo))));
            // This reads the request body into memory and discards the bytes; it is null-safe,
            // since requests without content yield an empty array.
            await GetHttpContent(httpRequestMessage.Content);
            // Linking the tokens cancels the request when either the client-wide token or the
            // per-call token fires.
            using var combinedCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken);
            using var response = await _httpClient.SendAsync(httpRequestMessage,
                combinedCancellationTokenSource.Token);
            // On a non-success status the response body is not read, so Body stays null.
            if (!response.IsSuccessStatusCode)
                return new PutResult
                {
                    StatusCode = response.StatusCode
                };
            return new PutResult
            {
                StatusCode = response.StatusCode,
                Body = await GetHttpContent(response.Content)
            };
        }
        catch (Exception e)
        {
            return new PutResult
            {
                Exception = e
            };
        }
    }

    /// <summary>
    /// The string is sent as UTF-8 under the media type chosen from the scripting language.
    /// </summary>
    public async Task<PutResult> Put(string url, string data, CancellationToken cancellationToken)
    {
        try
        {
            var uri = new Uri(url, UriKind.RelativeOrAbsolute);
            using var content = new StringContent(data, _utf8Encoding, _mediaType);
            using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, uri) { Content = content };
            if (!string.IsNullOrEmpty(uri.UserInfo))
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                    @"Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri.UserInfo))));
            await GetHttpContent(httpRequestMessage.Content);
            using var combinedCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken);
            using var response = await _httpClient.SendAsync(httpRequestMessage,
                combinedCancellationTokenSource.Token);
            if (!response.IsSuccessStatusCode)
                return new PutResult
                {
                    StatusCode = response.StatusCode
                };
            return new PutResult
            {
                StatusCode = response.StatusCode,
                Body = await GetHttpContent(response.Content)
            };
        }
        catch (Exception e)
        {
            return new PutResult
            {
                Exception = e
            };
        }
    }

    /// <summary>
    /// Sends a PUT with no body; GetHttpContent returns an empty array for the null content.
    /// </summary>
    public async Task<PutResult> Put(string url, CancellationToken cancellationToken)
    {
        try
        {
            var uri = new Uri(url, UriKind.RelativeOrAbsolute);
            using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, uri);
            if (!string.IsNullOrEmpty(uri.UserInfo))
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                    @"Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri.UserInfo))));
            await GetHttpContent(httpRequestMessage.Content);
            using var combinedCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken);
            using var response = await _httpClient.SendAsync(httpRequestMessage,
                combinedCancellationTokenSource.Token);
            if (!response.IsSuccessStatusCode)
                return new PutResult
                {
                    StatusCode = response.StatusCode
                };
            return new PutResult
            {
                StatusCode = response.StatusCode,
                Body = await GetHttpContent(response.Content)
            };
        }
        catch (Exception e)
        {
            return new PutResult
            {
                Exception = e
            };
        }
    }

    public async Task<DeleteResult> Delete(string url, string message, CancellationToken cancellationToken)
    {
        try
        {
            var uri = new Uri(url, UriKind.RelativeOrAbsolute);
            using var content = new StringContent(message, _utf8Encoding, _mediaType);
            using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Delete, uri) { Content = content };
            if (!string.IsNullOrEmpty(uri.UserInfo))
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                    @"Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri.UserInfo))));
            await GetHttpContent(httpRequestMessage.Content);
            using var combinedCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken);
            using var response = await _httpClient.SendAsync(httpRequestMessage,
                combinedCancellationTokenSource.Token);
            if (!response.IsSuccessStatusCode)
                return new DeleteResult
                {
                    StatusCode = response.StatusCode
                };
            return new DeleteResult
            {
                StatusCode = response.StatusCode,
                Body = await GetHttpContent(response.Content)
            };
        }
        catch (Exception e)
        {
            return new DeleteResult
            {
                Exception = e
            };
        }
    }

    public async Task<DeleteResult> Delete(string url, CancellationToken cancellationToken)
    {
        try
        {
            var uri = new Uri(url, UriKind.RelativeOrAbsolute);
            // Unlike the other methods, the request is built from the raw string rather than the
            // parsed Uri, although the credentials still come from the parsed form.
            using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Delete, url);
            if (!string.IsNullOrEmpty(uri.UserInfo))
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                    @"Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri.UserInfo))));
            await GetHttpContent(httpRequestMessage.Content);
            using var combinedCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken);
            using var response = await _httpClient.SendAsync(httpRequestMessage,
                combinedCancellationTokenSource.Token);
            if (!response.IsSuccessStatusCode)
                return new DeleteResult
                {
                    StatusCode = response.StatusCode
                };
            return new DeleteResult
            {
                StatusCode = response.StatusCode,
                Body = await GetHttpContent(response.Content)
            };
        }
        catch (Exception e)
        {
            return new DeleteResult
            {
                Exception = e
            };
        }
    }

    /// <summary>
    /// The dictionary is sent as JSON when the configured media type is JSON, else form-encoded by
    /// KeyValue.Encode. The linked token is passed on and linked again with the client token
    /// inside.
    /// </summary>
    public async Task<PostResult> Post(string url, Dictionary<string, string> message,
        CancellationToken cancellationToken)
    {
        try
        {
            using var combinedCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken);
            return await Post(url,
                _mediaType == @"application/json" ? JsonConvert.SerializeObject(message) : KeyValue.Encode(message),
                combinedCancellationTokenSource.Token);
        }
        catch (Exception e)
        {
            return new PostResult
            {
                Exception = e
            };
        }
    }

    public async Task<PostResult> Post(string url, string message, CancellationToken cancellationToken)
    {
        try
        {
            var uri = new Uri(url, UriKind.RelativeOrAbsolute);
            using var content = new StringContent(message, _utf8Encoding, _mediaType);
            using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uri) { Content = content };
            if (!string.IsNullOrEmpty(uri.UserInfo))
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                    @"Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri.UserInfo))));
            await GetHttpContent(httpRequestMessage.Content);
            using var combinedCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken);
            using var response = await _httpClient.SendAsync(httpRequestMessage,
                combinedCancellationTokenSource.Token);
            if (!response.IsSuccessStatusCode)
                return new PostResult
                {
                    StatusCode = response.StatusCode
                };
            return new PostResult
            {
                StatusCode = response.StatusCode,
                Body = await GetHttpContent(response.Content)
            };
        }
        catch (Exception e)
        {
            return new PostResult
            {
                Exception = e
            };
        }
    }

    public async Task<GetResult> Get(string url, Dictionary<string, string> message,
        CancellationToken cancellationToken)
    {
        try
        {
            using var combinedCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken);
            // The encoded pairs are appended after a "?", so a url that already holds a query
            // would end up with a second "?".
            return await Get($"{url}?{KeyValue.Encode(message)}",
                combinedCancellationTokenSource.Token);
        }
        catch (Exception e)
        {
            return new GetResult
            {
                Exception = e
            };
        }
    }

    public async Task<GetResult> Get(string url, CancellationToken cancellationToken)
    {
        try
        {
            var uri = new Uri(url, UriKind.RelativeOrAbsolute);
            using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, uri);
            if (!string.IsNullOrEmpty(uri.UserInfo))
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                    @"Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri.UserInfo))));
            await GetHttpContent(httpRequestMessage.Content);
            using var combinedCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken);
            using var response = await _httpClient.SendAsync(httpRequestMessage,
                combinedCancellationTokenSource.Token);
            if (!response.IsSuccessStatusCode)
                return new GetResult
                {
                    StatusCode = response.StatusCode
                };
            return new GetResult
            {
                StatusCode = response.StatusCode,
                Body = await GetHttpContent(response.Content)
            };
        }
        catch (Exception e)
        {
            return new GetResult
            {
                Exception = e
            };
        }
    }

    /// <summary>
    /// Returns an empty array rather than null when there is no content.
    /// </summary>
    private static async Task<byte[]> GetHttpContent(HttpContent content)
    {
        if (content == null)
            return Array.Empty<byte>();
        return await content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Keeps the most recent configuration instance that raised a change.
    /// </summary>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
