using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace TelroRex.Prov;

/// <summary>
/// Modo "call center" de la extensión: cuando el server lo marca, los números del
/// estado/historial se muestran enmascarados. La política la hace cumplir el server,
/// no esta app.
/// </summary>
public static class ModoCallCenter
{
    private static readonly string BASE_URL = Environment.GetEnvironmentVariable("VALRELIO_PROVISION_URL") ?? "https://provision.valrelio.net";
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Archivo donde guardamos el último estado conocido, para arrancar
    /// ya anonimizados antes de que llegue la primera consulta.</summary>
    private static readonly string _archivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VALRELIO", "Phone", "modo.dat");

    /// <summary>Modo call center activo en el equipo.</summary>
    public static bool Activo { get; private set; }

    /// <summary>
    /// The saved state is read when the type loads, so masking applies from the first paint. Only
    /// the exact text "callcenter" (after trimming) turns the mode on, and any read error leaves it
    /// off.
    /// </summary>
    static ModoCallCenter()
    {
        try
        {
            if (File.Exists(_archivo))
                Activo = File.ReadAllText(_archivo).Trim() == "callcenter";
        }
        catch { Activo = false; }
    }

    /// <summary>
    /// Consulta /p/{tenant} de la cuenta, lee &lt;name="modo"&gt; y, si cambió respecto de
    /// <see cref="Activo"/>, guarda el estado. Retorna true si CAMBIÓ (para que el host
    /// redibuje el estado).
    /// </summary>
    public static async Task<bool> Revisar(CuentaSip cuenta)
    {
        if (cuenta == null) return false;
        bool? marca = await Consultar(cuenta).ConfigureAwait(false);
        if (marca == null) return false; // error/sin datos → no tocar el estado
        // An unchanged state does not rewrite the file.
        if (marca.Value == Activo) return false;
        Activo = marca.Value;
        // The file is written only on a change. If the write fails, Activo has still changed in
        // memory.
        Guardar();
        return true;
    }

    private static async Task<bool?> Consultar(CuentaSip c)
    {
        try
        {
            // /p/ se autentica por EXTENSIÓN, así que cada cuenta consulta la suya.
            // NO se cachea el veredicto.
            var req = new HttpRequestMessage(HttpMethod.Get, BASE_URL + "/p/" + c.TenantCorto());
            string cred = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(c.Extension + ":" + c.Secret));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", cred);
            string xml;
            using (HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                // Only 200 counts; any other code, including other 2xx codes, is treated as no
                // data.
                if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Console.WriteLine($">>> modo: /p/{c.TenantCorto()} HTTP {(int)resp.StatusCode}");
                    return null;
                }
                xml = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            if (string.IsNullOrEmpty(xml)) return null;
            // This is a text match, not an XML parse: it takes the text between name="modo"> and
            // the next "<". A missing element yields "" and therefore false, which turns the mode
            // off, whereas an error leaves it unchanged.
            var m = Regex.Match(xml, "name=\"modo\">([^<]*)<");
            string val = m.Success ? m.Groups[1].Value.Trim().ToLowerInvariant() : "";
            Console.WriteLine($">>> modo ext={c.Extension}: '{val}'");
            return val == "callcenter";
        }
        catch (Exception e)
        {
            Console.WriteLine(">>> modo ERROR ext=" + c.Extension + ": " + e.Message);
            return null;
        }
    }

    private static void Guardar()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_archivo)!);
            File.WriteAllText(_archivo, Activo ? "callcenter" : "normal");
        }
        catch (Exception e) { Console.WriteLine(">>> modo guardar: " + e.Message); }
    }

    /// <summary>Enmascara un número dejando solo sus últimos 4 dígitos; si trae más de 10
    /// dígitos conserva el prefijo de país. Con 7 dígitos o menos se devuelve tal cual.</summary>
    public static string Enmascarar(string numero)
    {
        // Null gives "", and whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(numero)) return numero ?? "";
        var sb = new StringBuilder();
        foreach (char ch in numero) if (char.IsDigit(ch)) sb.Append(ch);
        string digitos = sb.ToString();
        // For example, "555-1234" has 7 digits and is shown as is.
        if (digitos.Length <= 7) return numero;
        string ultimos = digitos.Substring(digitos.Length - 4);
        // Everything before the last 10 digits is treated as the country prefix. "+52 55 1234
        // 5678" has 12 digits and becomes "+52 ••••5678"; "5512345678" becomes "••••5678". Masked
        // output drops the original formatting.
        string prefijo = digitos.Length > 10 ? digitos.Substring(0, digitos.Length - 10) : "";
        if (prefijo.Length == 0) return "••••" + ultimos;
        return "+" + prefijo + " ••••" + ultimos;
    }

    /// <summary>Punto único de la app: texto que se PINTA → texto que se muestra.</summary>
    public static string Aplicar(string numero) => Activo ? Enmascarar(numero) : numero;

    /// <summary>Texto del aviso según el modo actual.</summary>
    public static string TextoAviso => Activo
        ? "Tu equipo se actualizó con las nuevas políticas de tu organización.\n\nLos números de teléfono se muestran de forma parcial y el historial de llamadas ya no permite volver a marcar. El saldo y la contratación de números los administra tu organización. El historial anterior se borró."
        : "Tu equipo se actualizó con las nuevas políticas de tu organización.\n\nLos números vuelven a mostrarse completos. El historial anterior se borró.";
}
