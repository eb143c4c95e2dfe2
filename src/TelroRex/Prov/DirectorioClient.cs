using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace TelroRex.Prov
{
    // =========================================================================
    //  Identificacion de cuentas
    // -------------------------------------------------------------------------
    //  /servicio/{tenant}/{num} devuelve {"nombre":"...","logo":"...",
    //  "logo_oscuro":"..."}. Este cliente expone LogoClaro y LogoOscuro; el
    //  caller elige segun el tema con LogoParaTema.
    // =========================================================================

    /// <summary>Identidad publica de un extension/DID.</summary>
    public sealed class Identificado
    {
        /// <summary>Numero al que se refiere.</summary>
        public string Numero { get; set; } = "";
        /// <summary>Nombre legible (vacio si el dueno no lo configuro).</summary>
        public string Nombre { get; set; } = "";
        /// <summary>Logo para tema claro. Vacio si el dueno no lo configuro.</summary>
        public string LogoClaro { get; set; } = "";
        /// <summary>Logo para tema oscuro. Vacio si el dueno no lo configuro.</summary>
        public string LogoOscuro { get; set; } = "";
        /// <summary>True si hay Nombre.</summary>
        public bool HayNombre => !string.IsNullOrWhiteSpace(Nombre);

        /// <summary>Logo del tema pedido; si falta, el del otro tema.</summary>
        public string LogoParaTema(bool oscuro)
        {
            // Whitespace-only counts as missing. If both logos are empty, the result is empty.
            var preferido = oscuro ? LogoOscuro : LogoClaro;
            var otro = oscuro ? LogoClaro : LogoOscuro;
            return string.IsNullOrWhiteSpace(preferido) ? otro : preferido;
        }
    }

    /// <summary>Cliente HTTP del directorio de identidades.</summary>
    public static class DirectorioClient
    {
        private static readonly string BASE_URL = Environment.GetEnvironmentVariable("VALRELIO_PROVISION_URL") ?? "https://provision.example";
        private static readonly HttpClient _http;
        private static readonly Dictionary<string, Identificado?> _cache;

        static DirectorioClient()
        {
            // These timeouts are shorter than the DID client's, 6 s to connect and 10 s in total,
            // which bounds how long a lookup can wait.
            _http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(6) })
            {
                Timeout = TimeSpan.FromSeconds(10),
            };
            // Keys are case-insensitive, so variants of the same key in different letter case
            // share one entry.
            _cache = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resuelve nombre+logos del numero contra /servicio/{tenant}/{num}. Cachea el resultado.
        /// Devuelve null si el numero es vacio, no hay red, o el dueno no lo identificó.
        /// </summary>
        public static async Task<Identificado?> Resolver(CuentaSip cuenta, string numero)
        {
            if (cuenta == null || string.IsNullOrWhiteSpace(numero)) return null;
            // The key combines tenant and number, so two accounts looking up the same number do
            // not share results.
            var clave = $"{cuenta.TenantCorto()}|{numero}";
            lock (_cache)
            {
                // A cached null is also a hit, so numbers already known to be unidentified are not
                // requested again.
                if (_cache.TryGetValue(clave, out var hit)) return hit;
            }
            try
            {
                var url = $"{BASE_URL}/servicio/{Uri.EscapeDataString(cuenta.TenantCorto())}/{Uri.EscapeDataString(numero)}";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{cuenta.Extension}:{cuenta.Secret}"));
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basic);
                string cuerpo;
                using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    // 404 = el dueño no lo identificó (se cachea); otro error no
                    if (!resp.IsSuccessStatusCode) return resp.StatusCode == System.Net.HttpStatusCode.NotFound ? Guardar(clave, null) : null;
                    cuerpo = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                // An empty body, non-object JSON, or an object with no name and no logos is cached
                // as null, the same as a 404.
                if (string.IsNullOrWhiteSpace(cuerpo)) return Guardar(clave, null);
                if (JsonNode.Parse(cuerpo) is not JsonObject o) return Guardar(clave, null);
                var nombre = Txt(o, "nombre");
                var logo = Txt(o, "logo");
                var logoOscuro = Txt(o, "logo_oscuro");
                if (string.IsNullOrWhiteSpace(nombre) && string.IsNullOrWhiteSpace(logo) && string.IsNullOrWhiteSpace(logoOscuro))
                    return Guardar(clave, null);
                return Guardar(clave, new Identificado { Numero = numero, Nombre = nombre, LogoClaro = logo, LogoOscuro = logoOscuro });
            }
            catch (Exception ex)
            {
                // Network errors and timeouts are not cached, so the next call tries again.
                Console.WriteLine($">>> directorio {numero}: {ex.Message}");
                return null;
            }
        }

        private static Identificado? Guardar(string clave, Identificado? v)
        {
            lock (_cache)
            {
                // Nothing is evicted singly. Once the cache holds 501 entries, the next store
                // clears everything and keeps only the new entry.
                if (_cache.Count > 500) _cache.Clear();
                _cache[clave] = v;
            }
            return v;
        }

        private static string Txt(JsonObject? o, string k)
        {
            // A null object gives "", and values that are not strings give their JSON text.
            try { return o?[k]?.GetValue<string>() ?? ""; }
            catch { try { return o?[k]?.ToString() ?? ""; } catch { return ""; } }
        }
    }
}
