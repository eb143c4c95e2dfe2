/*
 * Wraps a provisioning HTTP API in static methods that return an ApiResult instead of throwing on
 * transport problems. Each endpoint builds a JSON body (or a multipart form for Constancia) and
 * hands it to PostJson or Get, which add the base URL and pass the request to Ejecutar. Ejecutar
 * sends it through the single shared HttpClient, reads and parses the body, and turns the HTTP
 * status plus the body's success, error and motivo fields into one ApiResult. Send or read
 * failures become Code 0 with motivo "red".
 */
using System;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace TelroRex.Alta
{
    /// Resultado normalizado de una llamada a la API de alta.
    public sealed class ApiResult
    {
        /// true solo si la respuesta fue HTTP 2xx y <c>success</c> no es false.
        public bool Ok { get; }
        /// Cuerpo JSON parseado (vacío si no se pudo parsear).
        public JsonObject Data { get; }
        /// Mensaje de error legible (<c>success=false</c>), o vacío.
        public string Error { get; }
        /// Código de error simbólico (<c>motivo</c>), o vacío.
        public string Motivo { get; }
        /// Código HTTP, o <c>0</c> si no hubo red.
        public int Code { get; }

        /// <summary>
        /// Null arguments become an empty object or an empty string, so callers can read Data,
        /// Error and Motivo without null checks.
        /// </summary>
        private ApiResult(bool ok, JsonObject data, string error, string motivo, int code)
        {
            Ok = ok;
            Data = data ?? new JsonObject();
            Error = error ?? string.Empty;
            Motivo = motivo ?? string.Empty;
            Code = code;
        }

        public static ApiResult Exito(JsonObject data, int code)
            => new ApiResult(true, data, string.Empty, string.Empty, code);

        /// <summary>
        /// Data is kept on failures too, so callers can still inspect whatever extra fields the
        /// server returned with the error.
        /// </summary>
        public static ApiResult Fallo(string error, string motivo, int code, JsonObject data = null)
            => new ApiResult(false, data, error, motivo, code);
    }

    /// Cliente HTTP de la API de alta.
    public static class ClientesApiClient
    {
        /// <summary>
        /// Read once when the type is initialised, and joined by plain concatenation with paths
        /// that begin with "/".
        /// </summary>
        private static readonly string BASE_URL = Environment.GetEnvironmentVariable("VALRELIO_PROVISION_URL") ?? "https://provision.valrelio.example";

        // HttpClient estático: uno por aplicación, nunca uno por petición.
        private static readonly HttpClient _http = CrearHttp();

        private static HttpClient CrearHttp()
        {
            // ConnectTimeout limits only connection setup. The client Timeout below limits the
            // whole request; when it expires, the exception is caught in Ejecutar and reported as
            // a "red" failure.
            var handler = new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(15),
            };
            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(45),
            };
        }

        // ─── Helpers de lectura JSON defensivos ───

        private static JsonObject ParseObj(string raw)
        {
            // A blank body, invalid JSON, or a valid JSON root that is not an object (for example
            // "[1]" or "42") all yield an empty JsonObject.
            try
            {
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    var node = JsonNode.Parse(raw);
                    if (node is JsonObject o) return o;
                }
            }
            catch { /* no es JSON */ }
            return new JsonObject();
        }

        private static bool OptBool(JsonObject o, string k, bool def)
        {
            try
            {
                var n = o?[k];
                if (n == null) return def;
                // GetValue<bool> throws unless the node holds a JSON boolean, so "success":"false"
                // (a string) falls back to def.
                return n.GetValue<bool>();
            }
            catch { return def; }
        }

        private static string OptString(JsonObject o, string k, string def = "")
        {
            try
            {
                var n = o?[k];
                if (n == null) return def;
                // A JSON null makes the indexer return null, so the result is def.
                return n.GetValue<string>() ?? def;
            }
            catch
            {
                // This handles non-string values: "motivo": 42 makes GetValue<string> throw, and
                // ToString then yields "42".
                try { return o[k].ToString(); } catch { return def; }
            }
        }

        // ─── Núcleo: envía la petición y normaliza el resultado ───

        private static async Task<ApiResult> Ejecutar(HttpRequestMessage req)
        {
            HttpResponseMessage resp;
            try
            {
                // DNS errors, refused connections and timeouts all end up here and are reported as
                // Code 0 rather than thrown.
                resp = await _http.SendAsync(req).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                return ApiResult.Fallo("Sin conexion: " + e.Message, "red", 0);
            }

            // Disposes the response once the body has been read into raw.
            using (resp)
            {
                string raw;
                try
                {
                    raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    return ApiResult.Fallo("Sin conexion: " + e.Message, "red", 0);
                }

                var data = ParseObj(raw);
                int code = (int)resp.StatusCode;
                // A 2xx response with no "success" field counts as success. A non-2xx status
                // always fails, whatever the body says. Example: 200 with
                // {"success":false,"error":"x"} gives Fallo("x", "", 200, data).
                bool bodySuccess = resp.IsSuccessStatusCode && OptBool(data, "success", resp.IsSuccessStatusCode);

                if (bodySuccess)
                    return ApiResult.Exito(data, code);

                // With no usable "error" field the message is built from the status, for example
                // "Error 404".
                return ApiResult.Fallo(
                    OptString(data, "error", $"Error {code}"),
                    OptString(data, "motivo", ""),
                    code,
                    data
                );
            }
        }

        private static Task<ApiResult> PostJson(string path, JsonObject body)
        {
            // The body is serialised now as UTF-8 JSON, so later changes to the JsonObject do not
            // affect this request.
            var req = new HttpRequestMessage(HttpMethod.Post, BASE_URL + path)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            return Ejecutar(req);
        }

        private static Task<ApiResult> Get(string path)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, BASE_URL + path);
            return Ejecutar(req);
        }

        // ─── Endpoints ───

        public static Task<ApiResult> Verificar(string q)
            => PostJson("/clientes/verificar", new JsonObject { ["q"] = q });

        public static Task<ApiResult> Identidad(string email)
            => PostJson("/clientes/identidad", new JsonObject { ["email"] = email });

        /// <summary>
        /// socid goes out as a JSON number, not a string.
        /// </summary>
        public static Task<ApiResult> OtpEnviar(int socid)
            => PostJson("/clientes/otp/enviar", new JsonObject { ["socid"] = socid });

        public static Task<ApiResult> OtpValidar(int socid, string codigo)
            => PostJson("/clientes/otp/validar", new JsonObject { ["socid"] = socid, ["codigo"] = codigo });

        /// <summary>
        /// Sending and validating the e-mail code share one endpoint and are told apart only by the
        /// "accion" field.
        /// </summary>
        public static Task<ApiResult> OtpEmailSolicitar(string email, string nombre)
            => PostJson("/clientes/otp_email", new JsonObject
            {
                ["accion"] = "enviar",
                ["email"] = email,
                ["nombre"] = nombre,
            });

        public static Task<ApiResult> OtpEmailValidar(string email, string codigo)
            => PostJson("/clientes/otp_email", new JsonObject
            {
                ["accion"] = "validar",
                ["email"] = email,
                ["codigo"] = codigo,
            });

        public static Task<ApiResult> PrealtaIniciar(string telefono, string paisIso, string deviceId, JsonObject payload = null)
        {
            var body = new JsonObject
            {
                ["telefono"] = telefono,
                ["pais_iso"] = paisIso,
                ["device_id"] = deviceId,
                ["canal"] = "voz",
            };
            // A JsonNode can have only one parent, so the payload is copied by serialising and
            // re-parsing it. Attaching it directly would throw if it already had a parent, and
            // would move the caller's object into this body.
            if (payload != null)
                body["payload"] = JsonNode.Parse(payload.ToJsonString());
            return PostJson("/clientes/prealta/inicia", body);
        }

        public static Task<ApiResult> PrealtaVerificar(string prealtaId, string codigo)
            => PostJson("/clientes/prealta/verifica", new JsonObject { ["prealta_id"] = prealtaId, ["codigo"] = codigo });

        public static Task<ApiResult> Zonas()
            => Get("/clientes/zonas");

        public static Task<ApiResult> Paises()
            => Get("/clientes/paises");

        public static Task<ApiResult> Cp(string codigoPostal)
            => PostJson("/clientes/cp", new JsonObject { ["cp"] = codigoPostal });

        /// Sube la constancia como multipart/form-data (campo <c>file</c>).
        public static Task<ApiResult> Constancia(byte[] bytes, string filename)
        {
            // The extension is lower-cased before matching, so "scan.PDF" maps to application/pdf.
            // Any other extension falls back to application/octet-stream.
            string ext = Path.GetExtension(filename).ToLowerInvariant();
            string mime = ext switch
            {
                ".pdf" => "application/pdf",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                _ => "application/octet-stream"
            };

            var bytesContent = new ByteArrayContent(bytes);
            bytesContent.Headers.ContentType = new MediaTypeHeaderValue(mime);

            var form = new MultipartFormDataContent();
            // The form field is named "file" and also carries the original file name.
            form.Add(bytesContent, "file", filename);

            var req = new HttpRequestMessage(HttpMethod.Post, BASE_URL + "/clientes/constancia")
            {
                Content = form
            };
            return Ejecutar(req);
        }

        /// <summary>
        /// The payload is sent exactly as the caller built it, with no fields added here.
        /// </summary>
        public static Task<ApiResult> Alta(JsonObject payload)
            => PostJson("/clientes/alta", payload);

        public static Task<ApiResult> Consentimiento(JsonObject payload)
            => PostJson("/clientes/consentimiento", payload);

        public static Task<ApiResult> Saldo(int socid, int montoUsd)
            => PostJson("/clientes/saldo", new JsonObject { ["socid"] = socid, ["monto_usd"] = montoUsd });

        public static Task<ApiResult> SaldoConsulta(int socid, string email)
            => PostJson("/clientes/saldo_consulta", new JsonObject { ["socid"] = socid, ["email"] = email });
    }
}
