using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Linphone;

namespace TelroRex
{
    /// <summary>
    /// Reconexión automática tras suspensión, hibernación o cambio de red.
    ///
    /// El problema que resuelve: al despertar el equipo (o cambiar de red) los
    /// sockets del telefono quedan muertos y el registro SIP no se recupera
    /// solo. Esta clase detecta ambas cosas y reinicia el registro:
    ///
    ///   - Despertar: si el reloj avanza mucho entre dos tics, el proceso
    ///     vivio suspendido.
    ///   - Cambio de red: NetworkAddressChanged / NetworkAvailabilityChanged.
    ///
    /// El reinicio completo pone NetworkReachable=false/true, para que el core
    /// rehaga los sockets, y luego refresca los registros.
    ///
    /// Con una llamada en curso no se hace el reinicio completo: se cortaria;
    /// se programa para cuando termine la llamada.
    /// </summary>
    public sealed class ReconexionRed : IDisposable
    {
        /// <summary>Salto de reloj (no de CPU) por encima del cual se asume despertar.</summary>
        private const double SALTO_SEG = 30.0;

        /// <summary>Revisión periódica: red mal y línea Failed que no reacciona entre reintentos.</summary>
        private const double REVISION_SEG = 5.0;

        /// <summary>
        /// After a rescue of a Failed line, wait at least 5 minutes before the next one. This stops
        /// the server from being hammered on every 5 s review.
        /// </summary>
        private const double VIGIA_MIN_SEG = 5 * 60.0;

        /// <summary>
        /// Wait after each forced attempt, by attempt index. There are six attempts in all, spread
        /// over 5+10+20+30+60+60 = 185 s before giving up.
        /// </summary>
        private static readonly int[] ESPERAS_SEG = { 5, 10, 20, 30, 60, 60 };

        private readonly Core _core;
        private readonly Func<int> _llamadasActivas;

        private DateTime? _pasoEn;        // avance de intentos programado
        private bool _completa;            // el intento activo desmonta la red
        private bool _avisadoSinRed;
        private bool _pendienteTrasLlamada;

        private string _firmaRed;
        /// <summary>
        /// Written from NetworkChange threads and read in Tick, hence volatile.
        /// </summary>
        private volatile bool _avisoRed;
        private bool _cerrado;

        private DateTime _ultimoTick = DateTime.UtcNow;
        private DateTime _proximaRevision = DateTime.UtcNow.AddSeconds(REVISION_SEG);
        /// <summary>
        /// Starting at now means the first rescue cannot happen until 5 minutes after construction.
        /// </summary>
        private DateTime _ultimoRescate = DateTime.UtcNow;

        // Intento en curso; -1 = ninguno.
        private int _intento = -1;

        public ReconexionRed(Core core, Func<int> llamadasActivas)
        {
            // A null callback counts as never having active calls.
            _core = core ?? throw new ArgumentNullException(nameof(core));
            _llamadasActivas = llamadasActivas ?? (() => 0);
            // This is the baseline signature, so the first address event without a real change
            // does not reconnect.
            _firmaRed = FirmaRed();
            NetworkChange.NetworkAddressChanged += AlCambiarDireccion;
            NetworkChange.NetworkAvailabilityChanged += AlCambiarDisponibilidad;
            Log("vigilancia de red activa (suspension, cambio de red y lineas caidas)");
        }

        /// <summary>Reconexión completa a petición (botón Reconectar).</summary>
        public void ReconectarAhora() => Iniciar("manual", 0, completa: true);

        // Eventos de red: cualquier thread; solo avisan, el tick decide.
        private void AlCambiarDireccion(object? s, EventArgs e) => _avisoRed = true;
        private void AlCambiarDisponibilidad(object? s, NetworkAvailabilityEventArgs e) => _avisoRed = true;

