using System;
using System.Collections.Generic;
using Linphone;

namespace TelroRex
{
    public class LinphoneManagerPort
    {
        Core _core;
        Factory _factory;
        ReconexionRed _red;
        /// <summary>
        /// This is the UTC time at which queued credentials are retired; null means nothing is
        /// pending.
        /// </summary>
        DateTime? _borrarAuthEn;
        // credenciales por retirar, con la línea que nombran; null = todas
        readonly List<(AuthInfo info, string etiqueta)> _authPorBorrar = new List<(AuthInfo, string)>();

        // Mensajes de voz. En Linphone el MWI se reporta por cuenta, así que
        // guardo un contador por extensión.
        readonly Dictionary<string, int> _mwiNuevos = new Dictionary<string, int>();
        /// <summary>
        /// This is kept separate from _mwiNuevos because "waiting" and the count are read
        /// separately from a notice. A line can be waiting with a count of 0.
        /// </summary>
        readonly HashSet<string> _mwiHay = new HashSet<string>();
        public const string CODIGO_BUZON = "*86";

        // qué línea tenés seleccionada en la UI. Así no mezclás llamadas de una
        // línea con la otra.
        string _extensionActiva = "";

        public Core Core { get { return _core; } }

        public string ExtensionActiva
        {
            get { return _extensionActiva; }
            set
            {
                // Empty values are ignored, so the setter can't clear the selection. The value is
                // stored even when no account has that extension, and CuentaActiva() then falls
                // back to the first account.
                if (string.IsNullOrEmpty(value)) return;
                _extensionActiva = value;
                // La cuenta de la línea activa queda como la por defecto.
                Account c = BuscarCuenta(value);
                if (c != null)
                {
                    // A failure to change the default account is swallowed; the selection still
                    // changes.
                    try { _core.DefaultAccount = c; } catch { }
                }
                Console.WriteLine(">>> linea activa: " + value);
            }
        }

