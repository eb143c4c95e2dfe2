/*
 * Polls a provisioning server on a background thread for messages addressed to this device's id,
 * applies each one by type, and acknowledges only the ones applied. Iniciar starts a loop that
 * runs SondearUnaVez and then waits the interval. Detener cancels the shared token source, which
 * ends the wait and the loop. Aplicar either enrols tokens, passes deprovision orders to
 * ProvisionManager, or raises the static AvisoRecibido event. Errors are written to the console
 * and do not stop the loop.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroRex.Prov;

public sealed class PushPoller
{
    private static readonly string BASE_URL = Environment.GetEnvironmentVariable("VALRELIO_PROVISION_URL") ?? "https://provision.voip-provider.example";
    private readonly ProvisionManager _prov;
    private readonly TimeSpan _intervalo;
    /// <summary>
    /// One static client is shared by every instance: 10 s to connect, 30 s for a whole request.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10) })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();

    /// <summary>
    /// Static, so handlers hear notices from every poller; it is raised on the poller thread.
    /// </summary>
    public static event Action<AvisoOperador>? AvisoRecibido;

    public PushPoller(ProvisionManager prov, int segundos = 15)
    {
        _prov = prov;
        _intervalo = TimeSpan.FromSeconds(segundos);
    }

    public void Iniciar()
    {
        // A background thread does not keep the process alive on exit.
        new Thread(Bucle) { IsBackground = true, Name = "PushPoller" }.Start();
        Console.WriteLine($">>> Sondeo de push iniciado (cada {_intervalo.TotalSeconds:0}s).");
    }

    /// <summary>
    /// A poll already in flight is not interrupted; the loop exits at the next wait or check.
    /// </summary>
    public void Detener() => _cts.Cancel();

    private void Bucle()
    {
        while (!_cts.IsCancellationRequested)
        {
            // Blocks this thread on the async poll; any exception is logged and the loop goes on.
            try { SondearUnaVez().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.WriteLine(">>> push-poll error: " + ex.Message); }
            // When the token is cancelled, Wait throws and the catch breaks out. For example, with
            // a 15 s interval and a cancel after 5 s, the loop ends at once.
            try { Task.Delay(_intervalo, _cts.Token).Wait(); }
            catch { break; }
        }
    }

    private async Task SondearUnaVez()
    {
        string token = _prov.DeviceId();
        string url = BASE_URL + "/push/poll?token=" + Uri.EscapeDataString(token);
        string json;
        using (var resp = await _http.GetAsync(url).ConfigureAwait(false))
        {
            // A non-success status is skipped silently until the next cycle.
            if (!resp.IsSuccessStatusCode) return;
            json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        if (string.IsNullOrWhiteSpace(json)) return;

        JsonObject? obj;
        // Malformed JSON or a top level that is not an object is ignored.
        try { obj = JsonNode.Parse(json) as JsonObject; } catch { return; }
        if (obj is null) return;
        if (obj["mensajes"] is not JsonArray mensajes || mensajes.Count == 0) return;

        foreach (var node in mensajes)
        {
            if (node is null) continue;
            long id = 0;
            string tipo = "";
            try { id = node["id"]!.GetValue<long>(); } catch { }
            try { tipo = node["tipo"]!.GetValue<string>() ?? ""; } catch { }
            JsonObject? payload = node["payload"] as JsonObject;
            // A missing, non-numeric or non-positive id is skipped and never acknowledged. A
            // missing tipo stays "" and reaches the default branch.
            if (id <= 0) continue;

            Console.WriteLine($">>> PUSH recibido: id={id} tipo={tipo}");
            // Messages are handled one at a time, in array order.
            bool aplicado = await Aplicar(tipo, payload).ConfigureAwait(false);
            if (aplicado)
                await Confirmar(id, token).ConfigureAwait(false);
            else
                Console.WriteLine($">>> push id={id} no aplicado; se reintentara.");
        }
    }

    private async Task<bool> Aplicar(string tipo, JsonObject? payload)
    {
        string PayloadStr(string k)
        {
            // Returns "" for no payload, a missing key, or a non-string value, since
            // GetValue<string> throws on those.
            try { return payload?[k]?.GetValue<string>() ?? ""; } catch { return ""; }
        }

        switch (tipo)
        {
            case "provisioning":
                {
                    string tokens = PayloadStr("tokens");
                    if (tokens.Length == 0) return true;
                    bool todoOk = true;
                    foreach (var tok in tokens.Split(','))
                    {
                        var t = tok.Trim();
                        if (t.Length == 0) continue;
                        try
                        {
                            var resultado = await _prov.Enrolar(t, "").ConfigureAwait(false);
                            // One null result marks the message unapplied, but the remaining
                            // tokens still run. With "a,b", a null for a still enrols b and then
                            // returns false. Consumed tokens are skipped without affecting the
                            // result.
                            if (resultado is null) todoOk = false;
                        }
                        catch (TokenConsumidoException)
                        {
                            Console.WriteLine(">>> token ya canjeado o expirado: se descarta el mensaje.");
                        }
                    }
                    return todoOk;
                }
            case "deprovision":
                {
                    string tenant = PayloadStr("tenant");
                    // Only the string "true" sets all; a JSON boolean reads as "" and so gives
                    // false.
                    bool all = PayloadStr("all") == "true";
                    var exts = new List<string>();
                    // An empty string splits into one empty item, which the length check drops.
                    foreach (var x in PayloadStr("extensions").Split(','))
                    {
                        var t = x.Trim();
                        if (t.Length > 0) exts.Add(t);
                    }
                    _prov.AplicarDeprovision(tenant, exts, all);
                    return true; // siempre se procesa
                }
            case "aviso":
                {
                    var aviso = new AvisoOperador
                    {
                        Titulo = PayloadStr("titulo").Length > 0 ? PayloadStr("titulo") : "VALRELIO",
                        Cuerpo = PayloadStr("cuerpo"),
                        Accion = PayloadStr("accion").ToLowerInvariant(),
                        Url = PayloadStr("url"),
                        Id = PayloadStr("id"),
                    };
                    // A notice with no body is dropped but still counts as applied, so it is
                    // acknowledged.
                    if (aviso.Cuerpo.Length == 0) return true;
                    Console.WriteLine(">>> AVISO del operador: '" + aviso.Titulo + "' accion=" + aviso.Accion);
                    // Handler exceptions are logged and the notice is still acknowledged.
                    try { AvisoRecibido?.Invoke(aviso); }
                    catch (Exception ex) { Console.WriteLine(">>> aviso UI: " + ex.Message); }
                    return true;
                }
            default:
                Console.WriteLine(">>> push tipo desconocido '" + tipo + "': se descarta.");
                return true; // se da por procesado
        }
    }

    private async Task Confirmar(long id, string token)
    {
        try
        {
            // The POST has no body; its status is logged but not checked.
            string url = $"{BASE_URL}/push/ack?token={Uri.EscapeDataString(token)}&id={id}";
            using var resp = await _http.PostAsync(url, null).ConfigureAwait(false);
            Console.WriteLine($">>> push ack id={id} -> HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($">>> push ack id={id} ERROR: {ex.Message}");
        }
    }
}
