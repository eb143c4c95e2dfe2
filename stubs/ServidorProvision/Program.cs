// Stand-in del servidor de aprovisionamiento de VALRELIO: enrolamiento, config por extensión,
// dispositivos, push, DIDs, directorio, identidad, saldo, info de números y la API de alta.
// Cada respuesta se calcula de sus datos (datos.json, o el .json que se le pase) y de la
// petición; el estado vive en memoria. No cobra: el saldo es el que traen los datos.
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using ServidorProvision;

string? archivo = args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
var datos = (JsonObject)JsonNode.Parse(File.ReadAllText(archivo ?? Path.Combine(AppContext.BaseDirectory, "datos.json")))!;
var app = WebApplication.CreateBuilder(args.Where(a => a != archivo).ToArray()).Build();
var estado = new Estado(datos);

// ---- Aprovisionamiento ----

app.MapPost("/enroll/redeem", async (HttpRequest req) =>
{
    var cuerpo = await Estado.Cuerpo(req);
    lock (estado)
    {
        if (datos["tokens"]?[Estado.Txt(cuerpo, "t")] is not JsonObject tok) return Results.NotFound();
        if (tok["usado"]?.GetValue<bool>() == true) return Results.StatusCode(410);
        tok["usado"] = true;
        string tenant = Estado.Txt(tok, "tenant"), ext = Estado.Txt(tok, "extension");
        return Results.Text(Xml(tenant, ext), "application/xml");
    }
});

app.MapGet("/p/{tenant}", (string tenant, HttpRequest req) =>
{
    lock (estado)
        return estado.Autenticar(tenant, req) is { } ext ? Results.Text(Xml(tenant, ext), "application/xml") : Results.Unauthorized();
});

app.MapPost("/devices", async (HttpRequest req) =>
{
    var c = await Estado.Cuerpo(req);
    if (Estado.Falta(c, "tenant", "extension", "pushToken") is { } falta) return Results.BadRequest(new { error = "falta " + falta });
    lock (estado) estado.Dispositivos[Estado.Txt(c, "pushToken")] = (Estado.Txt(c, "tenant"), Estado.Txt(c, "extension"));
    return Results.Ok(new { ok = true });
});

app.MapPost("/enroll/register-code", async (HttpRequest req) =>
{
    var c = await Estado.Cuerpo(req);
    if (Estado.Falta(c, "code", "pushToken") is { } falta) return Results.BadRequest(new { error = "falta " + falta });
    lock (estado) estado.Codigos[Estado.Txt(c, "code")] = Estado.Txt(c, "pushToken");
    return Results.Ok(new { ok = true });
});

// ---- Push por sondeo ----

app.MapGet("/push/poll", (string token) =>
{
    lock (estado)
        return Results.Json(new JsonObject { ["mensajes"] = new JsonArray(estado.Cola(token).Select(m => m.DeepClone()).ToArray()) });
});

app.MapPost("/push/ack", (string token, long id) =>
{
    lock (estado)
        return estado.Cola(token).RemoveAll(m => m["id"]!.GetValue<long>() == id) > 0 ? Results.Ok(new { ok = true }) : Results.NotFound();
});

// El panel del operador: encola un mensaje para el dispositivo de un código de instalación o un pushToken.
app.MapPost("/push/enviar", async (HttpRequest req) =>
{
    var c = await Estado.Cuerpo(req);
    lock (estado)
    {
        string token = estado.Codigos.GetValueOrDefault(Estado.Txt(c, "codigo")) ?? Estado.Txt(c, "token");
        if (!estado.Dispositivos.ContainsKey(token) && !estado.Codigos.ContainsValue(token)) return Results.NotFound(new { error = "dispositivo desconocido" });
        if (Estado.Txt(c, "tipo").Length == 0) return Results.BadRequest(new { error = "falta tipo" });
        var payload = new JsonObject();
        if (c["payload"] is JsonObject p)
            foreach (var (k, v) in p) payload[k] = v is JsonValue jv && jv.TryGetValue(out string? s) ? s : v?.ToJsonString() ?? "";
        long id = ++estado.UltimoId;
        estado.Cola(token).Add(new JsonObject { ["id"] = id, ["tipo"] = Estado.Txt(c, "tipo"), ["payload"] = payload });
        return Results.Ok(new { id });
    }
});

// ---- DIDs ----

app.MapGet("/did/estados/{tenant}", (string tenant, string? pais, HttpRequest req) =>
    Dids(tenant, req, pais, null, null, lista => new JsonObject
    {
        ["estados"] = Contar(lista, "estado"),
    }));