        /// <summary>Se llama periódicamente desde el temporizador del teléfono.</summary>
        public void Tick()
        {
            // After Dispose, ticks do nothing.
            if (_cerrado) return;
            var ahora = DateTime.UtcNow;
            var salto = ahora - _ultimoTick;
            _ultimoTick = ahora;

            // ── Despertar ──
            if (salto.TotalSeconds > SALTO_SEG)
            {
                // Refreshing the signature here stops the same wake from also counting as a
                // network change and starting a second sequence.
                _firmaRed = FirmaRed();   // al despertar casi siempre cambio la red: solo un intento
                Iniciar("el equipo desperto tras " + Duracion(salto), enSeg: 2, completa: true);
            }

            // ── Cambio de red ──
            if (_avisoRed)
            {
                _avisoRed = false;
                var firma = FirmaRed();
                // Address events also fire without a real IPv4 change. Only a different signature
                // starts a sequence.
                if (firma != _firmaRed)
                {
                    _firmaRed = firma;
                    Iniciar("cambio de red", enSeg: 3, completa: true);
                }
            }

            // ── Avance de los intentos ──
            if (_pasoEn != null && ahora >= _pasoEn)
            {
                _pasoEn = null;
                Paso(ahora);
            }

            // ── Vigilancia suave ──
            if (ahora >= _proximaRevision)
            {
                _proximaRevision = ahora.AddSeconds(REVISION_SEG);
                Revision(ahora);
            }
        }

        // ═════════════════════════════════════════════════════════════════
        //  Los intentos
        // ═════════════════════════════════════════════════════════════════

        private void Iniciar(string motivo, double enSeg, bool completa)
        {
            _intento = 0;
            // OR keeps a pending full reconnect from being downgraded by a later request. A new
            // request restarts the attempt count at 0.
            _completa |= completa;
            _avisadoSinRed = false;
            _pasoEn = DateTime.UtcNow.AddSeconds(enSeg);
            Log($"{motivo}: reconectando en {enSeg:0} s");
        }

        private void Terminar()
        {
            _intento = -1;
            _completa = false;
            _pasoEn = null;
        }

        /// <summary>
        /// Un intento: sin red no se hace nada (es normal al despertar: el
        /// radio Wi-Fi tarda en alzar); con red se fuerza el nuevo registro.
        /// </summary>
        private void Paso(DateTime ahora)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                if (!_avisadoSinRed)
                {
                    Log("todavia sin red, espero...");
                    _avisadoSinRed = true;
                }
                // Without a network, recheck every 3 s without using up an attempt. The message is
                // logged once per sequence.
                _pasoEn = ahora.AddSeconds(3);
                return;
            }

            // The first step always forces. Success is only checked after at least one forced
            // attempt.
            if (_intento > 0 && TodasRegistradas())
            {
                Log("lineas registradas de nuevo");
                Terminar();
                return;
            }

            if (_intento >= ESPERAS_SEG.Length)
            {
                Log("se agotaron los reintentos; se reintentara si cambia la red");
                Terminar();
                return;
            }

            // With a call active, only registers are refreshed. The full reconnect is left
            // pending, and Revision fires it 1 s after the last call ends.
            if (_completa && LlamadasActivas() > 0)
            {
                // Desmontar la red con una llamada en curso la cortaria.
                try { _core.RefreshRegisters(); } catch { }
                _pendienteTrasLlamada = true;
                Log("hay una llamada en curso: la reconexion completa se hara al colgar");
                Terminar();
                return;
            }

