using System.Text.Json.Nodes;
using TelroRex.Crypto;

namespace TelroRex.Prov;

/// <summary>Almacén local cifrado de la libreta de cuentas y el código AJT-XXXX.</summary>
public sealed class AccountStore
{
    private readonly string _dir;
    private readonly string _archivo;
    private bool _ilegible;   // la última lectura falló con el archivo presente
    /// <summary>Directorio base del almacén. Por defecto el del usuario (AppData\VALRELIO\Phone).</summary>
    public static string DirectorioBase { get; set; }

    public AccountStore()
    {
        // DirectorioBase is read only here, so it must be set before construction to take effect.
        _dir = string.IsNullOrEmpty(DirectorioBase)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VALRELIO", "Phone")
            : DirectorioBase;
        Directory.CreateDirectory(_dir);
        _archivo = Path.Combine(_dir, "cuentas.dat");
    }

    private void Guardar(JsonObject raiz)
    {
        // el archivo que no se pudo leer no se pisa: queda aparte
        if (_ilegible && File.Exists(_archivo)) File.Move(_archivo, _archivo + ".ilegible." + DateTime.UtcNow.Ticks);
        // After the unreadable file has been moved aside, the flag is cleared so later saves
        // overwrite normally. The Ticks suffix keeps each moved copy distinct.
        _ilegible = false;
        byte[] datos = System.Text.Encoding.UTF8.GetBytes(raiz.ToJsonString());
        byte[] cifrado = AlmacenSeguro.Actual.Proteger(datos);
        File.WriteAllBytes(_archivo, cifrado);
    }

    /// <summary>
    /// Only an exception (decrypt or parse) marks the file unreadable. A missing file, or a root
    /// without a cuentas array, gives an empty root that the next save overwrites.
    /// </summary>
    private JsonObject Leer()
    {
        _ilegible = false;
        try
        {
            if (File.Exists(_archivo))
            {
                byte[] cifrado = File.ReadAllBytes(_archivo);
                byte[] datos = AlmacenSeguro.Actual.Desproteger(cifrado);
                var raiz = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(datos)) as JsonObject;
                if (raiz != null && raiz["cuentas"] is JsonArray) return raiz;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(">>> AccountStore: no se pudo leer (" + e.Message + "); se reinicia el almacen.");
            _ilegible = true;
        }
        return NuevaRaiz();
    }

    /// <summary>
    /// A fresh root has no other keys, so settings read back as their defaults.
    /// </summary>
    private static JsonObject NuevaRaiz()
        => new JsonObject { ["codigo"] = "", ["cuentas"] = new JsonArray() };

    /// <summary>
    /// A missing key or a non-string value gives "".
    /// </summary>
    private static string S(JsonNode? n, string k)
    {
        try { return n?[k]?.GetValue<string>() ?? ""; } catch { return ""; }
    }

    public string ObtenerOCrearCodigo()
    {
        JsonObject raiz = Leer();
        string actual = S(raiz, "codigo");
        if (!string.IsNullOrWhiteSpace(actual)) return actual;
        // Thirty-two symbols without I, O, 0 or 1. Since 32 divides 256, rnd % 32 has no bias, and
        // there are 32^4 = 1,048,576 possible codes.
        const string alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var cs = new char[4];
        byte[] rnd = System.Security.Cryptography.RandomNumberGenerator.GetBytes(4);
        for (int i = 0; i < 4; i++) cs[i] = alfabeto[rnd[i] % alfabeto.Length];
        actual = "AJT-" + new string(cs);
        raiz["codigo"] = actual;
        // Persisted on the first call, so later calls return the same code while the file stays
        // readable.
        Guardar(raiz);
        return actual;
    }

    public List<CuentaSip> LeerCuentas()
    {
        var lista = new List<CuentaSip>();
        JsonObject raiz = Leer();
        if (raiz["cuentas"] is JsonArray arr)
            foreach (JsonNode? n in arr)
                if (n != null)
                    lista.Add(new CuentaSip
                    {
                        Nombre = S(n, "nombre"),
                        Tenant = S(n, "tenant"),
                        Extension = S(n, "extension"),
                        Secret = S(n, "secret"),
                        Proxy = S(n, "proxy"),
                        Realm = S(n, "realm")
                    });
        return lista;
    }

    /// <summary>Añade o reemplaza la cuenta (clave extensión+tenant) en la libreta.</summary>
    public void AgregarCuenta(CuentaSip c)
    {
        // Every setter does a full read-modify-write of the file, so keys it does not touch are
        // kept.
        JsonObject raiz = Leer();
        // Entries are keyed by extension+tenant. A replaced entry moves to the end of the list.
        // Kept entries are reparsed because they still have arr as parent.
        if (raiz["cuentas"] is not JsonArray arr) arr = new JsonArray();
        var nuevas = new JsonArray();
        foreach (JsonNode? n in arr)
            if (n != null && !(S(n, "extension") == c.Extension && S(n, "tenant") == c.Tenant))
                nuevas.Add(JsonNode.Parse(n.ToJsonString())); // copia limpia (evita parent existente)
        nuevas.Add(new JsonObject
        {
            ["nombre"] = c.Nombre, ["tenant"] = c.Tenant, ["extension"] = c.Extension,
            ["secret"] = c.Secret, ["proxy"] = c.Proxy, ["realm"] = c.Realm
        });
        raiz["cuentas"] = nuevas;
        Guardar(raiz);
    }

