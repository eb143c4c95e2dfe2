// Stand-in del servidor de aprovisionamiento de VALRELIO: la API de alta de clientes
// (/clientes/...). Los códigos de verificación los inventa al azar y los escribe en su consola
// (hace de pasarela de SMS y correo); el saldo no se cobra: solo se devuelve el enlace de pago.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ServidorProvision;

public static class Alta
{
    static readonly string[] TIPOS_CONSTANCIA = { "application/pdf", "image/png", "image/jpeg" };

    public static void Mapear(WebApplication app, Estado estado)
    {
        var datos = estado.Datos;
        var codigos = new Dictionary<string, string>();   // "socid:…", "email:…", "prealta:…" → código vigente

        IResult Exito(JsonObject o) { o["success"] = true; return Results.Json(o); }
        IResult Fallo(int http, string error, string motivo) =>
            Results.Json(new { success = false, error, motivo }, statusCode: http);
        IResult FaltaCampo(string campo) => Fallo(400, "Falta el campo " + campo, "faltan_datos");

        IResult Emitir(string clave, string destino)
        {
            string codigo = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            lock (codigos) codigos[clave] = codigo;
            Console.WriteLine($">>> codigo de verificacion para {destino}: {codigo}");
            return Exito(new JsonObject { ["enviado"] = true });
        }

        IResult Validar(string clave, string codigo)
        {
            lock (codigos)
            {
                if (codigo.Length == 0 || codigos.GetValueOrDefault(clave) != codigo)
                    return Fallo(400, "El codigo no es valido o ya se uso.", "codigo_invalido");
                codigos.Remove(clave);
            }
            return Exito(new JsonObject { ["valido"] = true });
        }

        JsonObject? PorEmail(string email) => (datos["clientes"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(c => string.Equals(Estado.Txt(c, "email"), email.Trim(), StringComparison.OrdinalIgnoreCase));

        app.MapPost("/clientes/verificar", async (HttpRequest req) =>
        {
            string q = Estado.Txt(await Estado.Cuerpo(req), "q").Trim();
            if (q.Length == 0) return FaltaCampo("q");
            string digitos = new string(q.Where(char.IsDigit).ToArray());
            lock (estado)
            {
                var c = PorEmail(q) ?? (digitos.Length >= 10 ? (datos["clientes"] as JsonArray)?.OfType<JsonObject>()
                    .FirstOrDefault(x => new string(Estado.Txt(x, "phone").Where(char.IsDigit).ToArray()).EndsWith(digitos[^10..])) : null);
                return Exito(new JsonObject
                {
                    ["existe"] = c != null, ["socid"] = (int)Estado.Num(c, "socid"), ["nombre"] = Estado.Txt(c, "name"),
                });
            }
        });

        app.MapPost("/clientes/identidad", async (HttpRequest req) =>
        {
            string email = Estado.Txt(await Estado.Cuerpo(req), "email");
            if (email.Length == 0) return FaltaCampo("email");
            lock (estado)
            {
                if (PorEmail(email) is not { } c) return Fallo(404, "No hay cliente con ese correo.", "no_encontrado");
                var identificacion = new JsonObject();
                foreach (var k in new[] { "name", "email", "phone", "vat", "address", "zip" }) identificacion[k] = Estado.Txt(c, k);
                return Exito(new JsonObject
                {
                    ["socid"] = (int)Estado.Num(c, "socid"), ["identificacion"] = identificacion, ["faltantes"] = Estado.Faltantes(c),
                });
            }
        });

        app.MapPost("/clientes/otp/enviar", async (HttpRequest req) =>
        {
            int socid = (int)Estado.Num(await Estado.Cuerpo(req), "socid");
            if (socid == 0) return FaltaCampo("socid");
            lock (estado)
                if (estado.Cliente(socid) is not { } c) return Fallo(404, "No existe el cliente " + socid + ".", "no_encontrado");
                else return Emitir("socid:" + socid, Estado.Txt(c, "phone"));
        });

        app.MapPost("/clientes/otp/validar", async (HttpRequest req) =>
        {
            var c = await Estado.Cuerpo(req);
            return Estado.Falta(c, "socid", "codigo") is { } falta ? FaltaCampo(falta)
                : Validar("socid:" + (int)Estado.Num(c, "socid"), Estado.Txt(c, "codigo"));
        });

        app.MapPost("/clientes/otp_email", async (HttpRequest req) =>
        {
            var c = await Estado.Cuerpo(req);
            if (Estado.Falta(c, "accion", "email") is { } falta) return FaltaCampo(falta);
            string clave = "email:" + Estado.Txt(c, "email").Trim().ToLowerInvariant();
            return Estado.Txt(c, "accion") switch
            {
                "enviar" => Emitir(clave, Estado.Txt(c, "email")),
                "validar" => Estado.Falta(c, "codigo") is { } f ? FaltaCampo(f) : Validar(clave, Estado.Txt(c, "codigo")),
                _ => Fallo(400, "Accion desconocida.", "accion_invalida"),
            };
        });

        app.MapPost("/clientes/prealta/inicia", async (HttpRequest req) =>
        {
            var c = await Estado.Cuerpo(req);
            if (Estado.Falta(c, "telefono", "pais_iso", "device_id") is { } falta) return FaltaCampo(falta);
            string id = Guid.NewGuid().ToString("N")[..12];
            Emitir("prealta:" + id, Estado.Txt(c, "telefono") + " (" + Estado.Txt(c, "canal") + ")");
            return Exito(new JsonObject { ["prealta_id"] = id });
        });

        app.MapPost("/clientes/prealta/verifica", async (HttpRequest req) =>
        {
            var c = await Estado.Cuerpo(req);
            return Estado.Falta(c, "prealta_id", "codigo") is { } falta ? FaltaCampo(falta)
                : Validar("prealta:" + Estado.Txt(c, "prealta_id"), Estado.Txt(c, "codigo"));
        });

        app.MapGet("/clientes/zonas", () => Exito(new JsonObject { ["zonas"] = datos["zonas"]?.DeepClone() ?? new JsonArray() }));
        app.MapGet("/clientes/paises", () => Exito(new JsonObject { ["paises"] = datos["paises"]?.DeepClone() ?? new JsonArray() }));

        app.MapPost("/clientes/cp", async (HttpRequest req) =>
        {
            string cp = Estado.Txt(await Estado.Cuerpo(req), "cp").Trim();
            if (cp.Length == 0) return FaltaCampo("cp");
            if (datos["codigos_postales"]?[cp] is not JsonObject info) return Fallo(404, "Codigo postal desconocido.", "cp_desconocido");
            var r = (JsonObject)info.DeepClone();
            r["cp"] = cp;
            return Exito(r);
        });

        app.MapPost("/clientes/constancia", async (HttpRequest req) =>
        {
            if (!req.HasFormContentType || (await req.ReadFormAsync()).Files.GetFile("file") is not { } archivo)
                return FaltaCampo("file");
            if (!TIPOS_CONSTANCIA.Contains(archivo.ContentType))
                return Fallo(415, "La constancia debe ser PDF, PNG o JPEG.", "tipo_no_permitido");
            return Exito(new JsonObject { ["nombre"] = archivo.FileName, ["tipo"] = archivo.ContentType, ["tamano"] = archivo.Length });
        });

        app.MapPost("/clientes/alta", async (HttpRequest req) =>
        {
            var c = await Estado.Cuerpo(req);
            var faltan = new[] { "name", "email", "phone" }.Where(k => Estado.Falta(c, k) != null).ToArray();
            if (faltan.Length > 0) return Fallo(400, "Faltan datos: " + string.Join(", ", faltan), "faltan_datos");
            lock (estado)
            {
                var clientes = (JsonArray)datos["clientes"]!;
                int socid = clientes.OfType<JsonObject>().Select(x => (int)Estado.Num(x, "socid")).DefaultIfEmpty(1000).Max() + 1;
                var nuevo = new JsonObject { ["socid"] = socid, ["saldo"] = 0, ["moneda"] = "USD", ["facturas"] = new JsonArray() };
                foreach (var k in new[] { "name", "email", "phone", "vat", "address", "zip" }) nuevo[k] = Estado.Txt(c, k);
                clientes.Add(nuevo);
                return Exito(new JsonObject { ["socid"] = socid });
            }
        });

        app.MapPost("/clientes/consentimiento", async (HttpRequest req) =>
        {
            var c = await Estado.Cuerpo(req);
            lock (estado)
            {
                if (estado.Cliente((int)Estado.Num(c, "socid")) is not { } cliente) return FaltaCampo("socid");
                c["fecha"] = DateTime.UtcNow.ToString("o");
                cliente["consentimiento"] = c.DeepClone();
                return Exito(new JsonObject { ["registrado"] = true });
            }
        });

        app.MapPost("/clientes/saldo", async (HttpRequest req) =>
        {
            var c = await Estado.Cuerpo(req);
            int socid = (int)Estado.Num(c, "socid"), monto = (int)Estado.Num(c, "monto_usd");
            if (monto <= 0) return FaltaCampo("monto_usd");
            lock (estado)
                if (estado.Cliente(socid) == null) return Fallo(404, "No existe el cliente " + socid + ".", "no_encontrado");
            return Exito(new JsonObject { ["payment_url"] = $"{req.Scheme}://{req.Host}/pagar?socid={socid}&monto_usd={monto}" });
        });

        app.MapPost("/clientes/saldo_consulta", async (HttpRequest req) =>
        {
            var c = await Estado.Cuerpo(req);
            lock (estado)
            {
                var cliente = estado.Cliente((int)Estado.Num(c, "socid"));
                if (cliente == null || !string.Equals(Estado.Txt(cliente, "email"), Estado.Txt(c, "email"), StringComparison.OrdinalIgnoreCase))
                    return Fallo(404, "No hay cliente con ese socid y correo.", "no_encontrado");
                return Exito(new JsonObject { ["saldo"] = Estado.Num(cliente, "saldo"), ["moneda"] = Estado.Txt(cliente, "moneda") });
            }
        });
    }
}
