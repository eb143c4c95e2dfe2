using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace TelroRex.Prov;

// =========================================================================
//  Mensajeria SMS — histórico local
// -------------------------------------------------------------------------
//  El histórico se guarda cifrado con AlmacenSeguro.Actual en mensajes.dat,
//  dentro del directorio de la app (AccountStore.DirectorioBase o AppData).
// =========================================================================

/// <summary>Un mensaje del histórico, sea recibido o enviado.</summary>
public sealed class Mensaje
{
    public string Linea { get; set; } = "";   // la cuenta propia
    public string Par { get; set; } = "";     // la otra parte
    public string Texto { get; set; } = "";
    public bool Propio { get; set; }          // saliente
    /// <summary>
    /// Local time when read back. An entry whose stored timestamp does not parse comes back as
    /// DateTime.MinValue.
    /// </summary>
    public DateTime Hora { get; set; }
    /// <summary>
    /// Set to true on creation for outgoing messages. Incoming ones start false until MarcarLeidos.
    /// </summary>
    public bool Leido { get; set; }
}

/// <summary>
/// Histórico SMS cifrado por cuenta y por par.
/// Técnica: un JSON con la conversación entera (línea→par→mensajes[]+archivadas), protegido
/// con <see cref="AlmacenSeguro.Actual"/>.
/// </summary>
public sealed class MensajesStore
{
    private readonly string _archivo;
    /// <summary>
    /// Shared by Leer and Guardar on the same instance: Guardar acts on the value left by the most
    /// recent Leer, which is why the mutating methods read before they save. BorrarTodo does not
    /// read first, so it uses whatever the last read left.
    /// </summary>
    private bool _ilegible;   // la última lectura falló con el archivo presente

