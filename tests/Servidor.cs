using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace LanraLor.Tests;

/// <summary>
/// El stand-in del servidor de aprovisionamiento, arrancado una vez por proceso de tests con los
/// datos de prueba, detrás de un frente propio que reenvía cada petición salvo cuando un test le
/// da la respuesta (para probar cómo la toman los clientes). VALRELIO_PROVISION_URL (puesta al cargar
/// los tests, antes de usar ningún cliente) apunta al frente.
/// </summary>
static class Servidor
{
    /// <summary>
    /// Guards Iniciar when test classes run in parallel.
    /// </summary>
    static readonly object _candado = new();
    static readonly List<string> _salida = new();
    static readonly HttpClient _http = new();
    /// <summary>
    /// An empty value means the server has not been started yet.
    /// </summary>
    static string _url = "";

    /// <summary>Respuesta propia del frente; null = reenviar al stand-in.</summary>
    public static Action<HttpListenerResponse>? Respuesta;

    /// <summary>
    /// This is not readonly because SinRed replaces it; a closed HttpListener cannot be started
    /// again.
    /// </summary>
    static HttpListener _frente = new();

    /// <summary>Con <paramref name="cortar"/> el frente deja de escuchar: los clientes se quedan sin red.</summary>
    public static void SinRed(bool cortar)
    {
        if (cortar) { _frente.Close(); return; }
        if (_frente.IsListening) return;
        _frente = new HttpListener();
        // The front comes back on the same address, so clients that are already configured keep
        // working.
        _frente.Prefixes.Add(Url + "/");
        _frente.Start();
    }

    public static string Url { get { Iniciar(); return Environment.GetEnvironmentVariable("VALRELIO_PROVISION_URL")!; } }

    public static void Iniciar()
    {
        lock (_candado)
        {
            if (_url.Length > 0) return;
            // This is the backend's own address. Clients reach it only through the front listening
            // on VALRELIO_PROVISION_URL.
            _url = "http://127.0.0.1:" + PuertoLibre();
            var proceso = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "ServidorProvision.dll"),
                                 Path.Combine(AppContext.BaseDirectory, "datos-prueba.json"), "--urls", _url },
                RedirectStandardOutput = true, UseShellExecute = false,
            })!;
            // Verification codes are only written to stdout, where Codigo reads them. Output
            // arrives on another thread, so the list is locked.
            proceso.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_salida) _salida.Add(e.Data); };
            proceso.BeginOutputReadLine();
            // Kills the child on exit so it does not outlive the test run.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { proceso.Kill(); } catch { } };
            // The front is not opened until the backend answers, for up to 30 seconds.
            Esperar(() => { try { _http.GetAsync(_url + "/clientes/zonas").Result.EnsureSuccessStatusCode(); return true; } catch { return false; } }, 30);

            // HttpListener prefixes must end in a slash.
            _frente.Prefixes.Add(Environment.GetEnvironmentVariable("VALRELIO_PROVISION_URL") + "/");
            _frente.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // Each request gets its own task, so a slow forward does not block accepting
                    // the next one.
                    try { var ctx = await _frente.GetContextAsync(); _ = Task.Run(() => Atender(ctx)); }
                    catch { await Task.Delay(20); }   // frente parado: SinRed
                }
            });
        }
    }

    static async Task Atender(HttpListenerContext ctx)
    {
        // A test override answers in place of the backend, and nothing is forwarded.
        if (Respuesta is { } propia) { propia(ctx.Response); return; }
        var req = new HttpRequestMessage(new HttpMethod(ctx.Request.HttpMethod), _url + ctx.Request.RawUrl);
        // Keeps the Host the client used instead of the backend's address.
        req.Headers.Host = ctx.Request.UserHostName;
        // Authorization is the only request header copied.
        if (ctx.Request.Headers["Authorization"] is { } auth) req.Headers.TryAddWithoutValidation("Authorization", auth);
        if (ctx.Request.HasEntityBody)
        {
            var cuerpo = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(cuerpo);
            req.Content = new ByteArrayContent(cuerpo.ToArray());
            // Content-Type belongs to the content headers, not the request headers.
            req.Content.Headers.TryAddWithoutValidation("Content-Type", ctx.Request.ContentType);
        }
        using var resp = await _http.SendAsync(req);
        ctx.Response.StatusCode = (int)resp.StatusCode;
        ctx.Response.ContentType = resp.Content.Headers.ContentType?.ToString();
        await ctx.Response.OutputStream.WriteAsync(await resp.Content.ReadAsByteArrayAsync());
        ctx.Response.Close();
    }

    /// <summary>El último código de verificación que el stand-in escribió para ese destino.</summary>
    public static string Codigo(string destino)
    {
        string? linea = null;
        // The newest matching line is used, so requesting a code again yields the latest one.
        Esperar(() => { lock (_salida) linea = _salida.LastOrDefault(l => l.Contains("para " + destino + ":")); return linea != null; });
        // The code is the last six characters: a line ending in ": 123456" gives "123456".
        return linea![^6..];
    }

    public static async Task<JsonNode?> Pedir(HttpMethod metodo, string ruta, string? json = null)
    {
        var req = new HttpRequestMessage(metodo, Url + ruta);
        if (json != null) req.Content = new StringContent(json);
        var resp = await _http.SendAsync(req);
        string texto = await resp.Content.ReadAsStringAsync();
        // An error status or an empty body yields null; Enviar relies on this to report a refused
        // push.
        return resp.IsSuccessStatusCode && texto.Length > 0 ? JsonNode.Parse(texto) : null;
    }

    /// <summary>Los mensajes de push aún sin confirmar de un dispositivo (sus ids).</summary>
    public static async Task<long[]> Cola(string token) =>
        ((JsonArray)(await Pedir(HttpMethod.Get, "/push/poll?token=" + Uri.EscapeDataString(token)))!["mensajes"]!)
            .Select(m => m!["id"]!.GetValue<long>()).ToArray();

    /// <summary>El panel del operador: encola un push para el dispositivo del código; null si no lo acepta.</summary>
    public static async Task<long?> Enviar(string codigo, string tipo, JsonObject payload) =>
        (await Pedir(HttpMethod.Post, "/push/enviar", new JsonObject { ["codigo"] = codigo, ["tipo"] = tipo, ["payload"] = payload }.ToJsonString()))?["id"]?.GetValue<long>();

    public static void Esperar(Func<bool> condicion, int segundos = 15)
    {
        var limite = DateTime.UtcNow.AddSeconds(segundos);
        // The condition is tested before any sleep and again after each sleep, so it is always
        // evaluated at least once before a timeout.
        while (!condicion())
        {
            if (DateTime.UtcNow > limite) throw new TimeoutException("no se cumplio la condicion a tiempo");
            Thread.Sleep(50);
        }
    }

    public static int PuertoLibre()
    {
        // Port 0 lets the OS choose. The listener is stopped so the child process can bind that
        // port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }
}
