/*
 * Describes the settings for a torrent session as a tree: TorrentSessionConfig holds top-level
 * switches plus one object each for proxy, bandwidth, DHT, queueing and seeding limits. Each leaf
 * value except ProxyType is an Optional that starts as None, so a fresh config records that
 * nothing was chosen, which differs from a choice of zero or false. The root constructor builds
 * each nested object, so nested properties are non-null by default, but every setter accepts any
 * value including null. All classes are mutable and hold references, so assigning one
 * BandwidthConfig to two session configs makes edits to it visible in both.
 */
namespace LibtorrentDotNet
{
    public sealed class ProxyConfig
    {
        private Optional<string> host;
        private Optional<int> port;
        private Optional<string> username;
        private Optional<string> password;
        /// <summary>
        /// ProxyType is a plain enum, not an Optional, and starts at ServerProxyType.None; that
        /// enum member is separate from the Optional None state used for host, port and
        /// credentials.
        /// </summary>
        private ServerProxyType proxyType;
        /// <summary>
        /// Setters store the given Optional reference as is, including null, so code that reads
        /// Host.HasValue must expect a null property if one was assigned.
        /// </summary>
        public Optional<string> Host { get => host; set => host = value; }
        public Optional<int> Port { get => port; set => port = value; }
        public Optional<string> Username { get => username; set => username = value; }
        public Optional<string> Password { get => password; set => password = value; }
        public ServerProxyType ProxyType { get => proxyType; set => proxyType = value; }

        public ProxyConfig()
        {
            host = Optional<string>.None();
            port = Optional<int>.None();
            username = Optional<string>.None();
            password = Optional<string>.None();
            proxyType = ServerProxyType.None;
        }
    }

    public sealed class BandwidthConfig
    {
        private Optional<int> downloadRateLimit;
        private Optional<int> uploadRateLimit;
        private Optional<int> maxConnections;
        private Optional<int> unchokeSlotsLimit;

        public Optional<int> DownloadRateLimit { get => downloadRateLimit; set => downloadRateLimit = value; }

        public Optional<int> UploadRateLimit { get => uploadRateLimit; set => uploadRateLimit = value; }

        public Optional<int> MaxConnections { get => maxConnections; set => maxConnections = value; }

        public Optional<int> UnchokeSlotsLimit { get => unchokeSlotsLimit; set => unchokeSlotsLimit = value; }

        /// <summary>
        /// Every limit starts absent; an Optional holding 0 is a set value and differs from None.
        /// </summary>
        public BandwidthConfig()
        {
            downloadRateLimit = Optional<int>.None();
            uploadRateLimit = Optional<int>.None();
            maxConnections = Optional<int>.None();
            unchokeSlotsLimit = Optional<int>.None();
        }
    }

    public sealed class SeedingLimitsConfig
    {
        /// <summary>
        /// All three limits are whole numbers, so a fractional share ratio cannot be expressed
        /// here.
        /// </summary>
        private Optional<int> shareRatioLimit;
        private Optional<int> seedTimeLimit;
        private Optional<int> seedTimeRatioLimit;

        public Optional<int> ShareRatioLimit { get => shareRatioLimit; set => shareRatioLimit = value; }

        public Optional<int> SeedTimeLimit { get => seedTimeLimit; set => seedTimeLimit = value; }

        public Optional<int> SeedTimeRatioLimit { get => seedTimeRatioLimit; set => seedTimeRatioLimit = value; }

        public SeedingLimitsConfig()
        {
            shareRatioLimit = Optional<int>.None();
            seedTimeLimit = Optional<int>.None();
            seedTimeRatioLimit = Optional<int>.None();
        }
    }

    public sealed class DhtConfig
    {
        /// <summary>
        /// Works as three states: None, Some(true) or Some(false), so leaving DHT unset differs
        /// from turning it off.
        /// </summary>
        private Optional<bool> enableDht;
        private Optional<int> maxPeers;
        public Optional<bool> EnableDht { get => enableDht; set => enableDht = value; }

        public Optional<int> MaxPeers { get => maxPeers; set => maxPeers = value; }

        public DhtConfig()
        {
            enableDht = Optional<bool>.None();
            maxPeers = Optional<int>.None();
        }
    }

    public sealed class QueueingConfig
    {
        private Optional<int> activeSeeds;
        private Optional<int> activeDownloads;
        private Optional<int> activeLimit;
        public Optional<int> ActiveSeeds { get => activeSeeds; set => activeSeeds = value; }
        public Optional<int> ActiveDownloads { get => activeDownloads; set => activeDownloads = value; }
        public Optional<int> ActiveLimit { get => activeLimit; set => activeLimit = value; }

        /// <summary>
        /// Each count starts as None rather than zero, and nothing here ties ActiveSeeds and
        /// ActiveDownloads to ActiveLimit.
        /// </summary>
        public QueueingConfig()
        {
            activeSeeds = Optional<int>.None();
            activeDownloads = Optional<int>.None();
            activeLimit = Optional<int>.None();
        }
    }

    public sealed class TorrentSessionConfig
    {
        private Optional<string> listenInterfaces;
        private Optional<string> outgoingInterfaces;
        private ProxyConfig proxySettings;
        private BandwidthConfig bandwidthSettings;
        private DhtConfig dhtSettings;
        private Optional<bool> enableUpnp;
        private Optional<bool> enableNatPmp;
        private Optional<bool> enableLsd;
        /// <summary>
        /// Stored as text with no format check.
        /// </summary>
        private Optional<string> peerFingerprint;
        private QueueingConfig queueingSettings;
        private SeedingLimitsConfig seedingLimits;
        public Optional<string> ListenInterfaces { get => listenInterfaces; set => listenInterfaces = value; }
        public Optional<string> OutgoingInterfaces { get => outgoingInterfaces; set => outgoingInterfaces = value; }
        public ProxyConfig ProxySettings { get => proxySettings; set => proxySettings = value; }
        public BandwidthConfig BandwidthSettings { get => bandwidthSettings; set => bandwidthSettings = value; }
        public DhtConfig DhtSettings { get => dhtSettings; set => dhtSettings = value; }
        public Optional<bool> EnableUpnp { get => enableUpnp; set => enableUpnp = value; }
        public Optional<bool> EnableNatPmp { get => enableNatPmp; set => enableNatPmp = value; }
        public Optional<bool> EnableLsd { get => enableLsd; set => enableLsd = value; }
        public Optional<string> PeerFingerprint { get => peerFingerprint; set => peerFingerprint = value; }
        public QueueingConfig QueueingSettings { get => queueingSettings; set => queueingSettings = value; }
        public SeedingLimitsConfig SeedingLimits { get => seedingLimits; set => seedingLimits = value; }

        /// <summary>
        /// Nested objects are built fresh for each instance, so two default configs never share
        /// them unless a caller assigns one to both.
        /// </summary>
        public TorrentSessionConfig()
        {
            listenInterfaces = Optional<string>.None();
            outgoingInterfaces = Optional<string>.None();
            proxySettings = new ProxyConfig();
            bandwidthSettings = new BandwidthConfig();
            dhtSettings = new DhtConfig();
            queueingSettings = new QueueingConfig();
            seedingLimits = new SeedingLimitsConfig();
            enableUpnp = Optional<bool>.None();
            enableNatPmp = Optional<bool>.None();
            enableLsd = Optional<bool>.None();
            peerFingerprint = Optional<string>.None();
        }
    }
}
