using MaxMind.GeoIP2;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services;

/// <summary>
/// Геолокация IP-адресов через базы MaxMind GeoLite2 (City + ASN).
///
/// Базы данных ищутся в папке ./data/ рядом с exe.
///
/// Инициализация отложена: GeoService поднимается либо при первом
/// Lookup, либо вручную из фонового потока.
/// </summary>
public sealed class GeoService : IDisposable
{
    /// <summary>
    /// Guards both readers and _initialized. Lookup and Reload take it too.
    /// </summary>
    private readonly object _lock = new();

    private DatabaseReader? _cityReader;
    private DatabaseReader? _asnReader;
    private LogService?     _log;
    private bool            _initialized;

    /// <summary>Открывает базы данных (однократно).</summary>
    public void Initialize(LogService log)
    {
        lock (_lock)
        {
            if (_initialized) return;
            _log = log;
            // A missing City database is warned about only on this first open. A missing ASN
            // database is never reported.
            OpenReaders(warnIfMissing: true);
            _initialized = true;
        }
    }

    /// <summary>
    /// Перезагружает базы GeoLite (после ручного скачивания).
    /// </summary>
    public void Reload()
    {
        lock (_lock)
        {
            // Readers are nulled before reopening, so a failed open leaves them null and Lookup
            // returns empty strings.
            _cityReader?.Dispose();
            _asnReader?.Dispose();
            _cityReader = null;
            _asnReader = null;
            OpenReaders(warnIfMissing: false);
        }
    }

    private void OpenReaders(bool warnIfMissing)
    {
        // AppContext.BaseDirectory = каталог с exe (<exe-dir>)
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;

        string? cityPath = FindDb(baseDir, "GeoLite2-City.mmdb");
        string? asnPath  = FindDb(baseDir, "GeoLite2-ASN.mmdb");

        if (cityPath != null)
        {
            try   { _cityReader = new DatabaseReader(cityPath); }
            catch (Exception ex) { _log?.Warn($"GeoIP City: {ex.Message}"); }
        }
        else if (warnIfMissing)
        {
            _log?.Warn("GeoLite2-City.mmdb не найден — геолокация недоступна");
        }

        if (asnPath != null)
        {
            try   { _asnReader = new DatabaseReader(asnPath); }
            catch (Exception ex) { _log?.Warn($"GeoIP ASN: {ex.Message}"); }
        }
    }

    private static string? FindDb(string baseDir, string fileName)
    {
        // Only the data folder under the base directory is searched.
        string inData = Path.Combine(baseDir, "data", fileName);
        return File.Exists(inData) ? inData : null;
    }

    /// <summary>
    /// Возвращает (Country, City, ISP) для IP, или пустые строки.
    /// При первом обращении инициализируется синхронно — это нормально
    /// для UI-сценариев (фильтр по стране в торрентах), и чтобы не
    /// тормозить старт приложения.
    /// </summary>
    public (string Country, string City, string Isp) Lookup(string ip)
    {
        // _initialized is read without the lock. Initialize checks again under the lock, so
        // concurrent first calls open the databases once.
        if (!_initialized) Initialize(Services.ServiceLocator.Log!);

        string country = "";
        string city    = "";
        string isp     = "";

        lock (_lock)
        {
            if (_cityReader is not null)
            {
                // Any lookup error leaves the affected fields as empty strings.
                try
                {
                    if (_cityReader.TryCity(ip, out var resp))
                    {
                        // Tries the Russian name, then the English name. Country falls back to its
                        // ISO code; city has no code fallback.
                        country = resp?.Country?.Names?.GetValueOrDefault("ru")
                               ?? resp?.Country?.Names?.GetValueOrDefault("en")
                               ?? resp?.Country?.IsoCode ?? "";
                        city    = resp?.City?.Names?.GetValueOrDefault("ru")
                               ?? resp?.City?.Names?.GetValueOrDefault("en")
                               ?? "";
                    }
                }
                catch { }
            }

            if (_asnReader is not null)
            {
                try
                {
                    if (_asnReader.TryAsn(ip, out var asn))
                        isp = asn?.AutonomousSystemOrganization ?? "";
                }
                catch { }
            }
        }

        return (country, city, isp);
    }

    /// <summary>
    /// This reflects the City database only, so the ASN database may be missing while it is true.
    /// </summary>
    public bool IsAvailable => _cityReader is not null;

    public void Dispose()
    {
        _cityReader?.Dispose();
        _asnReader?.Dispose();
    }
}
