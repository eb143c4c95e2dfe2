using System.Collections.Concurrent;
using Linphone;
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
            ["mensajes"] = "", ["historial"] = "<par>", ["reconectar"] = "", ["salir"] = "",
        };

        readonly LinphoneManagerPort _tel;
        readonly ProvisionManager _prov;
        readonly MensajesStore _mensajes = new MensajesStore();

        /// <summary>Une los avisos del teléfono, del push y del actualizador con la consola.</summary>
        public Program(LinphoneManagerPort tel, ProvisionManager prov)
        {
            _tel = tel;
            _prov = prov;
            tel.OnLlamadaCambio = (estado, nombre, numero, srtp) =>
            {
                Console.WriteLine(">>> " + estado + ": " + nombre + " " + ModoCallCenter.Aplicar(numero) + (srtp ? " (SRTP)" : ""));
                if (estado == CallState.Released) _ = Actualizador.Ciclo();
            };
            tel.OnMensajeRecibido = (extension, desde, texto) =>
            {
                _mensajes.Agregar(extension, desde, texto, false);
                Console.WriteLine(">>> SMS [" + extension + "] de " + ModoCallCenter.Aplicar(desde) + ": " + texto);
            };
            PushPoller.AvisoRecibido += aviso =>
                Console.WriteLine(">>> " + aviso.Titulo + ": " + aviso.Cuerpo + (aviso.Destino.Length > 0 ? " -> " + aviso.Destino : ""));
            Actualizador.PuedeReiniciar = () => tel.NumeroLlamadas() == 0;
        }

        public static int Main(string[] args)
        {
            VelopackApp.Build().Run();
            AlmacenSeguro.Configurar(new AlmacenSeguroAes());
            RutasApp.Preparar();   // crea las carpetas del usuario antes de que nada guarde en ellas

            Console.WriteLine(">>> VALRELIO Phone " + VersionApp.Completa + " · instalada: " + Actualizador.VersionActual);
            if (Novedades.HayQueMostrar()) Console.WriteLine(Novedades.Titulo + "\n" + Novedades.TEXTO);

            var tel = new LinphoneManagerPort();
            tel.Start();
            var prov = new ProvisionManager(tel);
            var (baja, total, extensiones) = prov.Store.LeerBaja();
            if (baja)
            {
                Console.WriteLine(">>> Tu cuenta ya no está activa: " +
                    (total ? "el administrador dio de baja este equipo." : extensiones));
                prov.Store.LimpiarBaja();
            }
            var programa = new Program(tel, prov);

            prov.AutoLogin().GetAwaiter().GetResult();
            prov.PublicarCodigo().GetAwaiter().GetResult();
            new PushPoller(prov).Iniciar();
            CuentaSip? cuenta = prov.Store.LeerCuentas().FirstOrDefault();
            if (cuenta != null && ModoCallCenter.Revisar(cuenta).GetAwaiter().GetResult())
                Console.WriteLine(">>> " + ModoCallCenter.TextoAviso);
            _ = Actualizador.Ciclo();

            string? enlace = EnlaceMarcado.BuscarEnArgumentos(args);
            string? numeroEnlace = EnlaceMarcado.Extraer(enlace);
            if (enlace != null && numeroEnlace == null) Console.WriteLine(">>> enlace sin numero marcable: " + enlace);

            // Lector de la entrada: solo encola; las órdenes corren en el bucle.
            var ordenes = new ConcurrentQueue<string?>();
            new Thread(() =>
            {
                string? l;
                while ((l = Console.ReadLine()) != null) ordenes.Enqueue(l);
                ordenes.Enqueue(null);
            }) { IsBackground = true, Name = "Entrada" }.Start();

            while (true)
            {
                tel.Iterate();
                prov.DrenarPendientes();
                tel.AtenderPendientes();
                if (numeroEnlace != null) { tel.Marcar(numeroEnlace); numeroEnlace = null; }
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
            string[] p = linea.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (p.Length == 0) return true;
            string orden = p[0].ToLowerInvariant();
            if (!ORDENES.TryGetValue(orden, out string? uso))
            {
                Console.WriteLine("uso: " + string.Join(" · ", ORDENES.Keys));
                return true;
            }
            if (p.Length - 1 < uso.Split(' ').Count(a => a.StartsWith('<')))
            {
                Console.WriteLine("uso: " + orden + " " + uso);
                return true;
            }
            string a1 = p.Length > 1 ? p[1] : "", resto = p.Length > 2 ? p[2] : "";
            switch (orden)
            {
                case "enrolar":
                    _prov.Enrolar(a1, resto).ContinueWith(t =>
                    {
                        if (t.IsFaulted) Console.WriteLine(">>> ENROL: " + t.Exception!.GetBaseException().Message);
                    });
                    break;
                case "estado":
                    _tel.Estado();
                    Console.WriteLine("  llamadas=" + _tel.NumeroLlamadas() + " codec=" + _tel.CodecEnUso() +
                        " espera=" + _tel.EnEspera() + " conferencia=" + _tel.EnConferencia() +
                        " segunda=" + _tel.SegundaLlamada());
                    break;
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
                case "silencio": _tel.Silenciar(a1 == "on"); break;
                case "dtmf": foreach (char tecla in a1) _tel.EnviarDtmf(tecla); break;
                case "transferir": _tel.TransferirDirecto(a1); break;
                case "consultar": _tel.ConsultarParaTransferir(a1); break;
                case "completar": _tel.CompletarTransferencia(); break;
                case "conferencia": _tel.Conferencia(); break;
                case "invisible": _tel.MarcarInvisible(a1); break;
                case "sms":
                    if (_tel.EnviarMensaje(_tel.ExtensionActiva, a1, resto))
                        _mensajes.Agregar(_tel.ExtensionActiva, a1, resto, true);
                    break;
                case "mensajes":
                    foreach (Mensaje m in _mensajes.Conversaciones())
                        Console.WriteLine("  [" + m.Linea + "] " + ModoCallCenter.Aplicar(m.Par) + ": " + m.Texto +
                            "  (sin leer: " + _mensajes.NoLeidos(m.Linea, m.Par) + ")");
                    break;
                case "historial":
                    foreach (Mensaje m in _mensajes.Historial(_tel.ExtensionActiva, a1))
                        Console.WriteLine("  " + m.Hora.ToString("g") + (m.Propio ? " yo: " : " " + ModoCallCenter.Aplicar(m.Par) + ": ") + m.Texto);
                    _mensajes.MarcarLeidos(_tel.ExtensionActiva, a1);
                    break;
                case "reconectar": _tel.Reconectar(); break;
                case "salir": return false;
            }
            return true;
        }
    }
}
