using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace TelroRex.Prov;

/// <summary>Lo que se pinta junto a un número: la etiqueta calculada en el server
/// (+ la bandera opcional).</summary>
public sealed class NumeroInfo
{
    public string Etiqueta { get; set; } = "";
    public string BanderaUrl { get; set; } = "";
    public bool HayEtiqueta => !string.IsNullOrWhiteSpace(Etiqueta);
}

/// <summary>Info de un número: GET /numero/info/{tenant}?n=… con Basic autentificado con las
/// credenciales SIP de la extensión. La respuesta se cachea en RAM; la bandera se descarga de
/// SU url pública. Null si no hay respuesta/error.</summary>
public static class NumeroInfoClient
{
    /// <summary>
    /// The environment variable replaces the server address. It is read once, when the class first
    /// initializes, so changing it afterwards has no effect.
    /// </summary>
    private static readonly string BASE_URL = Environment.GetEnvironmentVariable("VALRELIO_PROVISION_URL") ?? "https://provision.valrelio.net";
    private static readonly HttpClient _http;
    // Cliente con ConnectTimeout corto además del timeout global.
    static NumeroInfoClient()
    {
        // The connect phase is capped at 3 s, and the whole request, including reading the body,
        // at 5 s.
        _http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(3) })
        { Timeout = TimeSpan.FromSeconds(5) };
    }
    /// <summary>
    /// Keyed by the trimmed number, case-insensitively, and shared by every account and caller.
    /// Every access therefore takes this lock.
    /// </summary>
    private static readonly Dictionary<string, NumeroInfo> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, byte[]> _banderas = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<NumeroInfo?> Consultar(CuentaSip cuenta, string numero)
    {
        if (cuenta == null || string.IsNullOrWhiteSpace(numero)) return null;
        string clave = numero.Trim();
        // A hit returns the same NumeroInfo instance to every caller. Two concurrent misses for
        // one number both query the server, and the later write wins.
        lock (_cache) { if (_cache.TryGetValue(clave, out var en)) return en; }
        try
        {
            string url = $"{BASE_URL}/numero/info/{Uri.EscapeDataString(cuenta.TenantCorto())}" +
                         $"?n={Uri.EscapeDataString(clave)}";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            string basic = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(cuenta.Extension + ":" + cuenta.Secret));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
            JsonNode? doc;
            using (HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Console.WriteLine($">>> numinfo: HTTP {(int)resp.StatusCode}");
                    return null;
                }
                // A body that is not valid JSON throws here and ends as null through the catch
                // below.
                doc = JsonNode.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            // Missing fields become "". A field that is present but not a JSON string makes
            // GetValue throw, and the whole lookup returns null.
            var info = new NumeroInfo
            {
                Etiqueta = doc?["etiqueta"]?.GetValue<string>() ?? "",
                BanderaUrl = doc?["bandera_url"]?.GetValue<string>() ?? "",
            };
            // There is no per-entry eviction: an insert that finds 501 entries empties the cache
            // first, leaving 1.
            lock (_cache) { if (_cache.Count > 500) _cache.Clear(); _cache[clave] = info; } // techo→vaciar (red de seguridad)
            return info;
        }
        catch (Exception e) { Console.WriteLine(">>> numinfo ERROR: " + e.Message); return null; }
    }

    /// <summary>Bandera por url pública (.../bandera/... — sin auth). Memoizado por url.</summary>
    public static async Task<byte[]?> BanderaPng(string url)
    {
        // Only URLs under BASE_URL + "/bandera/" are fetched. Anything else returns null without
        // touching the network.
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith(BASE_URL + "/bandera/")) return null;
        // Downloaded flags are kept with no size limit. Failures are not stored, so a failing URL
        // is retried on every call.
        lock (_banderas) { if (_banderas.TryGetValue(url, out var b)) return b; }
        try
        {
            byte[] datos = await _http.GetByteArrayAsync(url).ConfigureAwait(false);
            lock (_banderas) _banderas[url] = datos;
            return datos;
        }
        catch (Exception e) { Console.WriteLine(">>> bandera ERROR: " + e.Message); return null; }
    }
}