        /// <summary>
        /// This returns usernames in Core order, skips accounts with no readable identity, and
        /// gives an empty list if the Core throws. ExtensionDelMwi() relies on the count.
        /// </summary>
        public List<string> Extensiones()
        {
            var lista = new List<string>();
            try
            {
                foreach (Account c in _core.AccountList)
                {
                    try
                    {
                        string ext = c.Params?.IdentityAddress?.Username;
                        if (!string.IsNullOrEmpty(ext)) lista.Add(ext);
                    }
                    catch { }
                }
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// This returns the first account whose username equals the value with ==; the domain is
        /// not compared. The same extension on two tenants therefore yields the earlier one. A null
        /// extension matches an account that has no username.
        /// </summary>
        Account BuscarCuenta(string extension)
        {
            try
            {
                foreach (Account c in _core.AccountList)
                {
                    try
                    {
                        if (c.Params?.IdentityAddress?.Username == extension) return c;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        // La cuenta a usar para marcar y mandar: la de la línea seleccionada.
        Account CuentaActiva()
        {
            Account c = BuscarCuenta(_extensionActiva);
            if (c != null) return c;
            // This returns the first account in Core order when the selected extension has no
            // account, for example "" after a removal.
            try { foreach (Account c2 in _core.AccountList) return c2; } catch { }
            return null;
        }

        // Desregistra y reregistra UNA línea: así no se tira la otra.
        public void ActivarLinea(string extension, bool activa)
        {
            Account c = BuscarCuenta(extension);
            if (c == null) return;
            try
            {
                // Account params are read as a snapshot. The change only applies when the edited
                // clone is assigned back, and RefreshRegisters() then sends the REGISTER, or the
                // un-REGISTER.
                AccountParams p = c.Params?.Clone();
                if (p == null) return;
                p.RegisterEnabled = activa;
                c.Params = p;
                _core.RefreshRegisters();
                Console.WriteLine(">>> linea " + extension + ": " + (activa ? "activada" : "desactivada"));
                // Apagada, el buzón se queda quieto: me lo llevo de la barra ya.
                if (!activa) LimpiarMwi(extension);
                try { OnCuentasCambiaron?.Invoke(); } catch { }
            }
            catch (Exception ex) { Console.WriteLine(">>> activar " + extension + ": " + ex.Message); }
        }

        /// <summary>
        /// None is returned both for an unknown extension and when reading the state throws.
        /// </summary>
        public RegistrationState EstadoDe(string extension)
        {
            Account c = BuscarCuenta(extension);
            try { return c != null ? c.State : RegistrationState.None; }
            catch { return RegistrationState.None; }
        }

        // (extension, estado)
        public Action<string, RegistrationState> OnRegistroCambio;
        // (estado, "Nombre", numero, srtp)
        public Action<CallState, string, string, bool> OnLlamadaCambio;
        // (extension_destino, telefono_del_mensaje, texto)
        public Action<string, string, string> OnMensajeRecibido;
        // cuenta agregada o quitada: la UI recarga las solapitas
        public Action OnCuentasCambiaron;
        // (extension, nuevos, hay): hay = tiene mensajes sin escuchar (MWI)
        public Action<string, int, bool> OnMwiCambio;

        /// <summary>
        /// The flag, the call and the deadline are set together by MarcarInvisible() and cleared on
        /// Released or timeout.
        /// </summary>
        bool _llamadaInvisible;
        Call _callInvisible;
        DateTime? _colgarInvisibleEn;

        // Hay builds del SDK de Linphone que no exponen MwiServerAddress: se
        // informa una sola vez qué propiedades hay.
        bool _mwiDiagnosticado;
        // Extensiones que ya tienen la suscripción MWI armada.
        readonly HashSet<string> _mwiArmado = new HashSet<string>();

        /// <summary>
        /// The order here matters. Factory paths are set before CreateCore. The log listener is set
        /// before the Core exists, so its startup messages show. The listeners and RootCa are set
        /// before _core.Start().
        /// </summary>
        public void Start()
        {
            RutasApp.Preparar();
            Console.WriteLine(RutasApp.Resumen());

            _factory = Factory.Instance;

            // Rutas explícitas de los plugins y de los datos del Core.
            _factory.MspluginsDir = RutasApp.Plugins;
            try
            {
                _factory.DataDir  = RutasApp.Datos;
                _factory.ConfigDir = RutasApp.Config;
                _factory.CacheDir = RutasApp.Cache;
            }
            catch (Exception ex) { Console.WriteLine(">>> rutas del factory: " + ex.Message); }

            LoggingService.Instance.LogLevel = LogLevel.Message;
            LoggingService.Instance.Listener.OnLogMessageWritten =
                (svc, domain, level, msg) => Console.WriteLine("[LP:" + level + "] " + msg);

            _core = _factory.CreateCore(RutasApp.ArchivoConfig, null, IntPtr.Zero);

            // que tu extensión identifique al teléfono (así es un softphone SIP real)
            _core.SetUserAgent("LanraLor", VersionApp.Completa.Replace(" para ", "-"));
            _core.Ipv6Enabled = false;
            _core.Config.SetInt("sip", "use_ipv6", 0);

            // SRTP: SRTP o nada. Sin media encryption mandatory se cae a RTP plano
            // y el audio se escucha sin seguridad.
            _core.MediaEncryption = MediaEncryption.SRTP;
            _core.MediaEncryptionMandatory = true;
            _core.AvpfMode = AVPFMode.Disabled;
            _core.Config.SetInt("sip", "auto_answer", 0);
            _core.Config.SetInt("sip", "auto_answer_delay", 0);
            _core.Config.SetInt("sip", "incoming_calls_early_media", 0);

            // Audio: latencias y frecuencia fijas; keepalives cada 15 segundos.
            _core.Config.SetInt("sound", "ms_snd_card_capture_latency", 50);
            _core.Config.SetInt("sound", "ms_snd_card_playback_latency", 50);
            _core.Config.SetInt("sound", "internal_buff_size_ms", 50);
            _core.Config.SetInt("sound", "force_rate", 48000);
            // Outgoing early media is on, so tones or announcements from the PBX can be heard
            // before the answer. Incoming early media stays off.
            _core.Config.SetInt("sip", "outgoing_calls_early_media", 1);
            _core.Config.SetInt("net", "nat_sip_keepalive_period", 15);
            // keepalive_period is in milliseconds, so 15000 ms matches the 15 s of the key above.
            _core.Config.SetInt("sip", "keepalive_period", 15000);

            // STUN global y sin ICE.
            NatPolicy nat = _core.CreateNatPolicy();
            nat.StunServer = "stun.l.google.com:19302";
            nat.StunEnabled = true;
            nat.IceEnabled = false;
            _core.NatPolicy = nat;

            Transports transports = _core.Transports;
            transports.UdpPort = 0;
            transports.TcpPort = 0;
            // UDP y TCP apagados (= 0): SIP solo viaja por TLS, en puerto aleatorio
            transports.TlsPort = -1;
            // Transports is a copy; the port changes take effect only when it is assigned back.
            _core.Transports = transports;

            // Solo quedan habilitados Opus, G722 y G729.
            var habilitar = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "opus", "g722", "g729" };
            // MimeType is compared ignoring case, so "OPUS" or "G729" also match. Every other
            // payload type, including ones added by plugins, is disabled.
            foreach (PayloadType pt in _core.AudioPayloadTypes)
                pt.Enable(habilitar.Contains(pt.MimeType));

            _core.VideoCaptureEnabled = false;
            _core.VideoDisplayEnabled = false;

            _core.Listener.OnAccountRegistrationStateChanged =
                (core, account, state, message) =>
                {
                    // An unreadable identity is reported to the UI as "?".
                    string ext = "?";
                    try { ext = account.Params?.IdentityAddress?.Username ?? "?"; } catch { }
                    Console.WriteLine(">>> REGISTRO [" + ext + "]: " + state + "   (" + message + ")");
                    // Cada vez que una cuenta queda registrada se arma la
                    // suscripción MWI de las que todavía no la tienen.
                    if (state == RegistrationState.Ok) AplicarMwiATodas();
                    try { OnRegistroCambio?.Invoke(ext, state); }
                    catch (Exception ex) { Console.WriteLine(">>> UI registro: " + ex.Message); }
                };

            // Mensajes de voz en espera: cada aviso se asigna a la extensión
            // que corresponde, así el punto va a la línea adecuada.
            _core.Listener.OnMessageWaitingIndicationChanged = (core, ev, mwi) =>
            {
                try
                {
                    if (mwi == null) return;
                    string ext = ExtensionDelMwi(mwi);
                    if (string.IsNullOrEmpty(ext)) return;
                    bool hay = false;
                    try { hay = mwi.HasMessageWaiting(); } catch { }
                    int nuevos = ContarNuevos(mwi);
                    Console.WriteLine(">>> MWI [" + ext + "]: hay=" + hay + " nuevos=" + nuevos);
                    // Both values are replaced, not accumulated. A later notice with hay=false
                    // removes the line from _mwiHay.
                    if (hay) _mwiHay.Add(ext); else _mwiHay.Remove(ext);
                    _mwiNuevos[ext] = nuevos;
                    OnMwiCambio?.Invoke(ext, nuevos, hay);
                }
                catch (Exception ex) { Console.WriteLine(">>> MWI: " + ex.Message); }
            };

            _core.Listener.OnCallStateChanged = (core, call, state, message) =>
            {
                Console.WriteLine(">>> LLAMADA: " + state + "   (" + message + ")");
                string nombre = "", numero = "";
                try
                {
                    Address remoto = call?.RemoteAddress;
                    if (remoto != null) { nombre = remoto.DisplayName ?? ""; numero = remoto.Username ?? ""; }
                }
                catch { }
                // Cifrado REAL de la llamada que se está mostrando.
                bool srtp = false;
                try { srtp = call?.CurrentParams?.MediaEncryption == MediaEncryption.SRTP; }
                catch { }

                // Llamada invisible (la única saliente mientras dura): no se avisa
                // a la UI; al terminar se desarma el colgado automático.
                if (_llamadaInvisible && call?.Dir == CallDir.Outgoing)
                {
                    if (state == CallState.Released)
                    {
                        _llamadaInvisible = false;
                        // Without this, AtenderPendientes() would still try to terminate the call
                        // after it has already ended.
                        _colgarInvisibleEn = null;
                    }
                    return;
                }
                try { OnLlamadaCambio?.Invoke(state, nombre, numero, srtp); }
                catch (Exception ex) { Console.WriteLine(">>> UI llamada: " + ex.Message); }
            };

            _core.Listener.OnMessageReceived = (core, room, mensaje) =>
            {
                try
                {
                    // quién lo mandó
                    string desde = "";
                    try { desde = mensaje?.FromAddress?.Username ?? ""; } catch { }
                    if (string.IsNullOrEmpty(desde)) desde = "Desconocido";

                    // Para qué extensión es: la de la sala
                    string extension = "";
                    try { extension = room?.LocalAddress?.Username ?? ""; } catch { }
                    // When the room has no local username, the message is attributed to whichever
                    // line is selected.
                    if (string.IsNullOrEmpty(extension)) extension = _extensionActiva;

                    // texto (distintas formas según la versión del SDK)
                    string texto = "";
                    try { texto = mensaje?.Utf8Text ?? ""; } catch { }
                    if (string.IsNullOrEmpty(texto))
                    {
                        try
                        {
                            // If mensaje is null this throws and is swallowed. The message is
                            // still forwarded, with "Desconocido" and empty text.
                            foreach (var c in mensaje.Contents)
                            {
                                texto = c.Utf8Text ?? "";
                                if (texto.Length > 0) break;
                            }
                        }
                        catch { }
                    }
                    Console.WriteLine(">>> MENSAJE [" + extension + "] de " + desde + ": " + texto);
                    OnMensajeRecibido?.Invoke(extension, desde, texto);
                }
                catch (Exception ex) { Console.WriteLine(">>> mensaje: " + ex.Message); }
            };

            // CA raíz para validar el TLS; si no está, queda la del SDK.
            try
            {
                string ca = RutasApp.RootCa;
                if (!string.IsNullOrEmpty(ca))
                {
                    _core.RootCa = ca;
                    Console.WriteLine(">>> rootca: " + ca);
                }
                else
                {
                    Console.WriteLine(">>> rootca: no se encontro, se usa el del SDK");
                }
            }
            catch (Exception ex) { Console.WriteLine(">>> rootca: " + ex.Message); }

            // Accounts are added later by AgregarCuentaAlCore(), which also starts their
            // registration.
            _core.Start();

            Console.WriteLine("=====================================================");
            Console.WriteLine("AJ-TEL Phone " + VersionApp.Completa + " - Core iniciado");
            Console.Write("  Codecs habilitados:");
            foreach (PayloadType pt in _core.AudioPayloadTypes)
                if (pt.Enabled()) Console.Write(" " + pt.MimeType + "/" + pt.ClockRate);
            Console.WriteLine();
            Console.WriteLine("  Microfono: " + (_core.CaptureDevice ?? "(ninguno)"));
            Console.WriteLine("  Bocina   : " + (_core.PlaybackDevice ?? "(ninguno)"));
            Console.WriteLine("=====================================================");
        }

        // De qué extensión es un MWI. El paquete message-summary a veces no trae
        // la dirección: ahí me guio por las cuentas que tengo.
        string ExtensionDelMwi(MessageWaitingIndication mwi)
        {
            string desde = "";
            try { desde = mwi.AccountAddress?.Username ?? ""; } catch { }
            if (!string.IsNullOrEmpty(desde) && BuscarCuenta(desde) != null) return desde;
            var exts = Extensiones();
            if (exts.Count == 1) return exts[0];
            if (!string.IsNullOrEmpty(_extensionActiva)) return _extensionActiva;
            return exts.Count > 0 ? exts[0] : "";
        }

        // Mensajes NUEVOS sumando todos los "no leídos" de los summaries.
        static int ContarNuevos(MessageWaitingIndication mwi)
        {
            int total = 0;
            try
            {
                foreach (var s in mwi.Summaries)
                {
                    if (s == null) continue;
                    // El nombre de la propiedad cambia según el SDK
                    var tipo = s.GetType();
                    var pi = tipo.GetProperty("NbNew") ?? tipo.GetProperty("NewMessages") ?? tipo.GetProperty("Nb_new");
                    if (pi != null)
                    {
                        try { total += Convert.ToInt32(pi.GetValue(s)); } catch { }
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(">>> MWI conteo: " + ex.Message); }
            return total;
        }

        // Fija la suscripción message-summary (MWI) de la cuenta en sus
        // parámetros, antes de crearla en el Core.
        void ConfigurarMwi(AccountParams p, Prov.CuentaSip c)
        {
            ConfigurarMwi(p, c.Extension, c.Tenant);
        }

        bool ConfigurarMwi(AccountParams p, string extension, string dominio)
        {
            try
            {
                // Este SDK no expone la propiedad: pruebo por reflexión, por
                // si otro build la trae.
                var pi = p.GetType().GetProperty("MwiServerAddress",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (pi == null || !pi.CanWrite)
                {
                    Console.WriteLine(">>> MWI: este SDK no expone MwiServerAddress; sin buzon en la barra.");
                    return false;
                }
                Address mwiAddr = _factory.CreateAddress("sip:" + extension + "@" + dominio);
                if (mwiAddr == null) return false;
                pi.SetValue(p, mwiAddr);
                Console.WriteLine(">>> MWI: suscripcion armada para " + extension + "@" + dominio);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(">>> MWI configurar: " + ex.Message);
                return false;
            }
        }

        // También para las cuentas que llegaron al Core sin esta propiedad.
        // Se aplica UNA vez por cuenta.
        public void AplicarMwiATodas()
        {
            try
            {
                var pi = typeof(AccountParams).GetProperty("MwiServerAddress",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (pi == null)
                {
                    // El SDK no expone MwiServerAddress: se listan una vez las
                    // propiedades de mwi/voicemail que sí existen.
                    if (!_mwiDiagnosticado)
                    {
                        _mwiDiagnosticado = true;
                        var cand = new List<string>();
                        foreach (var p in typeof(AccountParams).GetProperties())
                        {
                            if (p.Name.IndexOf("mwi", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                p.Name.IndexOf("voicemail", StringComparison.OrdinalIgnoreCase) >= 0)
                                cand.Add(p.Name);
                        }
                        Console.WriteLine(">>> MWI: este SDK no expone MwiServerAddress. Candidatas: " +
                                          (cand.Count > 0 ? string.Join(", ", cand) : "(ninguna)"));
                    }
                    return;
                }
                int n = 0;
                foreach (Account c in _core.AccountList)
                {
                    // CADA cuenta es una extensión distinta: si no reconozco la
                    // dirección no adivino.
                    n++;
                    string ext = null, dom = null;
                    try
                    {
                        ext = c.Params?.IdentityAddress?.Username;
                        dom = c.Params?.IdentityAddress?.Domain;
                    }
                    catch { }
                    if (string.IsNullOrEmpty(ext) || string.IsNullOrEmpty(dom))
                    {
                        Console.WriteLine(">>> MWI: cuenta sin identidad legible, se omite.");
                        continue;
                    }
                    // Una sola vez por extensión.
                    if (!_mwiArmado.Add(ext)) continue;
                    // This is read before cloning only for the log line.
                    string antes = "(null)";
                    try { antes = pi.GetValue(c.Params)?.ToString() ?? "(null)"; } catch { }
                    // Se actúa sobre el CLON, nunca sobre c.Params directo.
                    AccountParams p = c.Params?.Clone();
                    if (p == null) { Console.WriteLine(">>> MWI [" + ext + "]: no se pudo clonar Params."); continue; }
                    if (ConfigurarMwi(p, ext, dom))
                    {
                        c.Params = p;
                        _core.RefreshRegisters();
                        Console.WriteLine(">>> MWI [" + ext + "]: suscripcion enviada (antes traia " + antes + ")");
                    }
                }
                if (n == 0) Console.WriteLine(">>> MWI: todavia no hay cuentas en el Core.");
            }
            catch (Exception ex) { Console.WriteLine(">>> MWI en cuentas existentes: " + ex.Message); }
        }

        // Cantidad de mensajes de voz nuevos de una extensión.
        public int MensajesDeVoz(string extension)
        {
            if (string.IsNullOrEmpty(extension)) return 0;
            int n;
            return _mwiNuevos.TryGetValue(extension, out n) ? n : 0;
        }

        public bool HayMensajesDeVoz(string extension)
        {
            return !string.IsNullOrEmpty(extension) && _mwiHay.Contains(extension);
        }

        /// <summary>
        /// The UI is told 0/false so the indicator clears at once, without waiting for a notice
        /// that will not come.
        /// </summary>
        void LimpiarMwi(string extension)
        {
            if (string.IsNullOrEmpty(extension)) return;
            _mwiHay.Remove(extension);
            _mwiNuevos.Remove(extension);
            try { OnMwiCambio?.Invoke(extension, 0, false); } catch { }
        }

        /// <summary>
        /// Any account with the same extension and tenant is removed first, so adding again
        /// replaces it instead of duplicating it.
        /// </summary>
        public void AgregarCuentaAlCore(Prov.CuentaSip c)
        {
            try
            {
                QuitarCuentaDelCore(c.Extension, c.Tenant);
                // voy a volver a crear esa identidad: cancelo su borrado diferido (y el de todas, que se la llevaría)
                _authPorBorrar.RemoveAll(p => p.info == null || (p.info.Username == c.Extension && p.info.Domain == c.Tenant));
                // The deadline is cleared only when nothing else is queued, so any other pending
                // removals keep their time.
                if (_authPorBorrar.Count == 0) _borrarAuthEn = null;

                // The realm defaults to the tenant when none is given.
                string realm = string.IsNullOrEmpty(c.Realm) ? c.Tenant : c.Realm;
                // userid = extensión (NO la cuenta técnica)
                AuthInfo auth = _factory.CreateAuthInfo(c.Extension, c.Extension, c.Secret, null, realm, c.Tenant);
                _core.AddAuthInfo(auth);

                AccountParams p = _core.CreateAccountParams();
                p.IdentityAddress = _factory.CreateAddress("sip:" + c.Extension + "@" + c.Tenant);

                // proxy → directo al IP (host:puerto); sin proxy → al dominio SIP
                string destino = string.IsNullOrEmpty(c.Proxy) ? c.Tenant + ":5061" : c.Proxy;
                Address server = _factory.CreateAddress("sip:" + destino);
                if (server != null) server.Transport = TransportType.Tls;
                p.ServerAddress = server;
                p.RegisterEnabled = true;
                // Suscripción de mensajes en espera (MWI), ANTES del core.
                ConfigurarMwi(p, c);

                Account acc = _core.CreateAccount(p);
                _core.AddAccount(acc);

                // Only the first account added becomes the default here. Later ones become the
                // default only when selected through ExtensionActiva.
                if (_core.DefaultAccount == null)
                    _core.DefaultAccount = acc;

                // sin línea elegida, la primera cuenta queda como la activa
                if (string.IsNullOrEmpty(_extensionActiva))
                    ExtensionActiva = c.Extension;

                Console.WriteLine(">>> Cuenta agregada al Core: " + c.Extension + "@" + c.Tenant + " (proxy " + destino + ")");
                try { OnCuentasCambiaron?.Invoke(); } catch { }
            }
            catch (Exception ex)
            {
                Console.WriteLine(">>> Error agregando cuenta " + c.Extension + ": " + ex.Message);
            }
        }

        public void QuitarCuentaDelCore(string extension, string tenant)
        {
            try
            {
                // Se compara la extensión y la primera parte del dominio.
                string d = (tenant ?? "").Split('.')[0].Trim();
                AuthInfo vieja = null;
                bool quito = false;
                foreach (Account c in _core.AccountList)
                {
                    string ext = null;
                    string dom = "";
                    try
                    {
                        ext = c.Params?.IdentityAddress?.Username;
                        dom = c.Params?.IdentityAddress?.Domain ?? "";
                    }
                    catch { continue; }
                    // The extension must match exactly. Only the first matching account is
                    // removed, because of the break below. Accounts whose params can't be read are
                    // skipped.
                    if (ext != extension) continue;
                    if (d.Length > 0 && dom.Split('.')[0].Trim() != d) continue;

                    try { vieja = c.FindAuthInfo(); } catch { }
                    _core.RemoveAccount(c);
                    quito = true;
                    Console.WriteLine(">>> Cuenta quitada del Core: " + extension + " (des-registrando en el PBX...)");
                    // The field is written directly because the ExtensionActiva setter ignores "".
                    // After this, CuentaActiva() falls back to the first account.
                    if (_extensionActiva == extension) _extensionActiva = "";
                    LimpiarMwi(extension);
                    try { OnCuentasCambiaron?.Invoke(); } catch { }
                    break;
                }
                // If nothing matched, there is no re-register and no credential is queued.
                if (!quito) return;

                _core.RefreshRegisters();

                // El info de auth queda VIVO hasta que termina el des-registro:
                // si lo saco ya, el 401/407 no se puede contestar y ese REGISTER
                // queda colgado. Espero unos segundos y lo saco en AtenderPendientes().
                if (vieja != null) ProgramarBorradoAuth(vieja, extension);
            }
            catch (Exception ex)
            {
                Console.WriteLine(">>> Error quitando cuenta " + extension + ": " + ex.Message);
            }
        }

        /// <summary>
        /// OnMwiCambio with "" tells the UI that all lines were cleared. All credentials are then
        /// queued for removal after the usual delay.
        /// </summary>
        public void QuitarTodasDelCore()
        {
            try
            {
                _core.ClearAccounts();
                _core.RefreshRegisters();
                _extensionActiva = "";
                _mwiHay.Clear();
                _mwiNuevos.Clear();
                Console.WriteLine(">>> Cuentas quitadas del Core (des-registrando en el PBX...)");
                try { OnCuentasCambiaron?.Invoke(); } catch { }
                try { OnMwiCambio?.Invoke("", 0, false); } catch { }
                ProgramarBorradoAuth(null, "todas");
            }
            catch (Exception ex)
            {
                Console.WriteLine(">>> Error en baja total: " + ex.Message);
            }
        }

        /// <summary>
        /// Every call resets the shared deadline to 4 s from now, so earlier entries wait for the
        /// latest one. For example, removals queued at t=0 and at t=3 are both retired at t=7.
        /// </summary>
        void ProgramarBorradoAuth(AuthInfo info, string etiqueta)
        {
            _borrarAuthEn = DateTime.UtcNow.AddSeconds(4);
            _authPorBorrar.Add((info, etiqueta));
        }

        // llamar desde el tick de la UI
        public void AtenderPendientes()
        {
            // llamada invisible: se cuelga sola pasado el plazo
            if (_colgarInvisibleEn.HasValue && DateTime.UtcNow >= _colgarInvisibleEn.Value)
            {
                _colgarInvisibleEn = null;
                try { _callInvisible?.Terminate(); } catch { }
            }

            if (!_borrarAuthEn.HasValue || DateTime.UtcNow < _borrarAuthEn.Value)
                return;
            // The deadline is cleared before the work is tried, and the queue is emptied
            // afterwards even if it failed, so nothing here is retried.
            _borrarAuthEn = null;
            try
            {
                // Entries run in queue order. A null entry clears every credential in the Core at
                // that moment, not just the one it was queued for.
                foreach (var (a, _) in _authPorBorrar)
                    if (a != null) _core.RemoveAuthInfo(a);
                    else _core.ClearAllAuthInfo();
                Console.WriteLine(">>> Credenciales retiradas (" + string.Join(", ", _authPorBorrar.Select(p => p.etiqueta)) + "). Baja completa.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(">>> Error retirando credenciales: " + ex.Message);
            }
            _authPorBorrar.Clear();
        }

        // La llamada que atiende la UI: la actual del Core; si no hay, la primera
        // que no esté en espera y, en último caso, una en espera.
        public Call LlamadaActual()
        {
            try
            {
                Call current = _core.CurrentCall;
                if (current != null) return current;

                Call pausada = null;
                Call activa = null;
                foreach (Call c in _core.Calls)
                {
                    CallState s;
                    try { s = c.State; } catch { continue; }
                    if (s == CallState.Paused || s == CallState.Pausing || s == CallState.PausedByRemote)
                    {
                        if (pausada == null) pausada = c;
                    }
                    else if (activa == null)
                    {
                        activa = c;
                    }
                }
                return activa ?? pausada;
            }
            catch (Exception ex)
            {
                Console.WriteLine(">>> LlamadaActual: " + ex.Message);
                return null;
            }
        }

        // ¿La llamada actual está pausada?
        public bool EnEspera()
        {
            try
            {
                Call c = LlamadaActual();
                if (c == null) return false;
                CallState s = c.State;
                return s == CallState.Paused || s == CallState.Pausing || s == CallState.PausedByRemote;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only one call at a time is allowed. The number goes into the URI as given and is
        /// rejected only if CreateAddress returns null.
        /// </summary>
        public void Marcar(string numero)
        {
            if (NumeroLlamadas() > 0)
            {
                Console.WriteLine(">>> Ya hay una llamada activa.");
                return;
            }

            // cuenta = la de la LÍNEA seleccionada.
            Account cuentaUsar = CuentaActiva();
            if (cuentaUsar == null)
            {
                Console.WriteLine(">>> No hay cuenta configurada.");
                return;
            }

            string dominio = "";
            try { dominio = cuentaUsar.Params?.IdentityAddress?.Domain ?? ""; } catch { }
            if (string.IsNullOrEmpty(dominio))
            {
                Console.WriteLine(">>> Cuenta sin dominio.");
                return;
            }

            Address destino = _factory.CreateAddress("sip:" + numero + "@" + dominio);
            if (destino == null)
            {
                Console.WriteLine(">>> Numero invalido: " + numero);
                return;
            }

            // CallParams con la cuenta explicita: si no, el Core usa la "por defecto"
            // y marcaría siempre por la misma extensión da igual qué línea
            // tuvieras seleccionada.
            try
            {
                CallParams cp = _core.CreateCallParams(null);
                if (cp != null)
                {
                    cp.Account = cuentaUsar;
                    _core.InviteAddressWithParams(destino, cp);
                }
                else _core.InviteAddress(destino);
            }
            catch { _core.InviteAddress(destino); }
            Console.WriteLine(">>> Marcando a " + numero + "@" + dominio + " desde " + cuentaUsar.Params?.IdentityAddress?.Username);
        }

        // Llama al buzón de voz (*86) de la extensión activa.
        public void LlamarBuzon()
        {
            // This goes through Marcar(), so it is refused while any call exists and uses the
            // selected line's domain.
            Marcar(CODIGO_BUZON);
        }

        // Llamada entrante sin atender en este momento.
        Call LlamadaEntrante()
        {
            try
            {
                foreach (Call c in _core.Calls)
                    if (c.State == CallState.IncomingReceived || c.State == CallState.IncomingEarlyMedia)
                        return c;
            }
            catch (Exception ex) { Console.WriteLine(">>> entrante: " + ex.Message); }
            return null;
        }

        public void Contestar()
        {
            Call llamada = LlamadaEntrante() ?? _core.CurrentCall;
            if (llamada == null)
            {
                Console.WriteLine(">>> No hay llamada entrante.");
                return;
            }
            // Contesto esta y dejo en espera a las otras que estaban en curso.
            try
            {
                foreach (Call c in _core.Calls)
                    if (c != llamada && c.State == CallState.StreamsRunning) c.Pause();
            }
            catch { }
            Console.WriteLine(">>> Contestando...");
            llamada.Accept();
        }

        // Rechaza la llamada entrante.
        public void Rechazar()
        {
            // With no ringing call, the current call is declined instead.
            Call llamada = LlamadaEntrante() ?? _core.CurrentCall;
            if (llamada == null) { Console.WriteLine(">>> rechazar: no hay llamada."); return; }
            try { llamada.Decline(Reason.Declined); Console.WriteLine(">>> llamada rechazada"); }
            catch (Exception ex) { Console.WriteLine(">>> rechazar: " + ex.Message); }
        }

        // Desvía la llamada entrante (o la actual) a otro destino (302 Moved Temporarily).
        public bool DesviarEntrante(string destino)
        {
            Call llamada = LlamadaEntrante() ?? _core.CurrentCall;
            if (llamada == null) { Console.WriteLine(">>> desviar: no hay llamada."); return false; }
            if (string.IsNullOrWhiteSpace(destino)) return false;
            Account cuentaUsar = CuentaActiva();
            string dominio = "";
            try { dominio = cuentaUsar?.Params?.IdentityAddress?.Domain ?? ""; } catch { }
            if (string.IsNullOrEmpty(dominio)) return false;
            try
            {
                Address dest = _factory.CreateAddress("sip:" + destino + "@" + dominio);
                if (dest == null) { Console.WriteLine(">>> desviar: destino invalido " + destino); return false; }
                llamada.RedirectTo(dest);
                Console.WriteLine(">>> llamada desviada a " + destino + " (302)");
                return true;
            }
            catch (Exception ex) { Console.WriteLine(">>> desviar a " + destino + ": " + ex.Message); return false; }
        }

        public void Colgar()
        {
            try
            {
                if (NumeroLlamadas() == 0)
                {
                    Console.WriteLine(">>> No hay llamada activa.");
                    return;
                }
                Console.WriteLine(">>> Colgando...");
                // This ends every call, held ones and the invisible one included.
                _core.TerminateAllCalls();
            }
            catch (Exception ex) 
            { 
                Console.WriteLine(">>> colgar: " + ex.Message);
                try { LlamadaActual()?.Terminate(); } catch { }
            }
        }

        // Llamada invisible: marca el código sin avisar a la UI y se cuelga sola.
        public void MarcarInvisible(string codigo)
        {
            Account cuentaUsar = CuentaActiva();
            if (cuentaUsar == null) { Console.WriteLine(">>> DND: no hay cuenta."); return; }
            // This refuses while any call exists, so with plain Marcar() also refusing, the
            // invisible call is the only outgoing call while it lasts.
            if (NumeroLlamadas() > 0) { Console.WriteLine(">>> DND: hay llamada en curso."); return; }
            string dominio = "";
            try { dominio = cuentaUsar.Params?.IdentityAddress?.Domain ?? ""; } catch { }
            if (string.IsNullOrEmpty(dominio)) return;
            Address destino = _factory.CreateAddress("sip:" + codigo + "@" + dominio);
            if (destino == null) return;
            // The flags are set before the invite so that the new call's states are already
            // filtered from the first one reported. They are reset if no call object comes back.
            _llamadaInvisible = true;
            // The 3 s limit is checked in AtenderPendientes(), so the actual hang-up happens on
            // the first UI tick after it.
            _colgarInvisibleEn = DateTime.UtcNow.AddSeconds(3);
            Console.WriteLine(">>> DND: marcando " + codigo + " (invisible)");
            _callInvisible = _core.InviteAddress(destino);
            if (_callInvisible == null) { _llamadaInvisible = false; _colgarInvisibleEn = null; }
        }

        public void EnviarDtmf(char tecla)
        {
            // The char is cast to its code; for example, '5' is sent as 53 and '#' as 35.
            try { LlamadaActual()?.SendDtmf((sbyte)tecla); }
            catch (Exception ex) { Console.WriteLine(">>> DTMF " + tecla + ": " + ex.Message); }
        }

        // Quitar la transmisión de lo que uno oye (mic silenciado).
        public void Silenciar(bool silenciado)
        {
            // The microphone setting is Core-wide, so it affects every call.
            try { _core.MicEnabled = !silenciado; }
            catch (Exception ex) { Console.WriteLine(">>> mute: " + ex.Message); }
        }

        // Poner/sacar la llamada ACTUAL en espera.
        // true si quedó como se pidió y false si no se pudo.
        public bool PonerEnEspera(bool enEspera)
        {
            Call llamada = LlamadaActual();
            if (llamada == null) { Console.WriteLine(">>> espera: no hay llamada."); return false; }
            try
            {
                CallState estado = llamada.State;
                if (enEspera)
                {
                    if (estado == CallState.Paused || estado == CallState.Pausing) return true;
                    if (estado == CallState.PausedByRemote)
                    { Console.WriteLine(">>> espera: ya la pauso el otro lado."); return false; }
                    llamada.Pause();
                    Console.WriteLine(">>> llamada en espera");
                    return true;
                }
                else
                {
                    if (estado == CallState.PausedByRemote)
                    { Console.WriteLine(">>> reanudar: la espera es del otro lado."); return false; }
                    if (estado == CallState.StreamsRunning || estado == CallState.Resuming) return true;
                    llamada.Resume();
                    Console.WriteLine(">>> llamada reanudada");
                    return true;
                }
            }
            catch (Exception ex) { Console.WriteLine(">>> espera: " + ex.Message); return false; }
        }

        // Transferencia DIRECTA: la llamada actual la pasa el Core al destino ya.
        public bool TransferirDirecto(string destino)
        {
            Call llamada = LlamadaActual();
            if (llamada == null) { Console.WriteLine(">>> transferir: no hay llamada."); return false; }
            if (string.IsNullOrWhiteSpace(destino)) return false;
            Account cuentaUsar = CuentaActiva();
            string dominio = "";
            try { dominio = cuentaUsar?.Params?.IdentityAddress?.Domain ?? ""; } catch { }
            if (string.IsNullOrEmpty(dominio)) return false;
            try
            {
                Address dest = _factory.CreateAddress("sip:" + destino + "@" + dominio);
                if (dest == null) return false;
                llamada.TransferTo(dest);
                Console.WriteLine(">>> transferencia directa a " + destino);
                return true;
            }
            catch (Exception ex) { Console.WriteLine(">>> transferir a " + destino + ": " + ex.Message); return false; }
        }

        // Transferencia ASISTIDA: pone en espera la llamada actual y llama a B desde
        // la misma cuenta. Cuando habla con B, CompletarTransferencia() entrega A.
        public bool ConsultarParaTransferir(string destino)
        {
            Call actual = LlamadaActual();
            if (actual == null) { Console.WriteLine(">>> asistida: no hay llamada."); return false; }
            if (string.IsNullOrWhiteSpace(destino)) return false;
            Account cuentaUsar = CuentaActiva();
            string dominio = "";
            try { dominio = cuentaUsar?.Params?.IdentityAddress?.Domain ?? ""; } catch { }
            if (string.IsNullOrEmpty(dominio)) return false;
            try
            {
                // A call paused by the remote side is also sent Pause(). The call count is not
                // checked before inviting B.
                if (actual.State != CallState.Paused && actual.State != CallState.Pausing)
                    actual.Pause();
                Address dest = _factory.CreateAddress("sip:" + destino + "@" + dominio);
                if (dest == null) return false;
                CallParams cp = _core.CreateCallParams(null);
                if (cp != null && cuentaUsar != null) cp.Account = cuentaUsar;
                if (cp != null) _core.InviteAddressWithParams(dest, cp);
                else _core.InviteAddress(dest);
                Console.WriteLine(">>> consulta para transferir a " + destino);
                return true;
            }
            catch (Exception ex) { Console.WriteLine(">>> asistida a " + destino + ": " + ex.Message); return false; }
        }

        // Completa la transferencia asistida: la llamada PAUSADA (A) se pasa a la
        // otra (con B).
        public bool CompletarTransferencia()
        {
            try
            {
                Call transferida = null, actual = null;
                foreach (Call c in _core.Calls)
                {
                    // A is the first Paused call. B is the last StreamsRunning or Connected call
                    // in the list. Pausing and PausedByRemote calls count as neither.
                    if (c.State == CallState.Paused && transferida == null) transferida = c;
                    else if (c.State == CallState.StreamsRunning || c.State == CallState.Connected) actual = c;
                }
                if (transferida == null || actual == null)
                {
                    Console.WriteLine(">>> completar: hacen falta dos llamadas.");
                    return false;
                }
                transferida.TransferToAnother(actual);
                Console.WriteLine(">>> transferencia asistida completada");
                return true;
            }
            catch (Exception ex) { Console.WriteLine(">>> completar transferencia: " + ex.Message); return false; }
        }

        // Conferencia: mezcla las dos llamadas en una.
        public bool Conferencia()
        {
            try
            {
                if (_core.CallsNb < 2)
                {
                    Console.WriteLine(">>> conferencia: hacen falta dos llamadas.");
                    return false;
                }
                // Every call in the Core is added, not only two.
                _core.AddAllToConference();
                if (!_core.IsInConference) _core.EnterConference();
                Console.WriteLine(">>> conferencia iniciada");
                return true;
            }
            catch (Exception ex) { Console.WriteLine(">>> conferencia: " + ex.Message); return false; }
        }

        public int NumeroLlamadas()
        {
            try { return _core.CallsNb; }
            catch { return 0; }
        }

        public bool EnConferencia()
        {
            try { return _core.IsInConference; }
            catch { return false; }
        }

        // Identificador de la otra llamada (la pausada): quién se está
        // transfiriendo o con quién se conferencia.
        public string SegundaLlamada()
        {
            try
            {
                foreach (Call c in _core.Calls)
                {
                    if (c.State == CallState.Paused)
                    {
                        Address r = c.RemoteAddress;
                        string nombre = r?.DisplayName;
                        if (string.IsNullOrWhiteSpace(nombre)) nombre = r?.Username;
                        return nombre ?? "";
                    }
                }
            }
            catch { }
            return "";
        }

        public string CodecEnUso()
        {
            try
            {
                var pt = LlamadaActual()?.CurrentParams?.UsedAudioPayloadType;
                if (pt == null) return "";
                // Opus at 48000 gets the label; G729 at 8000 does not.
                string banda = pt.ClockRate >= 16000 ? " · banda ancha" : "";
                return pt.MimeType + banda;
            }
            catch { return ""; }
        }

        // Manda un texto por chat SIP desde la línea indicada (o la activa).
        public bool EnviarMensaje(string linea, string destino, string texto)
        {
            if (string.IsNullOrWhiteSpace(destino) || string.IsNullOrWhiteSpace(texto)) return false;
            // An unknown line silently falls back to the selected line.
            Account cuentaEnvio = !string.IsNullOrEmpty(linea)
                ? (BuscarCuenta(linea) ?? CuentaActiva())
                : CuentaActiva();
            if (cuentaEnvio == null) { Console.WriteLine(">>> mensaje: sin cuenta."); return false; }
            string dominio = "";
            try { dominio = cuentaEnvio.Params?.IdentityAddress?.Domain ?? ""; } catch { }
            if (string.IsNullOrEmpty(dominio)) return false;
            try
            {
                Address dest = _factory.CreateAddress("sip:" + destino + "@" + dominio);
                if (dest == null) { Console.WriteLine(">>> mensaje: destino invalido " + destino); return false; }

                // la sala atada a la cuenta de la línea
                ChatRoom sala = null;
                Address local = cuentaEnvio.Params?.IdentityAddress;
                try
                {
                    // The room is looked up first by peer and local identity, so replies stay on
                    // the sending line.
                    if (local != null) sala = _core.GetChatRoom(dest, local);
                }
                catch (Exception ex) { Console.WriteLine(">>> sala con local: " + ex.Message); }
                if (sala == null)
                {
                    // sin dirección local: la sala que dé el Core
                    try { sala = _core.GetChatRoom(dest); }
                    catch (Exception ex) { Console.WriteLine(">>> sala: " + ex.Message); }
                }
                if (sala == null) { Console.WriteLine(">>> mensaje: no se pudo abrir la sala."); return false; }

                sala.CreateMessageFromUtf8(texto).Send();
                Console.WriteLine(">>> mensaje enviado [" + cuentaEnvio.Params?.IdentityAddress?.Username + "] -> " + destino);
                return true;
            }
            catch (Exception ex) { Console.WriteLine(">>> mensaje a " + destino + ": " + ex.Message); return false; }
        }

        public void Estado()
        {
            Console.WriteLine("--- Cuentas en el Core ---");
            int n = 0;
            foreach (Account c in _core.AccountList)
            {
                n++;
                string usuario = "?", dominio = "?";
                try { usuario = c.Params?.IdentityAddress?.Username ?? "?"; dominio = c.Params?.IdentityAddress?.Domain ?? "?"; } catch { }
                Console.WriteLine("  * " + usuario + "@" + dominio + "  estado=" + c.State + "  buzon=" + MensajesDeVoz(usuario));
            }
            if (n == 0) Console.WriteLine("  (ninguna)");
        }

        // Botón Reconectar: la reconexión completa de ReconexionRed.
        public void Reconectar() => _red?.ReconectarAhora();

        public void Iterate()
        {
            if (_core == null) return;
            _core.Iterate();
            // ReconexionRed is created lazily on the first tick after Start() and receives
            // NumeroLlamadas as a delegate. Its errors are logged after _core.Iterate() has
            // already run.
            try { (_red ?? (_red = new ReconexionRed(_core, NumeroLlamadas))).Tick(); }
            catch (Exception ex) { Console.WriteLine(">>> RED: " + ex.Message); }
        }

        public void Stop()
        {
            // The network helper is disposed before calls are terminated and the Core is stopped.
            // _core itself is kept after Stop().
            try { _red?.Dispose(); } catch { }
            _red = null;
            if (_core == null) return;
            if (NumeroLlamadas() > 0)
                _core.TerminateAllCalls();
            _core.Stop();
        }
    }
}