app.MapGet("/did/ciudades/{tenant}", (string tenant, string? pais, string? estado, HttpRequest req) =>
    Dids(tenant, req, pais, estado, null, lista => new JsonObject
    {
        ["ciudades"] = Contar(lista, "ciudad"),
    }));

app.MapGet("/did/disponibles/{tenant}", (string tenant, string? pais, string? estado, string? ciudad, int? limit, string? desde, HttpRequest req) =>
    Dids(tenant, req, pais, estado, ciudad, lista => new JsonObject
    {
        ["disponibles"] = new JsonArray(lista.OrderBy(d => Estado.Txt(d, "numero"), StringComparer.Ordinal)
            .Where(d => string.CompareOrdinal(Estado.Txt(d, "numero"), desde ?? "") > 0)
            .Take(limit ?? 25).Select(d => d.DeepClone()).ToArray()),
    }));

app.MapPost("/did/comprar/{tenant}", async (string tenant, HttpRequest req) =>
{
    string numero = Estado.Txt(await Estado.Cuerpo(req), "numero");
    lock (estado)
    {
        if (estado.Autenticar(tenant, req) is not { } ext) return Results.Unauthorized();
        var stock = (JsonArray)datos["dids"]!;
        var did = stock.OfType<JsonObject>().FirstOrDefault(d => Estado.Txt(d, "numero") == numero);
        if (did == null) return Results.Json(new { ok = false, mensaje = "El numero " + numero + " ya no esta disponible." }, statusCode: 409);
        var cliente = estado.ClienteDe(tenant);
        var faltantes = Estado.Faltantes(cliente);
        if (faltantes.Count > 0)
            return Results.Json(new JsonObject
            {
                ["ok"] = false, ["mensaje"] = "Completa tu identificacion para contratar numeros.",
                ["identificacion"] = new JsonObject { ["faltantes"] = faltantes },
            }, statusCode: 428);
        double precio = Estado.Num(did, "setup") + Estado.Num(did, "mensual"), saldo = Estado.Num(cliente, "saldo");
        if (saldo < precio)
            return Results.Json(new { ok = false, mensaje = $"Saldo insuficiente: {saldo:0.00} de {precio:0.00} {Estado.Txt(did, "moneda")}." }, statusCode: 402);
        cliente!["saldo"] = saldo - precio;
        stock.Remove(did);
        ((JsonArray)estado.Cuenta(tenant, ext)!["dids"]!).Add(new JsonObject { ["numero"] = numero, ["anuncio"] = "" });
        return Results.Ok(new
        {
            ok = true, precio, saldo_despues = saldo - precio,
            proximo_cobro = DateTime.UtcNow.Date.AddMonths(1).ToString("yyyy-MM-dd"),
            destino = ext, modo = "extension", mensaje = "Numero " + numero + " contratado; suena en la extension " + ext + ".",
        });
    }
});

// ---- Directorio, identidad, saldo, info de números ----

app.MapGet("/servicio/{tenant}/{num}", (string tenant, string num, HttpRequest req) =>
{
    lock (estado)
    {
        if (estado.Autenticar(tenant, req) == null) return Results.Unauthorized();
        return datos["directorio"]?[tenant]?[num] is JsonObject e ? Results.Json(e.DeepClone()) : Results.NotFound();
    }
});

app.MapGet("/identidad/{tenant}", (string tenant, HttpRequest req) =>
{
    lock (estado)
    {
        if (estado.Autenticar(tenant, req) is not { } ext) return Results.Unauthorized();
        var cuenta = estado.Cuenta(tenant, ext)!;
        return Results.Json(new JsonObject
        {
            ["extension"] = ext, ["nombre"] = Estado.Txt(cuenta, "nombre"), ["dids"] = cuenta["dids"]!.DeepClone(),
        });
    }
});

app.MapGet("/saldo/{tenant}", (string tenant, HttpRequest req) =>
{
    lock (estado)
    {
        if (estado.Autenticar(tenant, req) == null) return Results.Unauthorized();
        var cliente = estado.ClienteDe(tenant);
        var pendientes = (cliente?["facturas"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Where(f => f["pagada"]?.GetValue<bool>() != true).ToList();
        string hoy = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var vencidas = pendientes.Where(f => string.CompareOrdinal(Estado.Txt(f, "vence"), hoy) < 0).ToList();
        var porMoneda = new JsonObject();
        foreach (var g in pendientes.GroupBy(f => Estado.Txt(f, "moneda"))) porMoneda[g.Key] = g.Sum(f => Estado.Num(f, "monto"));
        return Results.Json(new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["saldo_consumo"] = new JsonObject
                {
                    ["tiene_cuenta"] = cliente != null, ["disponible"] = Estado.Num(cliente, "saldo"),
                    ["moneda"] = cliente != null ? Estado.Txt(cliente, "moneda") : "USD",
                },
                ["adeudos"] = new JsonObject
                {
                    ["num_facturas"] = pendientes.Count, ["num_vencidas"] = vencidas.Count,
                    ["vencidas"] = new JsonArray(vencidas.Select(f => (JsonNode)new JsonObject
                    {
                        ["ref"] = Estado.Txt(f, "ref"), ["monto"] = Estado.Num(f, "monto"), ["moneda"] = Estado.Txt(f, "moneda"),
                        ["vencio"] = Estado.Txt(f, "vence"), ["payment_url"] = Estado.Txt(f, "payment_url"),
                    }).ToArray()),
                    ["por_moneda"] = porMoneda,
                },
            },
        });
    }
});

