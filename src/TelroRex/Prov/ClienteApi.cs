/*
 * Fetches the client's identity and balance from the provisioning proxy and turns its JSON into
 * the display classes above. Both public methods issue a GET signed with Basic auth built from the
 * SIP extension and secret, and send it through one shared HttpClient created once in the static
 * constructor. They return null, logging to the console, when the account is null, the status is
 * not a success, the body is not a JSON object, or anything throws. The Txt, Num and Bol helpers
 * read fields leniently and fall back to defaults instead of throwing, so missing or mistyped
 * fields yield empty strings, zeros or the given default.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroRex.Prov;

public sealed class NumeroDid
{
    public string Numero { get; set; } = "";
    public string Anuncio { get; set; } = "";
    /// <summary>El anuncio, o vacío (el número se muestra solo).</summary>
    public string Detalle => string.IsNullOrWhiteSpace(Anuncio) ? "" : "anuncio: " + Anuncio;
}

/// <summary>Identidad de la extensión: su extensión, nombre y los DIDs del tenant.</summary>
public sealed class Identidad
{
    public string Extension { get; set; } = "";
    public string Nombre { get; set; } = "";
    public List<NumeroDid> Dids { get; set; } = new();
}

/// <summary>Una factura vencida.</summary>
public sealed class FacturaVencida
{
    public string Ref { get; set; } = "";
    public double Monto { get; set; }
    public string Moneda { get; set; } = "";
    public string Vencio { get; set; } = "";
    public string PaymentUrl { get; set; } = "";
    public bool HayPago => !string.IsNullOrWhiteSpace(PaymentUrl);
}

/// <summary>Saldo y adeudos del cliente de una cuenta. Solo informativo.</summary>
public sealed class SaldoCliente
{
    /// <summary>
    /// Stays false unless the response has a saldo_consumo object; once it does, a missing
    /// tiene_cuenta key counts as true.
    /// </summary>
    public bool TieneCuenta { get; set; }
    public double Disponible { get; set; }
    public string Moneda { get; set; } = "USD";
    public int NumFacturas { get; set; }
    public int NumVencidas { get; set; }
    public List<FacturaVencida> Vencidas { get; set; } = new();
    /// <summary>Adeudo por moneda (p. ej. {MXN, USD}).</summary>
    public Dictionary<string, double> AdeudoPorMoneda { get; set; } = new();
}

/// <summary>
/// Llamadas al proxy de provisión. Endpoints de lectura (saldo/identidad) firmados con Basic Auth
/// SIP (extensión+secret).
/// </summary>
public static class ClienteApi
{
    /// <summary>
    /// Read once when the type is initialized, so changing the environment variable afterwards has
    /// no effect on this process.
    /// </summary>
    private static readonly string BASE_URL = Environment.GetEnvironmentVariable("VALRELIO_PROVISION_URL") ?? "https://provision.example";
    private static readonly HttpClient _http;

    /// <summary>
    /// The connect timeout caps only socket setup at 10 seconds, while the client timeout bounds
    /// the whole request at 25 seconds.
    /// </summary>
    static ClienteApi()
    {
        var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10) };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
    }

    /// <summary>
    /// A new request is built on every call because an HttpRequestMessage cannot be sent twice. The
    /// credential is "extension:secret" encoded as UTF-8 and then Base64.
    /// </summary>
    private static HttpRequestMessage Firmado(string url, CuentaSip c)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        string basic = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(c.Extension + ":" + c.Secret));
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
        return req;
    }

    /// <summary>Identidad de la extensión y lista de sus DIDs. Firmado con Basic Auth SIP.</summary>
    public static async Task<Identidad> MiIdentidad(CuentaSip c)
    {
        if (c == null) return null;
        try
        {
            // Only the tenant part before the first dot is sent, escaped, so a tenant "ten.x.y"
            // gives the path "/identidad/ten".
            string url = BASE_URL + "/identidad/" + Uri.EscapeDataString(c.TenantCorto());
            using HttpResponseMessage resp = await _http.SendAsync(Firmado(url, c)).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                Console.WriteLine($">>> identidad: HTTP {(int)resp.StatusCode}");
                return null;
            }
            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An array or scalar at the root gives null here and the method returns null.
            var raiz = JsonNode.Parse(json) as JsonObject;
            if (raiz == null) return null;
            var idt = new Identidad
            {
                Extension = Txt(raiz, "extension"),
                Nombre = Txt(raiz, "nombre"),
            };
            // Each entry's number comes from "numero", then "did", then the node's own text, so
            // plain string items also work. The announcement comes from "anuncio", then "nombre".
            // Entries whose number ends up blank are dropped.
            if (raiz["dids"] is JsonArray arr)
                foreach (JsonNode? it in arr)
                {
                    if (it == null) continue;
                    string num = Txt(it as JsonObject, "numero");
                    if (string.IsNullOrEmpty(num)) num = Txt(it as JsonObject, "did");
                    if (string.IsNullOrEmpty(num)) num = it.ToString();
                    string an = Txt(it as JsonObject, "anuncio");
                    if (string.IsNullOrEmpty(an)) an = Txt(it as JsonObject, "nombre");
                    if (!string.IsNullOrWhiteSpace(num))
                        idt.Dids.Add(new NumeroDid { Numero = num, Anuncio = an });
                }
            return idt;
        }
        catch (Exception e)
        {
            Console.WriteLine(">>> identidad: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Saldo y adeudos del cliente de la cuenta. Solo informativo. Tolera los campos dentro de
    /// data o en la raíz.
    /// </summary>
    public static async Task<SaldoCliente> MiSaldo(CuentaSip c)
    {
        if (c == null) return null;
        try
        {
            string url = BASE_URL + "/saldo/" + Uri.EscapeDataString(c.TenantCorto());
            using HttpResponseMessage resp = await _http.SendAsync(Firmado(url, c)).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                Console.WriteLine($">>> saldo: HTTP {(int)resp.StatusCode}");
                return null;
            }
            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var raiz = JsonNode.Parse(json) as JsonObject;
            if (raiz == null) return null;

            // Si hay objeto data, se lee de él; si no, de la raíz.
            JsonObject datos = (raiz["data"] as JsonObject) ?? raiz;
            var sc = new SaldoCliente();
            JsonObject consumo = datos["saldo_consumo"] as JsonObject;
            if (consumo != null)
            {
                // The default of true applies only when the key is missing or not a JSON boolean.
                sc.TieneCuenta = Bol(consumo, "tiene_cuenta", true);
                sc.Disponible = Num(consumo, "disponible");
                string mon = Txt(consumo, "moneda");
                // An empty or missing currency keeps the class default of USD.
                if (!string.IsNullOrEmpty(mon)) sc.Moneda = mon;
            }
            JsonObject ad = datos["adeudos"] as JsonObject;
            if (ad != null)
            {
                // The counts come straight from the server, not from the length of the vencidas
                // list, and the cast truncates, so 2.9 becomes 2.
                sc.NumFacturas = (int)Num(ad, "num_facturas");
                sc.NumVencidas = (int)Num(ad, "num_vencidas");
                if (ad["vencidas"] is JsonArray ve)
                    foreach (JsonNode? it in ve)
                    {
                        // Array items that are not objects are skipped, not turned into empty
                        // invoices.
                        if (it is not JsonObject o) continue;
                        sc.Vencidas.Add(new FacturaVencida
                        {
                            Ref = Txt(o, "ref"), Monto = Num(o, "monto"), Moneda = Txt(o, "moneda"),
                            Vencio = Txt(o, "vencio"), PaymentUrl = Txt(o, "payment_url")
                        });
                    }
                if (ad["por_moneda"] is JsonObject pm)
                    foreach (KeyValuePair<string, JsonNode?> kv in pm)
                    {
                        // Numeric values are taken directly. A string value such as "150.5" makes
                        // GetValue throw and is parsed with the invariant culture instead. Values
                        // that cannot be parsed, including null, leave that currency out of the
                        // dictionary.
                        try { sc.AdeudoPorMoneda[kv.Key] = kv.Value.GetValue<double>(); }
                        catch
                        {
                            if (double.TryParse(kv.Value?.ToString(), System.Globalization.NumberStyles.Any,
                                                System.Globalization.CultureInfo.InvariantCulture, out double dv))
                                sc.AdeudoPorMoneda[kv.Key] = dv;
                        }
                    }
            }
            return sc;
        }
        catch (Exception e)
        {
            Console.WriteLine(">>> saldo: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// String values are returned as they are, while numbers, booleans and objects come back as
    /// their text, so 42 becomes "42". Missing or null keys give "".
    /// </summary>
    private static string Txt(JsonObject o, string k)
    {
        if (o == null) return "";
        try { return o[k]?.GetValue<string>() ?? ""; } catch { try { return o[k]?.ToString() ?? ""; } catch { return ""; } }
    }

    /// <summary>
    /// JSON numbers are read directly, and strings are parsed with NumberStyles.Any under the
    /// invariant culture, so "1,200.50" gives 1200.5. Anything else gives 0.
    /// </summary>
    private static double Num(JsonObject o, string k)
    {
        if (o == null) return 0;
        try { return o[k]?.GetValue<double>() ?? 0; }
        catch { try { return double.TryParse(o[k]?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0; } catch { return 0; } }
    }

    /// <summary>
    /// Only a real JSON boolean is read. A string such as "true" makes GetValue throw, so the
    /// default is returned.
    /// </summary>
    private static bool Bol(JsonObject o, string k, bool porDefecto)
    {
        if (o == null) return porDefecto;
        try { JsonNode? n = o[k]; return n == null ? porDefecto : n.GetValue<bool>(); } catch { return porDefecto; }
    }
}
