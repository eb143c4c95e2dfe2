/*
 * Queries the provisioning service for DID availability by state, by city and by number, and buys
 * a number, all through one shared HttpClient. Read calls go through Pedir, which signs each GET
 * with Basic credentials from the account, and then through Lista, which finds the result array in
 * the response. Each item is mapped with the tolerant Txt, Num and Bol accessors, so a missing or
 * mistyped field becomes empty, zero or false. Any HTTP error, network failure or bad JSON gives
 * an empty list instead of an exception. Comprar posts the number and returns the status code and
 * response fields without deciding anything, and it also catches every exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace TelroRex.Prov
{
    // =========================================================================
    //  Numeros DID (/did)
    // -------------------------------------------------------------------------
    //  Consulta de estados, ciudades y numeros disponibles, y compra de un
    //  numero. Autenticacion Basic con la extension y el secreto de la cuenta.
    //
    //  Disponibilidad: si la consulta devuelve error, la lista queda vacia ->
    //  la UI muestra estado vacio, sin boton de comprar.
    // =========================================================================
    public static class DidApi
    {
        /// <summary>
        /// The base address comes from the environment variable when it is set, otherwise from the
        /// fixed default. Every route is appended to it as is, so a trailing slash here would
        /// produce a doubled slash.
        /// </summary>
        private static readonly string BASE_URL = Environment.GetEnvironmentVariable("VALRELIO_PROVISION_URL") ?? "https://provision.example";
        /// <summary>
        /// Country code sent as pais on every query. Purchases do not send it.
        /// </summary>
        private const string PAIS = "MX";
        private static readonly HttpClient _http;

        static DidApi()
        {
            // One client serves the whole class lifetime. Opening a connection is capped at 10
            // seconds, and each whole request is capped at 30 seconds. Because SendAsync buffers
            // the body by default, that limit includes reading the body.
            _http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10) })
            {
                Timeout = TimeSpan.FromSeconds(30),
            };
        }

        private static void Firmar(HttpRequestMessage req, CuentaSip c)
        {
            // Joins the credentials as extension:secret, encodes them as UTF-8, then as Base64,
            // following the standard Basic scheme.
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{c.Extension}:{c.Secret}"));
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basic);
        }

        // ---- helpers de red -------------------------------------------------
        private static async Task<JsonNode?> Pedir(CuentaSip c, string ruta)
        {
            // Every failure path returns null: a non-success status, a network error, a timeout,
            // or a body that JsonNode.Parse rejects (an empty body also throws there). Callers
            // treat null as no data.
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, BASE_URL + ruta);
                Firmar(req, c);
                using var resp = await _http.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // Only the status is logged. The error body is never read.
                    Console.WriteLine($">>> did {ruta}: HTTP {(int)resp.StatusCode}");
                    return null;
                }
                var cuerpo = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonNode.Parse(cuerpo);
            }
            catch (Exception ex)
            {
                Console.WriteLine($">>> did {ruta}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Extrae el array de una respuesta: puede venir desnuda o bajo una clave.</summary>
        private static JsonArray? Lista(JsonNode? n)
        {
            // A bare array wins. Otherwise the first key in this list that holds an array is used,
            // so a response with both estados and data returns estados. Anything else, including
            // null from a failed request, gives null.
            if (n is JsonArray arr) return arr;
            if (n is JsonObject o)
                foreach (var k in new[] { "estados", "ciudades", "disponibles", "numeros", "data" })
                    if (o[k] is JsonArray arr2) return arr2;
            return null;
        }

        // ---- consultas ------------------------------------------------------
        public static async Task<List<EstadoDid>> Estados(CuentaSip c)
        {
            var res = new List<EstadoDid>();
            var tenant = c.TenantCorto();
            // The tenant is escaped so that spaces or slashes stay inside a single path segment.
            var n = await Pedir(c, "/did/estados/" + Uri.EscapeDataString(tenant) + "?pais=" + PAIS);
            var lista = Lista(n);
            if (lista == null) return res;
            foreach (var it in lista)
            {
                if (it is not JsonObject o) continue;
                // Disponibles is cast from double, so a fractional value is truncated: 3.9 becomes
                // 3. A missing field gives 0.
                res.Add(new EstadoDid { Estado = Txt(o, "estado"), Disponibles = (int)Num(o, "disponibles") });
            }
            return res;
        }

        public static async Task<List<CiudadDid>> Ciudades(CuentaSip c, string estado)
        {
            var res = new List<CiudadDid>();
            var tenant = c.TenantCorto();
            // The state is escaped as a query value, so a space inside the name becomes %20 and an
            // ampersand cannot start a new parameter.
            var ruta = $"/did/ciudades/{Uri.EscapeDataString(tenant)}?pais={PAIS}&estado={Uri.EscapeDataString(estado)}";
            var n = await Pedir(c, ruta);
            var lista = Lista(n);
            if (lista == null) return res;
            foreach (var it in lista)
            {
                if (it is not JsonObject o) continue;
                res.Add(new CiudadDid { Ciudad = Txt(o, "ciudad"), Disponibles = (int)Num(o, "disponibles") });
            }
            return res;
        }

        public static async Task<List<NumeroDisponible>> Disponibles(CuentaSip c, string estado, string ciudad, int limite = 25, string? desde = null)
        {
            var res = new List<NumeroDisponible>();
            var tenant = c.TenantCorto();
            // limite is inserted unescaped as an integer. The optional desde value is added only
            // when it is non-empty, so null and empty both leave it out.
            var ruta = $"/did/disponibles/{Uri.EscapeDataString(tenant)}?pais={PAIS}&estado={Uri.EscapeDataString(estado)}&ciudad={Uri.EscapeDataString(ciudad)}&limit={limite}";
            if (!string.IsNullOrEmpty(desde)) ruta += "&desde=" + Uri.EscapeDataString(desde);
            var n = await Pedir(c, ruta);
            var lista = Lista(n);
            if (lista == null) return res;
            foreach (var it in lista)
            {
                if (it is not JsonObject o) continue;
                res.Add(new NumeroDisponible
                {
                    Numero = Txt(o, "numero"),
                    Estado = Txt(o, "estado"),
                    Ciudad = Txt(o, "ciudad"),
                    Setup = Num(o, "setup"),
                    Mensual = Num(o, "mensual"),
                    Moneda = Txt(o, "moneda"),
                });
            }
            return res;
        }

        /// <summary>
        /// POST {numero} a /did/comprar/{TENANT}. NO decide nada: devuelve el codigo HTTP y los
        /// campos de la respuesta para que la caja los traduzca.
        /// </summary>
        public static async Task<ResultadoCompra> Comprar(CuentaSip c, string numero)
        {
            // Numero is set before anything can fail, so even the exception path reports which
            // number was attempted.
            var r = new ResultadoCompra { Numero = numero };
            try
            {
                var tenant = c.TenantCorto();
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{BASE_URL}/did/comprar/{Uri.EscapeDataString(tenant)}");
                Firmar(req, c);
                var cuerpo = new JsonObject { ["numero"] = numero }.ToJsonString();
                req.Content = new StringContent(cuerpo, Encoding.UTF8, "application/json");

                string texto;
                using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    // The status code is recorded before the body is parsed, so a later parse
                    // failure still carries the real code. For example, a 500 with an HTML body
                    // keeps Codigo 500, and Mensaje holds the parser's error text.
                    r.Codigo = (int)resp.StatusCode;
                    texto = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }

                // A valid JSON value that is not an object (an array, string or number) gets the
                // fixed message. Invalid JSON throws instead and ends in the catch.
                if (JsonNode.Parse(texto) is not JsonObject o)
                {
                    r.Mensaje = "Respuesta inesperada del servidor.";
                    return r;
                }

                // Ok is true only when the field is the JSON boolean true. A string "true" or a
                // missing field reads as false.
                r.Ok = Bol(o, "ok");
                r.Precio = Num(o, "precio");
                r.SaldoDespues = Num(o, "saldo_despues");
                r.ProximoCobro = Txt(o, "proximo_cobro");
                r.Mensaje = Txt(o, "mensaje");
                r.Destino = Txt(o, "destino");
                r.Modo = Txt(o, "modo");

                // "identificacion.faltantes": campos {campo, etiqueta} que faltan por completar.
                if (o["identificacion"] is JsonObject ident && ident["faltantes"] is JsonArray arr)
                    foreach (var f in arr)
                    {
                        // Entries that are not objects, or that have no campo, are dropped. A
                        // missing etiqueta falls back to campo, so {campo:"x"} yields the label
                        // "x".
                        if (f is not JsonObject fo) continue;
                        var campo = Txt(fo, "campo");
                        var etiqueta = Txt(fo, "etiqueta");
                        if (string.IsNullOrEmpty(etiqueta)) etiqueta = campo;
                        if (!string.IsNullOrEmpty(campo)) r.Faltantes.Add(new CampoFaltante { Campo = campo, Etiqueta = etiqueta });
                    }

                return r;
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and malformed JSON all end here. Codigo keeps whatever
                // value was set before the throw.
                r.Mensaje = ex.Message;
                return r;
            }
        }

        // ---- accesores tolerantes ---------------------------------------------
        private static string Txt(JsonObject? o, string k)
        {
            if (o == null) return "";
            // A non-string value such as 5 makes GetValue<string> throw, and the fallback then
            // returns its JSON text, "5". A missing key gives an empty string.
            try { return o[k]?.GetValue<string>() ?? ""; } catch { try { return o[k]?.ToString() ?? ""; } catch { return ""; } }
        }
        private static double Num(JsonObject? o, string k)
        {
            if (o == null) return 0;
            // JSON numbers are read directly. A quoted number fails GetValue<double> and is
            // retried with TryParse in the invariant culture. Anything that cannot be parsed gives
            // 0.
            try { return o[k]?.GetValue<double>() ?? 0; }
            catch { try { return double.TryParse(o[k]?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0; } catch { return 0; } }
        }
        private static bool Bol(JsonObject? o, string k)
        {
            if (o == null) return false;
            // A value that is not a JSON boolean makes GetValue throw, so it reads as false.
            try { return o[k]?.GetValue<bool>() ?? false; } catch { return false; }
        }
    }
}