app.MapGet("/numero/info/{tenant}", (string tenant, string? n, HttpRequest req) =>
{
    lock (estado)
    {
        if (estado.Autenticar(tenant, req) == null) return Results.Unauthorized();
        string digitos = new string((n ?? "").Where(char.IsDigit).ToArray());
        var prefijo = (datos["prefijos"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Where(p => digitos.StartsWith(Estado.Txt(p, "prefijo")))
            .MaxBy(p => Estado.Txt(p, "prefijo").Length);
        if (prefijo == null) return Results.NotFound();
        return Results.Ok(new
        {
            etiqueta = Estado.Txt(prefijo, "etiqueta"),
            bandera_url = $"{req.Scheme}://{req.Host}/bandera/{Estado.Txt(prefijo, "pais")}.png",
        });
    }
});

// Bandera de marcador: un PNG de 1x1 transparente para cada país de la tabla de prefijos.
app.MapGet("/bandera/{pais}.png", (string pais) =>
    (datos["prefijos"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Any(p => Estado.Txt(p, "pais") == pais)
        ? Results.Bytes(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4//8/AwAI/AL+p5qgoAAAAABJRU5ErkJggg=="), "image/png")
        : Results.NotFound());

Alta.Mapear(app, estado);
app.Run();

string Xml(string tenant, string ext)
{
    var t = (JsonObject)datos["tenants"]![tenant]!;
    var c = (JsonObject)t["cuentas"]![ext]!;
    string E(string s) => SecurityElement.Escape(s);
    string dominio = E(Estado.Txt(t, "dominio"));
    return new StringBuilder()
        .Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<config xmlns=\"http://www.linphone.org/xsds/lpconfig.xsd\">\n")
        .Append($"  <section name=\"proxy_0\">\n    <entry name=\"reg_proxy\">&lt;sip:{E(Estado.Txt(t, "proxy"))};transport=tls&gt;</entry>\n")
        .Append($"    <entry name=\"reg_identity\">&lt;sip:{E(ext)}@{dominio}&gt;</entry>\n    <entry name=\"reg_sendregister\">1</entry>\n  </section>\n")
        .Append($"  <section name=\"auth_info_0\">\n    <entry name=\"username\">{E(ext)}</entry>\n    <entry name=\"passwd\">{E(Estado.Txt(c, "secret"))}</entry>\n")
        .Append($"    <entry name=\"realm\">{dominio}</entry>\n    <entry name=\"domain\">{dominio}</entry>\n  </section>\n")
        .Append($"  <section name=\"valrelio\">\n    <entry name=\"nombre\">{E(Estado.Txt(c, "nombre"))}</entry>\n")
        .Append($"    <entry name=\"modo\">{E(Estado.Txt(c, "modo"))}</entry>\n  </section>\n</config>\n")
        .ToString();
}

IResult Dids(string tenant, HttpRequest req, string? pais, string? estadoDid, string? ciudad, Func<List<JsonObject>, JsonObject> respuesta)
{
    lock (estado)
    {
        if (estado.Autenticar(tenant, req) == null) return Results.Unauthorized();
        bool Coincide(JsonObject d, string campo, string? valor) => string.IsNullOrEmpty(valor) || Estado.Txt(d, campo) == valor;
        return Results.Json(respuesta(((JsonArray)datos["dids"]!).OfType<JsonObject>()
            .Where(d => Coincide(d, "pais", pais) && Coincide(d, "estado", estadoDid) && Coincide(d, "ciudad", ciudad)).ToList()));
    }
}

JsonArray Contar(List<JsonObject> lista, string campo) =>
    new(lista.GroupBy(d => Estado.Txt(d, campo)).OrderBy(g => g.Key)
        .Select(g => (JsonNode)new JsonObject { [campo] = g.Key, ["disponibles"] = g.Count() }).ToArray());