    public MensajesStore()
    {
        // A null or empty DirectorioBase falls back to a folder under the user's roaming
        // ApplicationData. The directory is created here so later writes do not fail on a missing
        // path.
        var baseDir = string.IsNullOrEmpty(AccountStore.DirectorioBase)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "VALRELIO", "Phone")
            : AccountStore.DirectorioBase;
        Directory.CreateDirectory(baseDir);
        _archivo = Path.Combine(baseDir, "mensajes.dat");
    }

    // ---------------------------------------------------------------
    //  Modelo interno persistido
    //  { "pares": { "linea\x01par": [ {t,p,h,l}, ... ] },
    //    "archivadas": [ "linea\x01par", ... ] }
    // Las claves se construyen con '\u0001' como separador.
    // ---------------------------------------------------------------
    private JsonObject Leer()
    {
        // Reset first, so a successful read clears an earlier failure.
        _ilegible = false;
        try
        {
            // A missing file is a normal empty history and does not mark the store unreadable.
            if (!File.Exists(_archivo)) return Nueva();
            var bytes = File.ReadAllBytes(_archivo);
            // Throws when decryption fails (another user or a damaged file). The catch turns that
            // into the unreadable flag.
            var raw = AlmacenSeguro.Actual.Desproteger(bytes);
            // A document that parses but has no pares object is treated as empty without setting
            // the flag. A missing or mistyped archivadas is replaced with an empty array.
            if (JsonNode.Parse(Encoding.UTF8.GetString(raw)) is JsonObject o && o["pares"] is JsonObject)
            {
                if (o["archivadas"] is not JsonArray) o["archivadas"] = new JsonArray();
                return o;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($">>> mensajes: no se pudo leer ({ex.Message})");
            _ilegible = true;
        }
        return Nueva();
    }

    private void Guardar(JsonObject raiz)
    {
        try
        {
            // el histórico que no se pudo leer no se pisa: queda aparte
            if (_ilegible && File.Exists(_archivo)) File.Move(_archivo, _archivo + ".ilegible." + DateTime.UtcNow.Ticks);
            _ilegible = false;
            var crudo = Encoding.UTF8.GetBytes(raiz.ToJsonString());
            // Overwrites the whole file. Errors are only logged, so callers cannot tell that a
            // save failed.
            File.WriteAllBytes(_archivo, AlmacenSeguro.Actual.Proteger(crudo));
        }
        catch (Exception ex)
        {
            Console.WriteLine($">>> mensajes: no se pudo guardar ({ex.Message})");
        }
    }

    private static JsonObject Nueva()
    {
        return new JsonObject
        {
            ["pares"] = new JsonObject(),
            ["archivadas"] = new JsonArray(),
        };
    }

    // ---------------------------------------------------------------
    //  CLAVE — el par "cuenta | interlocutor", separado por '\u0001'.
    // ---------------------------------------------------------------
    public static string Clave(string linea, string par) => linea + "\u0001" + par;

    private static (string linea, string par) Partes(string clave)
    {
        var i = clave.IndexOf('\u0001');
        return i < 0 ? ("", clave) : (clave.Substring(0, i), clave.Substring(i + 1));
    }

    // ---------------------------------------------------------------
    //  Alta de un mensaje en el histórico (recibido o saliente).
    // ---------------------------------------------------------------
    public void Agregar(string linea, string par, string texto, bool propio)
    {
        // A blank party is filed under "Desconocido" so it still gets a usable key.
        if (string.IsNullOrWhiteSpace(par)) par = "Desconocido";
        var clave = Clave(linea, par);
        var raiz = Leer();
        var pares = raiz["pares"] as JsonObject ?? new JsonObject();
        if (pares[clave] is not JsonArray hist)
        {
            hist = new JsonArray();
            pares[clave] = hist;
        }

        // Compact fields: t is the text, p marks outgoing, h is the UTC time in round-trip "o"
        // format, and l marks read. After the add, the oldest entries are removed from the front
        // until 300 remain, so message 301 drops the first one.
        hist.Add(new JsonObject
        {
            ["t"] = texto ?? "",
            ["p"] = propio,
            ["h"] = DateTime.UtcNow.ToString("o"),
            ["l"] = propio,    // un mensaje propio cuenta como leído; uno recibido es nuevo
        });
        // Tope de 300 por conversación.
        while (hist.Count > 300) hist.RemoveAt(0);
        raiz["pares"] = pares;

        // Un mensaje nuevo desarchiva el chat.
        raiz["archivadas"] = SinClave(raiz["archivadas"] as JsonArray, clave);
        Guardar(raiz);
    }

    public List<Mensaje> Historial(string linea, string par)
    {
        var res = new List<Mensaje>();
        var pares = Leer()["pares"] as JsonObject;
        // An unknown conversation returns an empty list. The key must match exactly, including
        // case.
        if (pares == null || pares[Clave(linea, par)] is not JsonArray hist) return res;
        foreach (var n in hist)
        {
            if (n == null) continue;
            res.Add(new Mensaje
            {
                Linea = linea,
                Par = par,
                Texto = Txt(n, "t"),
                Propio = Bol(n, "p"),
                Hora = Fecha(n, "h"),
                Leido = Bol(n, "l"),
            });
        }
        return res;
    }

    /// <summary>
    /// Returns one summary per non-empty conversation, built from its last stored message.
    /// archivadas=false lists active chats and true lists archived ones.
    /// </summary>
    public List<Mensaje> Conversaciones(bool archivadas = false)
    {
        var res = new List<Mensaje>();
        var raiz = Leer();
        if (raiz["pares"] is not JsonObject pares) return res;
        var apagadas = Conjunto(raiz["archivadas"] as JsonArray);

        foreach (var kv in pares)
        {
            if (kv.Value is not JsonArray hist || hist.Count == 0) continue;
            // Skips a chat when its archived state differs from the one requested. With
            // archivadas=false, an archived key gives true != false and is left out.
            if (apagadas.Contains(kv.Key) != archivadas) continue;
            var ultimo = hist[hist.Count - 1];
            var (linea, interlocutor) = Partes(kv.Key);
            res.Add(new Mensaje
            {
                Linea = linea,
                Par = interlocutor,
                Texto = Txt(ultimo, "t"),
                Propio = Bol(ultimo, "p"),
                Hora = Fecha(ultimo, "h"),
                Leido = Bol(ultimo, "l"),
            });
        }
        // Newest first. Entries with an unparseable timestamp (MinValue) end up last.
        res.Sort((a, b) => b.Hora.CompareTo(a.Hora)); // recientes primero
        return res;
    }

    /// <summary>
    /// Counts archived keys that still have messages. Keys listed as archived without a matching
    /// conversation are ignored.
    /// </summary>
    public int NumArchivadas()
    {
        var raiz = Leer();
        if (raiz["pares"] is not JsonObject pares) return 0;
        var apagadas = Conjunto(raiz["archivadas"] as JsonArray);
        int n = 0;
        foreach (var kv in pares)
            if (kv.Value is JsonArray h && h.Count > 0 && apagadas.Contains(kv.Key)) n++;
        return n;
    }

    /// <summary>
    /// Archived only if the exact key string appears in the list. Non-string entries are ignored by
    /// Conjunto.
    /// </summary>
    public bool EstaArchivada(string linea, string par)
        => Conjunto(Leer()["archivadas"] as JsonArray).Contains(Clave(linea, par));

    public int NoLeidos(string linea, string par)
    {
        int n = 0;
        var pares = Leer()["pares"] as JsonObject;
        if (pares == null) return 0;
        if (pares[Clave(linea, par)] is not JsonArray hist) return 0;
        foreach (var m in hist)
            if (!Bol(m, "p") && !Bol(m, "l")) n++;
        return n;
    }

    public int TotalNoLeidos()
    {
        int n = 0;
        var raiz = Leer();
        if (raiz["pares"] is not JsonObject pares) return 0;
        var apagadas = Conjunto(raiz["archivadas"] as JsonArray);
        foreach (var kv in pares)
        {
            // Archived chats add nothing to the total, even when they hold unread messages.
            if (kv.Value is not JsonArray hist || apagadas.Contains(kv.Key)) continue;
            foreach (var m in hist)
                if (!Bol(m, "p") && !Bol(m, "l")) n++;
        }
        return n;
    }

    public void MarcarLeidos(string linea, string par)
    {
        var raiz = Leer();
        var clave = Clave(linea, par);
        if (raiz["pares"] is not JsonObject pares) return;
        if (pares[clave] is not JsonArray hist) return;
        // Rebuilds the array from the four known fields with l forced to true. h is copied as its
        // stored text, so the timestamp does not change. Null entries and any other fields are
        // dropped.
        var nuevo = new JsonArray();
        foreach (var n in hist)
        {
            if (n == null) continue;
            nuevo.Add(new JsonObject
            {
                ["t"] = Txt(n, "t"),
                ["p"] = Bol(n, "p"),
                ["h"] = Txt(n, "h"),
                ["l"] = true,
            });
        }
        pares[clave] = nuevo;
        raiz["pares"] = pares;
        Guardar(raiz);
    }

    public void Archivar(string linea, string par, bool archivar)
    {
        // Al archivar, se marca leído.
        if (archivar) MarcarLeidos(linea, par);

        // Reads again after MarcarLeidos, which has already saved. Saving an older copy here would
        // undo the read marks.
        var raiz = Leer();
        var clave = Clave(linea, par);
        // Removing the key first and then adding it once keeps the list free of duplicates. With
        // archivar=false, the key simply stays removed.
        var apagadas = SinClave(raiz["archivadas"] as JsonArray, clave);
        if (archivar) apagadas.Add(clave);
        raiz["archivadas"] = apagadas;
        Guardar(raiz);
    }

    public void BorrarConversacion(string linea, string par)
    {
        var raiz = Leer();
        if (raiz["pares"] is not JsonObject pares) return;
        var clave = Clave(linea, par);
        // Removing a missing key does nothing. The save still happens and also drops any archive
        // entry for that key.
        pares.Remove(clave);
        raiz["pares"] = pares;
        raiz["archivadas"] = SinClave(raiz["archivadas"] as JsonArray, clave);
        Guardar(raiz);
    }

    /// <summary>Borra el histórico SMS entero.</summary>
    public void BorrarTodo() => Guardar(Nueva());

    /// <summary>
    /// Indica si el "par" es uno de los remitentes del sistema (detecta buzón de voz/llamada perdida)
    /// donde el cliente NO puede responder.
    /// </summary>
    public static bool EsDelSistema(string par)
    {
        if (string.IsNullOrEmpty(par)) return false;
        // Trimmed and lowercased with the invariant culture, so " VoiceMail " matches.
        var lo = par.Trim().ToLowerInvariant();
        return lo == "missed" || lo == "voicemail" || lo == "vm" || lo == "system"
            || lo == "sistema" || lo == "asterisk";
    }

    /// <summary>
    /// Returns a new array on every path, holding only non-empty string entries other than clave. A
    /// null input gives an empty array.
    /// </summary>
    private static JsonArray SinClave(JsonArray? origen, string clave)
    {
        var c = new JsonArray();
        if (origen == null) return c;
        foreach (var n in origen)
        {
            var val = Valor(n);
            if (val != "" && val != clave) c.Add(val);
        }
        return c;
    }

    /// <summary>
    /// Applies the same filtering as SinClave, but into a set for Contains lookups, so duplicate
    /// entries collapse.
    /// </summary>
    private static HashSet<string> Conjunto(JsonArray? origen)
    {
        var es = new HashSet<string>();
        if (origen == null) return es;
        foreach (var n in origen)
        {
            var val = Valor(n);
            if (val != "") es.Add(val);
        }
        return es;
    }

    private static string Valor(JsonNode? n)
    {
        // Non-string nodes (numbers, objects) make GetValue throw and count as empty.
        try { return n?.GetValue<string>() ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// There is no ToString fallback here: a non-string value reads as empty.
    /// </summary>
    private static string Txt(JsonNode? n, string k)
    { try { return n?[k]?.GetValue<string>() ?? ""; } catch { return ""; } }

    private static bool Bol(JsonNode? n, string k)
    { try { return n?[k]?.GetValue<bool>() ?? false; } catch { return false; } }

    private static DateTime Fecha(JsonNode? n, string k)
    {
        // The stored round-trip UTC string is parsed and shown in local time. A missing or bad
        // value gives DateTime.MinValue.
        try { return DateTime.Parse(Txt(n, k)).ToLocalTime(); } catch { return DateTime.MinValue; }
    }
}
