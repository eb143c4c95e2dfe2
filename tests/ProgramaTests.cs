/*
 * Drives TelroRex.Program through typed command lines and checks what each one changes in the
 * phone, in the message store, or in console output. Ejecutar returns true for every command used
 * here and false for "salir". The first test works only on two local lines. The second adds the
 * provisioning server: it sends Console.Out to a StringWriter, polls that text with
 * Servidor.Esperar because server answers are printed later, and puts the console back in finally.
 */
using Linphone;
using TelroRex;
using TelroRex.Prov;

namespace LanraLor.Tests;

public class ProgramaTests
{
    [Fact]
    public void LasOrdenesLlamanContestanCuelganYElSmsQuedaEnLasDosLineas()
    {
        Entorno.NuevoAlmacen();
        var tel = Entorno.Telefono("100", "101");
        var programa = new TelroRex.Program(tel, new ProvisionManager(tel));
        // Every command must keep the program running, and the core is iterated right after it so
        // the next step sees that command's effects.
        void Orden(string linea) { Assert.True(programa.Ejecutar(linea)); Entorno.Iterar(tel); }

        Orden("marcar 101");
        Orden("contestar");
        // Both ends of the call are on the same core, so answering leaves two calls, the outgoing
        // one on 100 and the incoming one on 101.
        Assert.Equal(2, tel.NumeroLlamadas());
        Assert.All(tel.Core.Calls, c => Assert.Equal(CallState.StreamsRunning, c.State));
        Orden("colgar");
        Assert.Equal(0, tel.NumeroLlamadas());

        Orden("sms 101 hola mundo");
        var mensajes = new MensajesStore();
        // History is read per pair of line and peer: the sender's copy is marked Propio, and the
        // receiver's copy is not and holds the text after the number.
        Assert.True(Assert.Single(mensajes.Historial("100", "101")).Propio);
        var recibido = Assert.Single(mensajes.Historial("101", "100"));
        Assert.Equal((false, "hola mundo"), (recibido.Propio, recibido.Texto));
        Assert.False(programa.Ejecutar("salir"));
    }

    [Fact]
    public void LasOrdenesDelServidorUsanLaLineaActivaYSeparanEstadoCiudadYDesde()
    {
        Servidor.Iniciar();
        Entorno.NuevoAlmacen();
        var tel = Entorno.Telefono("100", "101");
        var prov = new ProvisionManager(tel);
        var programa = new TelroRex.Program(tel, prov);
        var salida = new StringWriter();
        var consola = Console.Out;
        Console.SetOut(salida);
        try
        {
            void Espera(string texto) => Servidor.Esperar(() => salida.ToString().Contains(texto));
            programa.Ejecutar("numeros");
            Espera("numeros: no hay cuenta en la linea activa");

            // An account on 100 plus "linea 100" gives the server commands an active line to act
            // for.
            prov.Store.AgregarCuenta(Entorno.Cuenta("100", "s100"));
            prov.Store.GuardarTema("oscuro");
            programa.Ejecutar("linea 100");
            programa.Ejecutar("numeros Nuevo Leon");
            Espera("  Monterrey  (1)");
            // The "/" splits state from city, and the trailing number leaves that number itself
            // out of the listing.
            programa.Ejecutar("numeros CDMX / Ciudad de Mexico 525550002001");
            Espera("  525550002002  120.00 MXN/mes");
            Assert.DoesNotContain("  525550002001 ", salida.ToString());

            programa.Ejecutar("alta otp");
            programa.Ejecutar("alta registrar {\"name\":");
            Espera(">>> alta registrar: no es JSON");
            Assert.Contains("uso: alta otp <socid> [codigo]", salida.ToString());

            programa.Ejecutar("alta verificar +52 55 5000 1000");
            Espera("\"existe\":true,\"socid\":1001");
            programa.Ejecutar("alta identidad admin@demo.mx");
            Espera(">>> alta identidad: Ok=True");
            programa.Ejecutar("alta otp 1001");
            Espera("\"enviado\":true");
            programa.Ejecutar("alta otp 1001 x");
            Espera(">>> alta otp: Ok=False");
            Assert.Equal("", prov.Store.LeerCliente().email);
            // Servidor.Codigo takes the last six characters of the server's console line for this
            // destination, so the verification succeeds after the wrong code "x" failed.
            programa.Ejecutar("alta otp 1001 " + Servidor.Codigo("+52 55 5000 1000"));
            Espera(">>> cliente guardado");
            Assert.Equal(("admin@demo.mx", 1001, "Comercial Demo"), prov.Store.LeerCliente());

            programa.Ejecutar("marcar 525550001000");
            Entorno.Iterar(tel);
            Espera("525550001000: Demo VALRELIO · logo https://valrelio.mx/l/claro.png");
        }
        finally { Console.SetOut(consola); }
    }
}
