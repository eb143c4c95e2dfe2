using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelroRex.Prov;

/// <summary>El token de enrolamiento ya se canjeó (o ya expiró). Distinto de error de red:
/// el server respondió 404/410.</summary>
public sealed class TokenConsumidoException : Exception
{
    public TokenConsumidoException() : base("token de enrolamiento ya canjeado o expirado") { }
}

public sealed class ConfigCuenta
{
    public string Username { get; set; } = "";
    public string Passwd { get; set; } = "";
    public string Domain { get; set; } = "";
    public string Proxy { get; set; } = "";
    public string Realm { get; set; } = "";
    public string Nombre { get; set; } = "";
}

/// <summary>
/// Cliente de /enroll/redeem, /p/{tenant}, /devices y /enroll/register-code.
/// Retornos nullable en toda la ruta; HttpClient compartido.
/// </summary>
public static class ProvisionClient
{
    private static readonly string BASE_URL = Environment.GetEnvironmentVariable("VALRELIO_PROVISION_URL") ?? "https://provision.valrelio.net";
    private const string BUNDLE_ID = "net.valrelio.softphone";
    public const string PLATFORM = "windows";
    private static readonly HttpClient _http;
    // Cliente dedicado: ConnectTimeout de 15s además del timeout global de 45s.
    static ProvisionClient()
    {
        // These timeouts are longer than the number lookup's: 15 s to connect, 45 s for the whole
        // request.
        _http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) })
        { Timeout = TimeSpan.FromSeconds(45) };
    }

    /// <summary>
    /// Redime un token de enrolamiento: POST /enroll/redeem y parsea el XML de provisioning.
    /// Lanza <see cref="TokenConsumidoException"/> si el token ya no vale.
    /// Retorna null ante cualquier otro error (sin señal, XML inválido, etc).
    /// </summary>
    public static async Task<ConfigCuenta?> RedimirToken(string token, string etiquetaLocal = "")
    {
        try
        {
            // The body has the shape {"v":1,"t":"<token>"}.
            var body = new JsonObject { ["v"] = 1, ["t"] = token }.ToJsonString();
            var req = new HttpRequestMessage(HttpMethod.Post, BASE_URL + "/enroll/redeem")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            string xmlResult;
            using (HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Console.WriteLine($">>> redimirToken: HTTP {(int)resp.StatusCode}");
                    // Only 404 and 410 mean the token is spent. Any other non-200 returns null, so
                    // the caller may try again later.
                    if (resp.StatusCode == System.Net.HttpStatusCode.Gone ||
                        resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                        throw new TokenConsumidoException();
                    return null;
                }
                xmlResult = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            // An empty 200 body counts as failure, the same as a bad XML.
            if (string.IsNullOrEmpty(xmlResult)) return null;
            var cfg = ParsearXml(xmlResult);
            if (cfg == null) return null;
            // Name precedence: the caller's local label, then "nombre" from the XML, then the
            // username.
            if (!string.IsNullOrEmpty(etiquetaLocal))
                cfg.Nombre = etiquetaLocal;
            else if (string.IsNullOrEmpty(cfg.Nombre))
                cfg.Nombre = cfg.Username;
            return cfg;
        }
        catch (TokenConsumidoException) { throw; }
        catch (Exception e)
        {
            Console.WriteLine(">>> redimirToken ERROR: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Pide la config XML del tenant con Basic Auth, usando la extensión guardada y su secret.
    /// Retorna null si el server no responde 200 o si hay error de red.
    /// </summary>
    public static async Task<ConfigCuenta?> PedirConfig(string tenantCorto, string extension, string secret)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, BASE_URL + "/p/" + tenantCorto);
            // Credentials are "extension:secret" in UTF-8, then base64. For example, "101:abc"
            // becomes "MTAxOmFiYw==".
            string basic = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(extension + ":" + secret));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
            string xmlResult;
            using (HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                // The status is logged on every call, including 200.
                Console.WriteLine($">>> config: /p/{tenantCorto} ext={extension} -> HTTP {(int)resp.StatusCode}");
                if (resp.StatusCode != System.Net.HttpStatusCode.OK) return null;
                xmlResult = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            if (string.IsNullOrEmpty(xmlResult)) return null;
            return ParsearXml(xmlResult);
        }
        catch (Exception e)
        {
            Console.WriteLine(">>> config ERROR ext=" + extension + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Registra el dispositivo y su pushToken en el server (POST /devices).
    /// </summary>
    public static async Task RegistrarDispositivo(string tenantCorto, string extension, string pushToken)
    {
        // Never throws: network errors and non-2xx statuses are only logged, and the caller gets
        // no success signal.
        try
        {
            var bodyObj = new JsonObject
            {
                ["tenant"] = tenantCorto,
                ["extension"] = extension,
                ["platform"] = PLATFORM,
                ["pushToken"] = pushToken,
                ["bundleId"] = BUNDLE_ID,
                ["appVersion"] = VersionApp.Numero,
                ["deviceModel"] = InfoEquipo.Modelo(),
                ["osVersion"] = InfoEquipo.So(),
            };
            var req = new HttpRequestMessage(HttpMethod.Post, BASE_URL + "/devices")
            {
                Content = new StringContent(
                    bodyObj.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            using HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false);
            Console.WriteLine($">>> /devices ext={extension} -> HTTP {(int)resp.StatusCode}");
        }
        catch (Exception e)
        {
            Console.WriteLine(">>> /devices ERROR: " + e.Message);
        }
    }

    /// <summary>
    /// Registra un código de instalación generado localmente (POST /enroll/register-code),
    /// para que el server lo empareje con el tenant/pushToken. tenant opcional.
    /// </summary>
    public static async Task RegistrarCodigo(string codigo, string tenantPista, string pushToken)
    {
        try
        {
            var bodyObj = new JsonObject
            {
                ["code"] = codigo,
                ["tenant"] = tenantPista ?? "",
                ["platform"] = PLATFORM,
                ["pushToken"] = pushToken,
                ["bundleId"] = BUNDLE_ID,
            };
            var req = new HttpRequestMessage(
                HttpMethod.Post, BASE_URL + "/enroll/register-code")
            {
                Content = new StringContent(
                    bodyObj.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            using HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false);
            Console.WriteLine($">>> register-code code={codigo} -> HTTP {(int)resp.StatusCode}");
        }
        catch (Exception e)
        {
            Console.WriteLine(">>> register-code ERROR: " + e.Message);
        }
    }

    /// <summary>Parser del XML de provisioning por regex. Devuelve null si no están los campos mínimos.</summary>
    private static ConfigCuenta? ParsearXml(string xml)
    {
        // Returns the first capture group of the first match, or null when there is no match.
        string? G(string patron)
        {
            var m = Regex.Match(xml, patron);
            if (!m.Success || m.Groups.Count <= 1) return null;
            return m.Groups[1].Value;
        }
        // The proxy may come with "<" escaped as "&lt;" or literal, and the escaped form is tried
        // first. The capture stops at the first ';', so "<sip:pbx.example:5060;transport=tls>"
        // yields "pbx.example:5060".
        string? proxy = G("reg_proxy\">&lt;sip:([^;]+);")
                     ?? G("reg_proxy\"><sip:([^;]+);");
        string? domain = G("domain\">([^<]+)<");
        // The lazy match takes the first "realm" that appears after "auth_info_0", not one from an
        // earlier section.
        string? realmAuth = G("auth_info_0[\\s\\S]*?realm\">([^<]+)<");
        string? passwd = G("passwd\">([^<]+)<");
        string username = G("username\">([^<]+)<")
                       ?? G("reg_identity\">&lt;sip:([^@]+)@")
                       ?? G("reg_identity\"><sip:([^@]+)@")
                       ?? "";
        string? nombre = G("name=\"nombre\">([^<]+)<");

        // Realm and nombre are optional. A missing realm takes the domain.
        if (proxy == null || domain == null || passwd == null || string.IsNullOrEmpty(username))
        {
            Console.WriteLine(">>> XML de provisioning: faltan datos (proxy/domain/passwd/username)");
            return null;
        }
        return new ConfigCuenta
        {
            Username = username,
            Passwd = passwd,
            Domain = domain,
            Proxy = proxy,
            Realm = realmAuth ?? domain,
            Nombre = nombre ?? "",
        };
    }
}