    public void BorrarCuenta(string tenant, string extension)
    {
        JsonObject raiz = Leer();
        if (raiz["cuentas"] is not JsonArray arr) arr = new JsonArray();
        var nuevas = new JsonArray();
        foreach (JsonNode? n in arr)
            if (n != null && !(S(n, "extension") == extension && (string.IsNullOrEmpty(tenant) || S(n, "tenant") == tenant)))
                nuevas.Add(JsonNode.Parse(n.ToJsonString()));
        raiz["cuentas"] = nuevas;
        Guardar(raiz);
    }

    public void BorrarTodo()
    {
        JsonObject raiz = Leer();
        // Only the accounts are cleared; the code, client, settings and pending cancellation are
        // kept.
        raiz["cuentas"] = new JsonArray();
        Guardar(raiz);
    }

    // ---- Baja (anulación) pendiente de las extensiones ----

    public void MarcarBaja(bool total, string extensiones)
    {
        JsonObject raiz = Leer();
        raiz["baja_pendiente"] = true;
        raiz["baja_total"] = total;
        raiz["baja_extensiones"] = extensiones ?? "";
        Guardar(raiz);
    }

    /// <summary>(pendiente, total, extensiones CSV) de una baja aún no ejecutada.</summary>
    public (bool pendiente, bool total, string extensiones) LeerBaja()
    {
        JsonObject raiz = Leer();
        bool p = false, t = false;
        try { p = raiz["baja_pendiente"]?.GetValue<bool>() ?? false; } catch { }
        try { t = raiz["baja_total"]?.GetValue<bool>() ?? false; } catch { }
        return (p, t, S(raiz, "baja_extensiones"));
    }

    public void LimpiarBaja()
    {
        JsonObject raiz = Leer();
        // Only the flag is cleared; baja_total and baja_extensions keep their last values.
        raiz["baja_pendiente"] = false;
        Guardar(raiz);
    }

    // ---- No molestar ----

    public void GuardarDnd(bool activo)
    {
        JsonObject raiz = Leer();
        raiz["dnd"] = activo;
        Guardar(raiz);
    }

    public bool LeerDnd()
    {
        try { return Leer()["dnd"]?.GetValue<bool>() ?? false; } catch { return false; }
    }

    // ---- Login de cliente ----

    public void GuardarCliente(string email, int socid, string nombre)
    {
        JsonObject raiz = Leer();
        raiz["cli_email"] = email ?? "";
        raiz["cli_socid"] = socid;
        raiz["cli_nombre"] = nombre ?? "";
        Guardar(raiz);
    }

    public (string email, int socid, string nombre) LeerCliente()
    {
        JsonObject raiz = Leer();
        int socid = 0;
        // A missing socid, or one that is not an int, reads as 0.
        try { socid = raiz["cli_socid"]?.GetValue<int>() ?? 0; } catch { }
        return (S(raiz, "cli_email"), socid, S(raiz, "cli_nombre"));
    }

    /// <summary>
    /// OlvidarCliente blanks the email, so this returns false after it.
    /// </summary>
    public bool HayCliente() => !string.IsNullOrEmpty(LeerCliente().email);

    // ---- Tema de la interfaz ----

    public void GuardarTema(string id) { JsonObject raiz = Leer(); raiz["tema"] = id ?? ""; Guardar(raiz); }

    public string LeerTema() { return S(Leer(), "tema"); }

    // ---- Alias locales por extensión ----

    public void GuardarAlias(string extension, string alias)
    {
        if (string.IsNullOrEmpty(extension)) return;
        JsonObject raiz = Leer();
        // A missing alias entry, or one that is not an object, is replaced by a new object.
        var a = raiz["alias"] as JsonObject;
        if (a == null) { a = new JsonObject(); raiz["alias"] = a; }
        a[extension] = alias ?? "";
        Guardar(raiz);
    }

    // ---- Ejecutar al iniciar Windows ----

    public void GuardarInicioWindows(bool v) { JsonObject raiz = Leer(); raiz["inicio_windows"] = v; Guardar(raiz); }

    public bool LeerInicioWindows()
    {
        try { return Leer()["inicio_windows"]?.GetValue<bool>() ?? false; } catch { return false; }
    }

    // ---- Cerrar a la bandeja al pulsar la X (ajuste local) ----

    public void GuardarCerrarABandeja(bool v) { JsonObject raiz = Leer(); raiz["cerrar_bandeja"] = v; Guardar(raiz); }

    /// <summary>Por defecto, pulsar la X del teléfono lo deja en el área de notificación.</summary>
    public bool LeerCerrarABandeja()
    {
        // Defaults to true when the key is missing or not a bool.
        try { return Leer()["cerrar_bandeja"]?.GetValue<bool>() ?? true; } catch { return true; }
    }

    public string LeerAlias(string extension)
    {
        try
        {
            return (Leer()["alias"] as JsonObject)?[extension]?.GetValue<string>() ?? "";
        }
        catch { return ""; }
    }

    public void OlvidarCliente()
    {
        JsonObject raiz = Leer();
        raiz["cli_email"] = "";
        raiz["cli_socid"] = 0;
        raiz["cli_nombre"] = "";
        Guardar(raiz);
    }
}
