/*
 * A console phone. Main sets up encrypted storage and the app folders, starts the phone core,
 * builds the provisioning manager on top of it, logs in, starts push polling and the updater, then
 * loops on the main thread. A background thread only queues typed lines. Each pass of the loop
 * advances the core, handles pending provisioning and phone work, dials a number passed by link
 * once, and runs the queued lines through Ejecutar. Commands that call the server run as tasks
 * through EnFondo or ConCuenta, so the loop never waits on the network. End of input or "salir"
 * stops the phone and returns 0.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Linphone;
using TelroRex.Alta;
using TelroRex.Crypto;
using TelroRex.Prov;
using Velopack;

namespace TelroRex
{
    /// <summary>
    /// Arranque: teléfono de consola. Crea las clases reales, las une y corre su bucle en el
    /// hilo principal, que es el del core. Cada orden escrita hace de un botón de la ventana.
    /// </summary>
    public sealed class Program
    {
        // Orden → sus argumentos (<obligatorio>, [opcional]).
        static readonly Dictionary<string, string> ORDENES = new Dictionary<string, string>
        {
            ["enrolar"] = "<token> [etiqueta]", ["estado"] = "", ["linea"] = "<ext>",
            ["activar"] = "<ext>", ["desactivar"] = "<ext>", ["marcar"] = "<numero>", ["buzon"] = "",
            ["contestar"] = "", ["rechazar"] = "", ["desviar"] = "<destino>", ["colgar"] = "",
            ["espera"] = "", ["reanudar"] = "", ["silencio"] = "<on|off>", ["dtmf"] = "<teclas>",
            ["transferir"] = "<destino>", ["consultar"] = "<destino>", ["completar"] = "",
            ["conferencia"] = "", ["invisible"] = "<codigo>", ["sms"] = "<destino> <texto>",
            ["mensajes"] = "[archivadas]", ["historial"] = "<par>", ["archivar"] = "<par>", ["desarchivar"] = "<par>",
            ["borrar"] = "<par>", ["numeros"] = "[estado [/ ciudad [desde]]]", ["comprar"] = "<numero>", ["cuenta"] = "",
            ["alta"] = "<paso> [args]", ["ajustes"] = "", ["ajuste"] = "<dnd|tema|alias|inicio|bandeja|cliente> <valor>",
            ["reconectar"] = "", ["salir"] = "",
        };

        // Pasos de la alta de cliente → sus argumentos.
        static readonly Dictionary<string, string> PASOS_ALTA = new Dictionary<string, string>
        {
            ["verificar"] = "<telefono|email>", ["identidad"] = "<email>", ["otp"] = "<socid> [codigo]",
            ["otp-email"] = "<email> [nombre]", ["otp-email-validar"] = "<email> <codigo>",
            ["prealta"] = "<telefono> <pais_iso>", ["prealta-verifica"] = "<id> <codigo>", ["zonas"] = "",
            ["paises"] = "", ["cp"] = "<cp>", ["constancia"] = "<archivo>", ["registrar"] = "<json>",
            ["consentimiento"] = "<json>", ["saldo"] = "<socid> <monto_usd>", ["saldo-consulta"] = "<socid> <email>",
        };
        /// <summary>
        /// Removes empty and padded pieces, so "marcar   555" still splits into just "marcar" and
        /// "555".
        /// </summary>
        const StringSplitOptions PARTES = StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries;

        readonly LinphoneManagerPort _tel;
        readonly ProvisionManager _prov;
        /// <summary>
        /// Messages live in this instance: incoming ones are added with the own flag false, sent
        /// ones with true.
        /// </summary>
        readonly MensajesStore _mensajes = new MensajesStore();
        // Cliente que dio el último paso "identidad" correcto; su OTP validado lo guarda.
        (string email, int socid, string nombre) _identificado;

        /// <summary>Une los avisos del teléfono, del push y del actualizador con la consola.</summary>
        public Program(LinphoneManagerPort tel, ProvisionManager prov)
        {
            _tel = tel;
            _prov = prov;
            // Every number this class prints goes through ModoCallCenter.Aplicar first, never raw.
            tel.OnLlamadaCambio = (estado, nombre, numero, srtp) =>
            {
                Console.WriteLine(">>> " + estado + ": " + nombre + " " + ModoCallCenter.Aplicar(numero) + (srtp ? " (SRTP)" : ""));
                // Lookups run only when a call is received or starts going out, and only if the
                // active line has a stored account. Otherwise ConCuenta prints that there is no
                // account.
                if (estado == CallState.IncomingReceived || estado == CallState.OutgoingInit)
                    ConCuenta("info", async c =>
                    {
                        // The number info and the directory lookup run one after the other in the
                        // same task. If the first one throws, the second is skipped and EnFondo
                        // prints the error.
                        NumeroInfo? info = await NumeroInfoClient.Consultar(c, numero);
                        if (info != null && info.HayEtiqueta)
                            Console.WriteLine(">>> " + ModoCallCenter.Aplicar(numero) + ": " + info.Etiqueta + " · bandera " +
                                ((await NumeroInfoClient.BanderaPng(info.BanderaUrl))?.Length ?? 0) + " bytes");
                        Identificado? quien = await DirectorioClient.Resolver(c, numero);
                        if (quien != null && quien.HayNombre)
                            Console.WriteLine(">>> " + ModoCallCenter.Aplicar(numero) + ": " + quien.Nombre + " · logo " + quien.LogoParaTema(_prov.Store.LeerTema() == "oscuro"));
                    });
                // Each released call starts an updater cycle without waiting for it.
                if (estado == CallState.Released) _ = Actualizador.Ciclo();
            };
            tel.OnMensajeRecibido = (extension, desde, texto) =>
            {
                // Incoming SMS are stored even though nothing is printed about read state here, so
                // "mensajes" counts them as unread until "historial" opens that conversation.
                _mensajes.Agregar(extension, desde, texto, false);
                Console.WriteLine(">>> SMS [" + extension + "] de " + ModoCallCenter.Aplicar(desde) + ": " + texto);
            };
            PushPoller.AvisoRecibido += aviso =>
                Console.WriteLine(">>> " + aviso.Titulo + ": " + aviso.Cuerpo + (aviso.Destino.Length > 0 ? " -> " + aviso.Destino : ""));
            // The updater may restart only while the phone reports zero calls.
            Actualizador.PuedeReiniciar = () => tel.NumeroLlamadas() == 0;
        }

        public static int Main(string[] args)
        {
            // Runs before anything else in Main.
            VelopackApp.Build().Run();
            // Must come before any stored data is read. The AES store made here has no folder of
            // its own, so its key file goes next to the accounts data, or under
            // ApplicationData\VALRELIO\Phone when no base directory is set. The key itself is
            // loaded on the first encrypt or decrypt.
            AlmacenSeguro.Configurar(new AlmacenSeguroAes());
            RutasApp.Preparar();   // crea las carpetas del usuario antes de que nada guarde en ellas

            Console.WriteLine(">>> VALRELIO Phone " + VersionApp.Completa + " · instalada: " + Actualizador.VersionActual);
            if (Novedades.HayQueMostrar()) Console.WriteLine(Novedades.Titulo + "\n" + Novedades.TEXTO);

            var tel = new LinphoneManagerPort();
            tel.Start();
            // The provisioning manager is built on the phone instance that was just started.
            var prov = new ProvisionManager(tel);
            // A pending deactivation notice is shown once and then cleared. "total" chooses
            // between a whole-device message and the list of affected extensions.
            var (baja, total, extensiones) = prov.Store.LeerBaja();
            if (baja)
            {
                Console.WriteLine(">>> Tu cuenta ya no está activa: " +
                    (total ? "el administrador dio de baja este equipo." : extensiones));
                prov.Store.LimpiarBaja();
            }
            // The constructor attaches the call, SMS, push and updater callbacks before AutoLogin
            // runs.
            var programa = new Program(tel, prov);

            // These waits block the main thread, and that is fine here because the loop has not
            // started yet.
            prov.AutoLogin().GetAwaiter().GetResult();
            prov.PublicarCodigo().GetAwaiter().GetResult();
            new PushPoller(prov).Iniciar();
            // Only the first stored account is checked for call-center mode.
            CuentaSip? cuenta = prov.Store.LeerCuentas().FirstOrDefault();
            if (cuenta != null && ModoCallCenter.Revisar(cuenta).GetAwaiter().GetResult())
                Console.WriteLine(">>> " + ModoCallCenter.TextoAviso);
            _ = Actualizador.Ciclo();

            string? enlace = EnlaceMarcado.BuscarEnArgumentos(args);
            string? numeroEnlace = EnlaceMarcado.Extraer(enlace);
            // A link that was found but holds no dialable number is reported and then dropped.
            if (enlace != null && numeroEnlace == null) Console.WriteLine(">>> enlace sin numero marcable: " + enlace);

            // Lector de la entrada: solo encola; las órdenes corren en el bucle.
            var ordenes = new ConcurrentQueue<string?>();
            // A background thread, so a pending ReadLine does not keep the process alive. The null
            // queued at end of input tells the loop to quit.
            new Thread(() =>
            {
                string? l;
                while ((l = Console.ReadLine()) != null) ordenes.Enqueue(l);
                ordenes.Enqueue(null);
            }) { IsBackground = true, Name = "Entrada" }.Start();

            // The order of each pass is: core iteration, provisioning queue, phone queue, link
            // dial, typed commands, then a 20 ms sleep.
            while (true)
            {
                tel.Iterate();
                prov.DrenarPendientes();
                tel.AtenderPendientes();
                // The link number is dialed only once, on the first pass after the core has
                // iterated, and is then cleared.
                if (numeroEnlace != null) { tel.Marcar(numeroEnlace); numeroEnlace = null; }
                // Every queued line is handled in the same pass. Handling stops at the first null
                // or "salir".
                while (ordenes.TryDequeue(out string? linea))
                {
                    if (linea == null || !programa.Ejecutar(linea))
                    {
                        tel.Stop();
                        return 0;
                    }
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>Ejecuta una orden escrita. False con <c>salir</c>.</summary>
        public bool Ejecutar(string linea)
        {
            // Splits into at most three parts, so the last part keeps its spaces. For example,
            // "sms 555 hola mundo" gives "sms", "555" and "hola mundo". A blank line gives no
            // parts and is ignored.
            string[] p = linea.Split(' ', 3, PARTES);
            if (p.Length == 0) return true;
            string orden = p[0].ToLowerInvariant();
            // The argument count is the number of parts after the command, so it is never more
            // than 2. Text with spaces counts as one argument.
            if (!Valida(ORDENES, "", orden, p.Length - 1)) return true;
            string a1 = p.Length > 1 ? p[1] : "", resto = p.Length > 2 ? p[2] : "";
            switch (orden)
            {
                case "enrolar":
                    EnFondo("ENROL", () => _prov.Enrolar(a1, resto));
                    break;
                case "estado":
                    _tel.Estado();
                    Console.WriteLine("  llamadas=" + _tel.NumeroLlamadas() + " codec=" + _tel.CodecEnUso() +
                        " espera=" + _tel.EnEspera() + " conferencia=" + _tel.EnConferencia() +
                        " segunda=" + _tel.SegundaLlamada());
                    break;
                // Sets the extension that later sms, historial, archivar, desarchivar, borrar and
                // ConCuenta calls use.
                case "linea": _tel.ExtensionActiva = a1; break;
                case "activar": _tel.ActivarLinea(a1, true); break;
                case "desactivar": _tel.ActivarLinea(a1, false); break;
                case "marcar": _tel.Marcar(a1); break;
                case "buzon": _tel.LlamarBuzon(); break;
                case "contestar": _tel.Contestar(); break;
                case "rechazar": _tel.Rechazar(); break;
                case "desviar": _tel.DesviarEntrante(a1); break;
                case "colgar": _tel.Colgar(); break;
                case "espera": _tel.PonerEnEspera(true); break;
                case "reanudar": _tel.PonerEnEspera(false); break;
                // Only the exact text "on" mutes; any other value unmutes.
                case "silencio": _tel.Silenciar(a1 == "on"); break;
                // Sends each character of the argument as its own tone, in order.
                case "dtmf": foreach (char tecla in a1) _tel.EnviarDtmf(tecla); break;
                case "transferir": _tel.TransferirDirecto(a1); break;
                case "consultar": _tel.ConsultarParaTransferir(a1); break;
                case "completar": _tel.CompletarTransferencia(); break;
                case "conferencia": _tel.Conferencia(); break;
                case "invisible": _tel.MarcarInvisible(a1); break;
                case "sms":
                    // The sent message is stored only when the phone reports that sending worked.
                    if (_tel.EnviarMensaje(_tel.ExtensionActiva, a1, resto))
                        _mensajes.Agregar(_tel.ExtensionActiva, a1, resto, true);
                    break;
                case "mensajes":
                    foreach (Mensaje m in _mensajes.Conversaciones(a1 == "archivadas"))
                        Console.WriteLine("  [" + m.Linea + "] " + ModoCallCenter.Aplicar(m.Par) + ": " + m.Texto +
                            "  (sin leer: " + _mensajes.NoLeidos(m.Linea, m.Par) + ")");
                    break;
                case "historial":
                    foreach (Mensaje m in _mensajes.Historial(_tel.ExtensionActiva, a1))
                        Console.WriteLine("  " + m.Hora.ToString("g") + (m.Propio ? " yo: " : " " + ModoCallCenter.Aplicar(m.Par) + ": ") + m.Texto);
                    // The conversation is marked read only after it has been printed.
                    _mensajes.MarcarLeidos(_tel.ExtensionActiva, a1);
                    break;
                case "archivar": _mensajes.Archivar(_tel.ExtensionActiva, a1, true); break;
                case "desarchivar": _mensajes.Archivar(_tel.ExtensionActiva, a1, false); break;
                case "borrar": _mensajes.BorrarConversacion(_tel.ExtensionActiva, a1); break;
                case "numeros":
                    // The two argument parts are joined again and split once on '/'. "numeros"
                    // gives no parts and lists the states. "numeros Jalisco" gives one part and
                    // lists its cities. "numeros Jalisco / Guadalajara 3312" gives the state and
                    // "Guadalajara 3312".
                    string[] lugar = (a1 + " " + resto).Split('/', 2, PARTES);   // estado / ciudad [desde]
                    ConCuenta("numeros", async c =>
                    {
                        if (lugar.Length == 0)
                            foreach (EstadoDid e in await DidApi.Estados(c)) Console.WriteLine("  " + e.Etiqueta);
                        else if (lugar.Length == 1)
                            foreach (CiudadDid ci in await DidApi.Ciudades(c, lugar[0])) Console.WriteLine("  " + ci.Etiqueta);
                        else
                        {
                            string ultima = lugar[1].Split(' ')[^1];
                            // A last word counts as the starting point only if it is all digits
                            // and is not the whole text. "Guadalajara 3312" gives desde "3312" and
                            // ciudad "Guadalajara". "3312" alone stays as the city, with desde
                            // null.
                            string? desde = ultima.Length < lugar[1].Length && ultima.All(char.IsDigit) ? ultima : null;
                            string ciudad = desde == null ? lugar[1] : lugar[1][..^desde.Length].Trim();
                            foreach (NumeroDisponible n in await DidApi.Disponibles(c, lugar[0], ciudad, 25, desde))
                                Console.WriteLine("  " + n.Numero + "  " + n.PrecioTexto);
                        }
                    });
                    break;
                case "comprar":
                    ConCuenta("comprar", async c =>
                    {
                        ResultadoCompra r = await DidApi.Comprar(c, a1);
                        Console.WriteLine(">>> comprar " + r.Numero + ": " + r.Codigo + " " + r.Mensaje);
                        if (r.Ok)
                            Console.WriteLine("  precio=" + r.Precio + " saldo=" + r.SaldoDespues + " proximo cobro=" + r.ProximoCobro + " destino=" + r.Destino);
                        // The missing identification fields are listed after the result line,
                        // whether or not the purchase worked.
                        if (r.FaltaIdentificacion)
                            foreach (CampoFaltante f in r.Faltantes) Console.WriteLine("  falta: " + f.Etiqueta);
                    });
                    break;
                case "cuenta":
                    ConCuenta("cuenta", async c =>
                    {
                        // Both requests finish before anything is printed. A missing identity is
                        // reported, but the balance is still shown. A missing balance ends the
                        // output.
                        Identidad? idt = await ClienteApi.MiIdentidad(c);
                        SaldoCliente? s = await ClienteApi.MiSaldo(c);
                        if (idt == null) Console.WriteLine(">>> identidad: el servidor no respondio");
                        else
                        {
                            Console.WriteLine(">>> extension " + idt.Extension + " \"" + idt.Nombre + "\"");
                            foreach (NumeroDid d in idt.Dids) Console.WriteLine("  DID " + d.Numero + " " + d.Detalle);
                        }
                        if (s == null) { Console.WriteLine(">>> saldo: el servidor no respondio"); return; }
                        Console.WriteLine(">>> saldo " + s.Disponible.ToString("N2") + " " + s.Moneda + " · facturas " + s.NumFacturas + " · vencidas " + s.NumVencidas);
                        foreach (FacturaVencida f in s.Vencidas)
                            Console.WriteLine("  " + f.Ref + " " + f.Monto.ToString("N2") + " " + f.Moneda + " vencio " + f.Vencio + " -> " + f.PaymentUrl);
                        // The debt total is printed once for each currency.
                        foreach (var (moneda, monto) in s.AdeudoPorMoneda) Console.WriteLine("  adeudo " + moneda + ": " + monto.ToString("N2"));
                    });
                    break;
                case "alta":
                    // For "alta", a1 is the step and resto holds its arguments. "alta otp 123
                    // 456789" gives the step "otp" with q1 "123" and q2 "456789".
                    string[] q = resto.Split(' ', 2, PARTES);
                    // Checks the step against PASOS_ALTA the same way top-level commands are
                    // checked. An unknown or short step prints its usage and sends nothing.
                    if (!Valida(PASOS_ALTA, "alta ", a1, q.Length)) break;
                    string q1 = q.Length > 0 ? q[0] : "", q2 = q.Length > 1 ? q[1] : "";
                    EnFondo("alta " + a1, async () =>
                    {
                        // The step chooses the call. "verificar" and "constancia" use the whole
                        // rest of the line, so spaces are kept. The default arm covers
                        // "saldo-consulta". A failed int.Parse, a file read or Json throws inside
                        // the task and is printed by EnFondo.
                        ApiResult r = await (a1 switch
                        {
                            "verificar" => ClientesApiClient.Verificar(resto),
                            "identidad" => ClientesApiClient.Identidad(q1),
                            "otp" => q2.Length == 0 ? ClientesApiClient.OtpEnviar(int.Parse(q1)) : ClientesApiClient.OtpValidar(int.Parse(q1), q2),
                            "otp-email" => ClientesApiClient.OtpEmailSolicitar(q1, q2),
                            "otp-email-validar" => ClientesApiClient.OtpEmailValidar(q1, q2),
                            "prealta" => ClientesApiClient.PrealtaIniciar(q1, q2, _prov.DeviceId()),
                            "prealta-verifica" => ClientesApiClient.PrealtaVerificar(q1, q2),
                            "zonas" => ClientesApiClient.Zonas(),
                            "paises" => ClientesApiClient.Paises(),
                            "cp" => ClientesApiClient.Cp(q1),
                            "constancia" => ClientesApiClient.Constancia(File.ReadAllBytes(resto), Path.GetFileName(resto)),
                            "registrar" => ClientesApiClient.Alta(Json(resto)),
                            "consentimiento" => ClientesApiClient.Consentimiento(Json(resto)),
                            "saldo" => ClientesApiClient.Saldo(int.Parse(q1), int.Parse(q2)),
                            _ => ClientesApiClient.SaldoConsulta(int.Parse(q1), q2),
                        });
                        Console.WriteLine(">>> alta " + a1 + ": Ok=" + r.Ok + " Code=" + r.Code + " Error=" + r.Error +
                            " Motivo=" + r.Motivo + " Data=" + r.Data.ToJsonString());
                        // A successful identity step remembers the email, the socid from the
                        // response and the name, if any. That memory lasts only for this process.
                        if (r.Ok && a1 == "identidad" && int.TryParse(r.Data["socid"]?.ToString(), out int socid))
                            _identificado = (q1, socid, r.Data["identificacion"]?["name"]?.ToString() ?? "");
                        else if (r.Ok && a1 == "otp" && q2.Length > 0 && int.Parse(q1) == _identificado.socid)
                        {
                            _prov.Store.GuardarCliente(_identificado.email, _identificado.socid, _identificado.nombre);
                            Console.WriteLine(">>> cliente guardado: " + _identificado.email + " " + _identificado.socid + " " + _identificado.nombre);
                        }
                    });
                    break;
                case "ajustes":
                    // Prints the stored settings and then each stored account's alias.
                    var (email, socid, cliente) = _prov.Store.LeerCliente();
                    Console.WriteLine("  dnd=" + _prov.Store.LeerDnd() + " tema=" + _prov.Store.LeerTema() + " cliente=" + email + " " +
                        socid + " " + cliente + " inicio=" + _prov.Store.LeerInicioWindows() + " bandeja=" + _prov.Store.LeerCerrarABandeja());
                    foreach (CuentaSip c in _prov.Store.LeerCuentas())
                        Console.WriteLine("  alias " + c.Extension + ": " + _prov.Store.LeerAlias(c.Extension));
                    break;
                case "ajuste":
                    // "ajuste alias 101 Recepcion" gives extension "101" and alias "Recepcion".
                    // With no name, an empty alias is stored. Valida already requires two
                    // arguments, so alias[0] exists.
                    string[] alias = resto.Split(' ', 2, PARTES);
                    switch (a1)
                    {
                        // "dnd", "inicio" and "bandeja" are turned on only by the exact text "on".
                        case "dnd": _prov.Store.GuardarDnd(resto == "on"); break;
                        case "tema": _prov.Store.GuardarTema(resto); break;
                        case "alias": _prov.Store.GuardarAlias(alias[0], alias.Length > 1 ? alias[1] : ""); break;
                        case "inicio": _prov.Store.GuardarInicioWindows(resto == "on"); break;
                        case "bandeja": _prov.Store.GuardarCerrarABandeja(resto == "on"); break;
                        // "cliente" acts only with "olvidar". Any other value falls to the usage
                        // line.
                        case "cliente" when resto == "olvidar": _prov.Store.OlvidarCliente(); break;
                        default: Console.WriteLine("uso: ajuste " + ORDENES["ajuste"]); break;
                    }
                    break;
                case "reconectar": _tel.Reconectar(); break;
                // Returning false makes Main stop the phone and exit.
                case "salir": return false;
            }
            return true;
        }

        /// <summary>Busca la orden en su tabla; si no está o le faltan argumentos, escribe el uso.</summary>
        static bool Valida(Dictionary<string, string> tabla, string antes, string orden, int dados)
        {
            // An unknown command prints every key in the table. Otherwise the required count is
            // the number of usage words that start with '<', while '[' words are optional. "sms"
            // needs 2 and "numeros" needs 0.
            if (!tabla.TryGetValue(orden, out string? uso))
                Console.WriteLine("uso: " + antes + string.Join(" · ", tabla.Keys));
            else if (dados < uso.Split(' ').Count(a => a.StartsWith('<')))
                Console.WriteLine("uso: " + antes + orden + " " + uso);
            else return true;
            // False tells the caller to skip the command after its usage has been printed.
            return false;
        }

        /// <summary>Corre una llamada al servidor fuera del bucle; su error se escribe al terminar.</summary>
        static void EnFondo(string que, Func<Task> trabajo) =>
            trabajo().ContinueWith(t => Console.WriteLine(">>> " + que + ": " + t.Exception!.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);

        /// <summary>Llamada al servidor con la cuenta guardada de la línea activa.</summary>
        void ConCuenta(string que, Func<CuentaSip, Task> trabajo)
        {
            // Uses the stored account whose extension matches the active line. With no match,
            // nothing is sent.
            CuentaSip? cuenta = _prov.Store.LeerCuentas().FirstOrDefault(c => c.Extension == _tel.ExtensionActiva);
            if (cuenta == null) Console.WriteLine(">>> " + que + ": no hay cuenta en la linea activa");
            else EnFondo(que, () => trabajo(cuenta));
        }

        static JsonObject Json(string texto)
        {
            // Only a JSON object is accepted. Invalid text, arrays, plain values and the literal
            // null all reach the FormatException, which shows the text.
            try { if (JsonNode.Parse(texto) is JsonObject o) return o; }
            catch (System.Text.Json.JsonException) { }
            throw new FormatException("no es JSON: " + texto);
        }
    }
}
