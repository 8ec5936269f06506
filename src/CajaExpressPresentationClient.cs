/*
 * Fetches the POS server's identity and product catalogue as JSON over HTTP. A caller first turns
 * a typed endpoint into a base URI with NormalizeBaseUri, builds the client around an HttpClient,
 * then calls the two GET methods. Both go through GetJsonAsync, which turns transport and parse
 * failures into CajaPresentationException and lets cancellation escape as
 * OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WPFPasterEditor
{
    /// <summary>
    /// Plain JSON over HTTP to a Caja Express POS (default API port 5175):
    /// GET api/presentation/info gives a CajaServerIdentity, GET api/presentation/products the
    /// catalogue as a list of products. Failures are thrown as CajaPresentationException;
    /// cancellation is left as OperationCanceledException.
    /// </summary>
    public sealed class CajaExpressPresentationClient
    {
        /// <summary>
        /// The provider's connection test fails unless the server's ApiVersion equals this value
        /// exactly.
        /// </summary>
        public const int SupportedApiVersion = 1;
        /// <summary>
        /// Case-insensitive, so camelCase JSON names such as apiVersion bind to the PascalCase
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The client never disposes this, so one HttpClient can serve many clients.
        /// </summary>
        private readonly HttpClient _httpClient;

        public CajaExpressPresentationClient(Uri baseUri, HttpClient httpClient)
        {
            BaseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public Uri BaseUri { get; }

        /// <summary>
        /// "host:port", "http://host:port/..." → "http://host:port/". Only http and https are
        /// accepted; blank text throws ArgumentException, malformed text UriFormatException.
        /// </summary>
        public static Uri NormalizeBaseUri(string endpoint)
        {
            string text = (endpoint ?? "").Trim();
            if (text.Length == 0)
                throw new ArgumentException("Caja Express 地址为空。", nameof(endpoint));
            var uri = new Uri(text.Contains("://") ? text : "http://" + text, UriKind.Absolute);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException("Caja Express 地址必须是 http 或 https。", nameof(endpoint));
            return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        }

        public Task<CajaServerIdentity> GetServerInfoAsync(CancellationToken cancellationToken)
            => GetJsonAsync<CajaServerIdentity>("api/presentation/info", cancellationToken);

        public Task<List<Product>> GetProductsAsync(CancellationToken cancellationToken)
            => GetJsonAsync<List<Product>>("api/presentation/products", cancellationToken);

        private async Task<T> GetJsonAsync<T>(string path, CancellationToken cancellationToken)
        {
            try
            {
                // Disposing the response releases the connection once the body has been read.
                using (var response = await _httpClient.GetAsync(new Uri(BaseUri, path), cancellationToken).ConfigureAwait(false))
                {
                    // Any non-2xx code throws with the code and path in the message, e.g. 404 on
                    // info gives "HTTP 404（api/presentation/info）".
                    if (!response.IsSuccessStatusCode)
                        throw new CajaPresentationException("Caja Express 返回 HTTP " + (int)response.StatusCode + "（" + path + "）");
                    var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                    // A literal JSON null body yields null for these reference types. The provider
                    // treats a null product list as empty and a null identity as an unsupported
                    // version.
                    return JsonSerializer.Deserialize<T>(body, JsonOptions);
                }
            }
            catch (HttpRequestException ex)
            {
                // Covers refused connections and other transport errors. An HttpClient timeout or
                // a cancelled caller token surfaces as OperationCanceledException, which is not
                // caught here.
                throw new CajaPresentationException("无法连接 Caja Express：" + ex.Message, ex);
            }
            catch (JsonException ex)
            {
                // Malformed or mistyped JSON, for example an object where the product list expects
                // an array.
                throw new CajaPresentationException("Caja Express 返回的数据无效：" + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// The server's answer to api/presentation/info; also the provider's VerifiedIdentity.
    /// </summary>
    public sealed class CajaServerIdentity
    {
        /// <summary>
        /// Checked against SupportedApiVersion. An absent field deserializes as 0 and so fails the
        /// check.
        /// </summary>
        public int ApiVersion { get; set; }
        /// <summary>
        /// Compared case-insensitively with the profile's expected instance id. When this is blank,
        /// the provider does not keep the identity as VerifiedIdentity.
        /// </summary>
        public string ServerInstanceId { get; set; }
        public string NodeCode { get; set; }
        public string MachineName { get; set; }
    }

    public sealed class CajaPresentationException : Exception
    {
        public CajaPresentationException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
