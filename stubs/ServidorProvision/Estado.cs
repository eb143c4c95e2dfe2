// Stand-in del servidor de aprovisionamiento de VALRELIO: su estado en memoria (los datos
// cargados, los dispositivos, los códigos de instalación y las colas de push) y los lectores
// tolerantes de JSON que comparten sus endpoints.
using System.Text;
using System.Text.Json.Nodes;

namespace ServidorProvision;

public sealed class Estado(JsonObject datos)
{
    /// <summary>Datos de identificación que pide la compra de un DID: campo y etiqueta.</summary>
    static readonly (string campo, string etiqueta)[] IDENTIFICACION =
    {
        ("name", "Nombre o razon social"), ("vat", "RFC"), ("address", "Domicilio fiscal"), ("zip", "Codigo postal"),
    };

    readonly Dictionary<string, List<JsonObject>> _colas = new();
    public readonly Dictionary<string, (string tenant, string extension)> Dispositivos = new();
    public readonly Dictionary<string, string> Codigos = new();
    public long UltimoId;

    public JsonObject Datos => datos;

    public List<JsonObject> Cola(string token)
    {
        if (!_colas.TryGetValue(token, out var cola)) _colas[token] = cola = new List<JsonObject>();
        return cola;
    }

    public JsonObject? Cuenta(string tenant, string ext) => datos["tenants"]?[tenant]?["cuentas"]?[ext] as JsonObject;

    /// <summary>La extensión de las credenciales Basic si su secreto es el de esa cuenta del tenant; si no, null.</summary>
    public string? Autenticar(string tenant, HttpRequest req)
    {
        string h = req.Headers.Authorization.ToString();
        if (!h.StartsWith("Basic ")) return null;
        string par;
        try { par = Encoding.UTF8.GetString(Convert.FromBase64String(h[6..])); } catch { return null; }
        int i = par.IndexOf(':');
        if (i <= 0) return null;
        string ext = par[..i], secret = par[(i + 1)..];
        var cuenta = Cuenta(tenant, ext);
        return cuenta != null && secret.Length > 0 && Txt(cuenta, "secret") == secret ? ext : null;
    }

    public JsonObject? ClienteDe(string tenant) => Cliente(datos["tenants"]?[tenant]?["socid"]?.GetValue<int>() ?? 0);

    public JsonObject? Cliente(int socid) =>
        (datos["clientes"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(c => (int)Num(c, "socid") == socid && socid > 0);

    public static JsonArray Faltantes(JsonObject? cliente) =>
        new(IDENTIFICACION.Where(f => Txt(cliente, f.campo).Trim().Length == 0)
            .Select(f => (JsonNode)new JsonObject { ["campo"] = f.campo, ["etiqueta"] = f.etiqueta }).ToArray());

    public static async Task<JsonObject> Cuerpo(HttpRequest req)
    {
        try { return JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    /// <summary>El primer campo vacío o ausente, o null si están todos.</summary>
    public static string? Falta(JsonObject o, params string[] campos) => campos.FirstOrDefault(c => Txt(o, c).Trim().Length == 0);

    public static string Txt(JsonNode? o, string k)
    {
        try { return o?[k]?.GetValue<string>() ?? ""; } catch { return o?[k]?.ToJsonString() ?? ""; }
    }

    public static double Num(JsonNode? o, string k)
    {
        try { return o?[k]?.GetValue<double>() ?? 0; }
        catch { return double.TryParse(Txt(o, k), System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0; }
    }
}
