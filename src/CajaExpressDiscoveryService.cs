/*
 * Finds Caja Express hosts on the local IPv4 networks and confirms each one before offering it. A
 * UDP request is broadcast to every adapter's broadcast address, plus the limited broadcast and
 * loopback addresses. Replies are collected until a clamped deadline passes or 16 distinct
 * endpoints are seen. Each endpoint built from a reply is then checked concurrently through a
 * catalog provider's connection test. Only hosts that report a verified identity survive; they are
 * deduplicated and sorted. Any verification that reports an unsupported API version sets a sticky
 * flag that callers can read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WPFPasterEditor
{
    public sealed class CajaExpressDiscoveryService
    {
        /// <summary>
        /// Only the discovery request uses this port. The HTTP API port comes from each reply's
        /// ApiPort field.
        /// </summary>
        public const int DiscoveryPort = 5176;
        public const string Request = "CAJA_EXPRESS_PRESENTATION_DISCOVERY_REQUEST";
        public const string Response = "CAJA_EXPRESS_PRESENTATION_DISCOVERY_RESPONSE";
        /// <summary>
        /// Used whenever no client is injected, so every instance created without one shares a
        /// single HttpClient.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly HttpClient _httpClient;
        /// <summary>
        /// Holds 0 or 1. It is written with Interlocked because DiscoverVerifiedAsync runs many
        /// verifications at once. It is never reset, so FoundIncompatibleVersion stays true for the
        /// life of the instance once any host reported a version mismatch.
        /// </summary>
        private int _versionMismatchSeen;

        public CajaExpressDiscoveryService(HttpClient httpClient = null)
        {
            _httpClient = httpClient ?? SharedHttpClient;
        }

        public bool FoundIncompatibleVersion => Volatile.Read(ref _versionMismatchSeen) != 0;

        public async Task<CajaDiscoveredHost> VerifyEndpointAsync(
            string endpoint,
            string expectedServerInstanceId = null,
            string machineName = null)
        {
            // Blank input returns null without touching the network.
            if (string.IsNullOrWhiteSpace(endpoint))
                return null;
            try
            {
                var probe = new SourceProfile
                {
                    ProfileId = "cajaexpress-probe",
                    SourceType = ProductSourceType.CajaExpress,
                    DisplayName = "CAJA EXPRESS",
                    Endpoint = CajaExpressPresentationClient
                        .NormalizeBaseUri(endpoint)
                        .GetLeftPart(UriPartial.Authority),
                    ExpectedServerInstanceId = expectedServerInstanceId
                };
                var provider = new CajaExpressProductCatalogProvider(probe, _httpClient);
                // The connection test is called with an argument of 2 seconds, which keeps a sweep
                // over many hints short.
                var result = await provider.TestConnectionAsync(2).ConfigureAwait(false);
                // The error text is compared by ordinal prefix. Any failure whose message starts
                // with this code marks the version mismatch, even though the host is still
                // rejected below.
                if (!result.Success && (result.Error ?? "").StartsWith("UNSUPPORTED_API_VERSION", StringComparison.Ordinal))
                    Interlocked.Exchange(ref _versionMismatchSeen, 1);
                // Success alone is not enough; without a verified identity, there is no
                // ServerInstanceId to match or deduplicate on.
                if (!result.Success || provider.VerifiedIdentity == null)
                    return null;
                return new CajaDiscoveredHost
                {
                    Endpoint = probe.Endpoint,
                    ServerInstanceId = provider.VerifiedIdentity.ServerInstanceId,
                    NodeCode = provider.VerifiedIdentity.NodeCode,
                    MachineName = machineName
                };
            }
            catch (Exception ex) when (
                ex is CajaPresentationException ||
                ex is UriFormatException ||
                ex is ArgumentException)
            {
                // Only these three exception types are turned into null. Any other exception
                // propagates to the caller and, through Task.WhenAll, out of
                // DiscoverVerifiedAsync.
                return null;
            }
        }

        public async Task<IReadOnlyList<CajaDiscoveredHost>> DiscoverVerifiedAsync(int timeoutMilliseconds = 1500)
        {
            var hints = await DiscoverHintsAsync(timeoutMilliseconds).ConfigureAwait(false);
            // All hints are verified at the same time. The machine name from the UDP reply is
            // carried through because verification does not supply one.
            var verifyTasks = hints.Select(h => VerifyEndpointAsync(h.Endpoint, null, h.MachineName));
            var verified = await Task.WhenAll(verifyTasks).ConfigureAwait(false);
            // Hosts that share both instance ID and endpoint, ignoring case, collapse to the first
            // one. The same instance reached on two different endpoints stays as two entries.
            return verified.Where(x => x != null)
                .GroupBy(x => x.ServerInstanceId + "|" + x.Endpoint, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static CajaDiscoveredHost ChooseAutomatic(
            IEnumerable<CajaDiscoveredHost> candidates,
            string expectedServerInstanceId)
        {
            // Candidates without an instance ID can never be matched or counted, so they are
            // dropped first.
            var list = (candidates ?? Enumerable.Empty<CajaDiscoveredHost>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.ServerInstanceId))
                .ToList();
            // With an expected ID, only an exact case-insensitive match is returned. Otherwise the
            // result is null, even if other hosts exist.
            if (!string.IsNullOrWhiteSpace(expectedServerInstanceId))
            {
                return list.FirstOrDefault(x => string.Equals(
                    x.ServerInstanceId,
                    expectedServerInstanceId,
                    StringComparison.OrdinalIgnoreCase));
            }
            // Without an expected ID, a host is chosen only when every candidate carries the same
            // instance ID. For example, two endpoints of one instance return the first, two
            // different instances return null, and an empty list returns null.
            return list.Select(x => x.ServerInstanceId)
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .Count() == 1
                ? list.FirstOrDefault()
                : null;
        }

        public static string ReadCandidateEndpoint(byte[] responseBytes, IPAddress senderAddress)
        {
            try
            {
                // Uses the same validation as live discovery. A rejected packet, a wrong-family
                // sender or malformed JSON all produce null.
                return ParseHint(responseBytes, senderAddress)?.Endpoint;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private async Task<IReadOnlyList<CajaDiscoveryHint>> DiscoverHintsAsync(int timeoutMilliseconds)
        {
            // Keyed by endpoint, ignoring case, so repeated replies from one sender and port
            // overwrite each other instead of growing the list.
            var hints = new Dictionary<string, CajaDiscoveryHint>(StringComparer.OrdinalIgnoreCase);
            // Leaving this block disposes the socket, which also ends any receive still pending
            // after the deadline.
            using (var udp = new UdpClient(AddressFamily.InterNetwork))
            {
                udp.EnableBroadcast = true;
                var request = Encoding.UTF8.GetBytes(Request);
                // A send failure on one address is skipped, so the remaining adapters still get
                // the request.
                foreach (var address in GetBroadcastAddresses())
                {
                    try
                    {
                        await udp.SendAsync(
                                request,
                                request.Length,
                                new IPEndPoint(address, DiscoveryPort))
                            .ConfigureAwait(false);
                    }
                    catch (SocketException)
                    {
                        // A broadcast route may be unavailable for one adapter
                        // while still being valid for another adapter.
                    }
                }
                // The wait is clamped to 300–4000 ms. For example, 1500 stays 1500, 100 becomes
                // 300, and 10000 becomes 4000.
                var deadline = DateTime.UtcNow.AddMilliseconds(
                    Math.Max(300, Math.Min(4000, timeoutMilliseconds)));
                while (DateTime.UtcNow < deadline)
                {
                    // Recomputed each pass so that each receive waits only for what is left of the
                    // total budget, not a fresh full timeout.
                    var remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                        break;
                    var receive = udp.ReceiveAsync();
                    // Races the receive against the remaining time, because the awaited UDP
                    // receive here takes no timeout of its own.
                    var completed = await Task.WhenAny(
                            receive,
                            Task.Delay(remaining))
                        .ConfigureAwait(false);
                    // The delay won, so the deadline has passed and collection stops.
                    if (completed != receive)
                        break;
                    try
                    {
                        var result = await receive.ConfigureAwait(false);
                        // Per-packet errors, including malformed JSON, are caught below so one bad
                        // reply does not end the loop.
                        var hint = ParseHint(result.Buffer, result.RemoteEndPoint.Address);
                        if (hint != null)
                            hints[hint.Endpoint] = hint;
                        // Caps collection at 16 distinct endpoints, which also bounds the number
                        // of concurrent verifications.
                        if (hints.Count >= 16)
                            break;
                    }
                    catch (SocketException) { }
                    catch (JsonException) { }
                    catch (ObjectDisposedException) { }
                }
            }
            return hints.Values.ToList();
        }

        private static CajaDiscoveryHint ParseHint(byte[] bytes, IPAddress senderAddress)
        {
            // Rejects empty packets, packets over 2048 bytes and non-IPv4 senders before any JSON
            // parsing.
            if (bytes == null || bytes.Length == 0 || bytes.Length > 2048
                || senderAddress == null
                || senderAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                return null;
            }
            // Malformed JSON throws JsonException here; both callers catch it.
            var response = JsonSerializer.Deserialize<CajaDiscoveryResponse>(bytes, JsonOptions);
            // The type and product strings must match exactly, case-sensitively, and the port must
            // be a valid TCP port.
            if (response == null
                || response.Type != Response
                || response.Product != "Caja Express"
                || response.ApiPort < 1
                || response.ApiPort > 65535)
            {
                return null;
            }
            // The endpoint takes its address from the UDP sender, not from the payload; the reply
            // supplies only the port.
            return new CajaDiscoveryHint
            {
                Endpoint = "http://" + senderAddress + ":" + response.ApiPort,
                MachineName = response.MachineName
            };
        }

        private static IReadOnlyList<IPAddress> GetBroadcastAddresses()
        {
            // WPFPASTER_CAJA_DISCOVERY_ADDRESS (e.g. 127.0.0.1) sends the request to that address
            // alone, so tests and local runs never broadcast on the LAN.
            if (IPAddress.TryParse(Environment.GetEnvironmentVariable("WPFPASTER_CAJA_DISCOVERY_ADDRESS"), out var only))
                return new[] { only };
            // String keys deduplicate addresses that several adapters share. The limited broadcast
            // and loopback addresses are always included unless the environment override applies.
            var result = new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase)
            {
                [IPAddress.Broadcast.ToString()] = IPAddress.Broadcast,
                [IPAddress.Loopback.ToString()] = IPAddress.Loopback
            };
            System.Net.NetworkInformation.NetworkInterface[] adapters;
            try
            {
                adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (System.Net.NetworkInformation.NetworkInformationException)
            {
                // If adapter enumeration fails, discovery still goes to the two seeded addresses.
                return result.Values.ToList();
            }
            foreach (var adapter in adapters)
            {
                // Adapters that are down and loopback adapters are skipped; loopback is already
                // covered by the seeded entry.
                if (adapter.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || adapter.NetworkInterfaceType
                        == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses with a known mask can yield a subnet broadcast address.
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork
                        || unicast.IPv4Mask == null)
                    {
                        continue;
                    }
                    var ip = unicast.Address.GetAddressBytes();
                    var mask = unicast.IPv4Mask.GetAddressBytes();
                    var broadcast = new IPAddress(new[]
                    {
                        (byte)(ip[0] | ~mask[0]),
                        (byte)(ip[1] | ~mask[1]),
                        (byte)(ip[2] | ~mask[2]),
                        (byte)(ip[3] | ~mask[3])
                    });
                    result[broadcast.ToString()] = broadcast;
                }
            }
            return result.Values.ToList();
        }

        /// <summary>
        /// Matches the reply JSON with case-insensitive property names, per JsonOptions. A missing
        /// ApiPort stays 0 and is rejected.
        /// </summary>
        private sealed class CajaDiscoveryResponse
        {
            public string Type { get; set; }
            public string Product { get; set; }
            public string MachineName { get; set; }
            public int ApiPort { get; set; }
        }

        /// <summary>
        /// An unverified candidate: the endpoint built from a reply, plus the machine name the
        /// reply reported.
        /// </summary>
        private sealed class CajaDiscoveryHint
        {
            public string Endpoint { get; set; }
            public string MachineName { get; set; }
        }
    }
}