            Forzar(completa: _completa, intento: _intento + 1);
            // The wait index is taken before incrementing, so attempt 1 waits 5 s and attempt 6
            // waits 60 s.
            _pasoEn = ahora.AddSeconds(ESPERAS_SEG[_intento]);
            _intento++;
        }

        /// <summary>Vigilancia suave: reconexión pendiente tras una llamada y líneas en Failed con red disponible.</summary>
        private void Revision(DateTime ahora)
        {
            // While a sequence is running, the review does not interfere.
            if (_intento >= 0) return;

            if (_pendienteTrasLlamada)
            {
                if (LlamadasActivas() == 0)
                {
                    _pendienteTrasLlamada = false;
                    Iniciar("termino la llamada", enSeg: 1, completa: true);
                }
                return;
            }

            if ((ahora - _ultimoRescate).TotalSeconds < VIGIA_MIN_SEG) return;
            if (!NetworkInterface.GetIsNetworkAvailable()) return;
            if (!AlgunaEnFailed()) return;

            _ultimoRescate = ahora;
            Log("linea en Failed con red disponible: un reintento");
            // A single rescue attempt, not a sequence. Sockets are only rebuilt when there are no
            // calls.
            Forzar(completa: LlamadasActivas() == 0, intento: 1);
        }

        // ═════════════════════════════════════════════════════════════════
        //  El re-registro
        // ═════════════════════════════════════════════════════════════════

        private void Forzar(bool completa, int intento)
        {
            try
            {
                if (completa)
                {
                    // Apagar y encender la red rehace los sockets.
                    _core.NetworkReachable = false;
                    // Going false then true is what makes the core drop and recreate the sockets.
                    // The order matters.
                    _core.NetworkReachable = true;
                }
                _core.RefreshRegisters();
                Log($"re-registro forzado (intento {intento}{(completa ? ", sockets nuevos" : "")})");
            }
            catch (Exception ex) { Log("error al forzar: " + ex.Message); }
        }

        private int LlamadasActivas()
        {
            // A delegate that throws counts as zero calls.
            try { return _llamadasActivas(); } catch { return 0; }
        }

        /// <summary>Cuentas con registro activo: ¿todas Ok?</summary>
        private bool TodasRegistradas()
        {
            try
            {
                foreach (Account c in _core.AccountList)
                {
                    try
                    {
                        if (c?.Params == null || !c.Params.RegisterEnabled) continue;
                        if (c.State != RegistrationState.Ok) return false;
                    }
                    catch { }
                }
            }
            catch { }
            // An empty list, a failure while enumerating, or no account with registration enabled
            // all count as registered.
            return true;
        }

        /// <summary>¿Alguna línea con registro activo quedó en Failed?</summary>
        private bool AlgunaEnFailed()
        {
            try
            {
                foreach (Account c in _core.AccountList)
                {
                    try
                    {
                        if (c?.Params != null && c.Params.RegisterEnabled
                            && c.State == RegistrationState.Failed)
                            return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Huella de la red: las IPv4 de las interfaces activas. Es más
        /// sensible que GetAllNetworkInterfaces().Count (los virtuales entran
        /// y salen solos) y cambia con Wi-Fi, cable o VPN.
        /// </summary>
        private static string FirmaRed()
        {
            try
            {
                var ipv4 = new List<string>();
                foreach (var i in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (i.OperationalStatus != OperationalStatus.Up ||
                        i.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var u in i.GetIPProperties().UnicastAddresses)
                        if (u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            ipv4.Add(u.Address.ToString());
                }
                // Sorting makes the signature independent of enumeration order, so reordering
                // alone is not a change.
                ipv4.Sort(StringComparer.Ordinal);
                return string.Join(",", ipv4);
            }
            catch { return Guid.NewGuid().ToString(); }
        }

        /// <summary>
        /// 200 s gives "3 min", and 5400 s gives "1.5 h".
        /// </summary>
        private static string Duracion(TimeSpan t)
            => t.TotalHours >= 1 ? $"{t.TotalHours:0.#} h" : t.TotalMinutes >= 1 ? $"{t.TotalMinutes:0} min" : $"{t.TotalSeconds:0} s";

        private static void Log(string t) => Console.WriteLine(">>> RED: " + t);

        public void Dispose()
        {
            if (_cerrado) return;
            // Set first, so a second Dispose does not unsubscribe again.
            _cerrado = true;
            NetworkChange.NetworkAddressChanged -= AlCambiarDireccion;
            NetworkChange.NetworkAvailabilityChanged -= AlCambiarDisponibilidad;
        }
    }
}
