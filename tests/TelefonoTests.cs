/*
 * Tests LinphoneManagerPort with several lines on one core, so a call from one line to another
 * puts both legs in tel.Core.Calls. Each test resets the store and builds the phone with the given
 * extensions. After each action it calls Entorno.Iterar so the core handles the state change
 * before the assertions. Deferred work is checked by sleeping past its delay and then calling
 * AtenderPendientes. Reconnection and credential messages are checked through a redirected
 * Console.Out.
 */
using Linphone;
using TelroRex;

namespace LanraLor.Tests;

/// <summary>LinphoneManagerPort sobre el stand-in de Linphone: dos líneas en un mismo core.</summary>
public class TelefonoTests
{
    /// <summary>
    /// Assigning OnLlamadaCambio replaces any earlier handler; only the state and the number are
    /// kept, and the name and srtp values are dropped.
    /// </summary>
    static List<(CallState estado, string numero)> Avisos(LinphoneManagerPort tel)
    {
        var avisos = new List<(CallState, string)>();
        tel.OnLlamadaCambio = (estado, nombre, numero, srtp) => avisos.Add((estado, numero));
        return avisos;
    }

    [Fact]
    public void DosLineasSeLlamanContestanYCuelgan()
    {
        Entorno.NuevoAlmacen();
        var tel = Entorno.Telefono("100", "101");
        var avisos = Avisos(tel);
        Assert.Equal(RegistrationState.Ok, tel.EstadoDe("100"));
        Assert.Equal(RegistrationState.Ok, tel.EstadoDe("101"));

        tel.Marcar("101");
        Entorno.Iterar(tel);
        // The incoming notice on 101 carries 100, the caller's line.
        Assert.Contains((CallState.IncomingReceived, "100"), avisos);
        tel.Contestar();
        Entorno.Iterar(tel);
        Assert.Equal(2, tel.NumeroLlamadas());
        Assert.All(tel.Core.Calls, c => Assert.Equal(CallState.StreamsRunning, c.State));
        Assert.Equal("opus · banda ancha", tel.CodecEnUso());
        tel.Colgar();
        Assert.Equal(0, tel.NumeroLlamadas());

        // quitar una línea y agregar otra antes del borrado diferido no deja las credenciales de la quitada
        tel.QuitarCuentaDelCore("101", "demo");
        tel.AgregarCuentaAlCore(Entorno.Cuenta("102"));
        // Sleeping 4100 ms lets the deferred removal fall due, so AtenderPendientes carries it
        // out: 101's credentials go, and 102's, added in the meantime, stay.
        Thread.Sleep(4100);
        tel.AtenderPendientes();
        Assert.Equal(new[] { "100", "102" }, tel.Core.AuthInfoList.Select(a => a.Username));
        Assert.Equal(new[] { "100", "102" }, tel.Extensiones());

        // la baja cancelada al volver a agregar la línea no se nombra al retirar las demás
        var salida = new StringWriter();
        var consola = Console.Out;
        Console.SetOut(salida);
        try
        {
            tel.QuitarCuentaDelCore("100", "demo");
            tel.QuitarCuentaDelCore("102", "demo");
            // Adding 102 again cancels its own pending removal, so only 100 is named when the
            // credentials are withdrawn.
            tel.AgregarCuentaAlCore(Entorno.Cuenta("102"));
            Thread.Sleep(4100);
            tel.AtenderPendientes();
            Assert.Contains("Credenciales retiradas (100).", salida.ToString());
        }
        finally { Console.SetOut(consola); }
        // QuitarTodasDelCore needs no iteration or wait before Extensiones is empty.
        tel.QuitarTodasDelCore();
        Assert.Empty(tel.Extensiones());
    }

    /// <summary>
    /// Remote usernames come in core call order, which the later checks on order rely on.
    /// </summary>
    static string[] Remotos(LinphoneManagerPort tel) => tel.Core.Calls.Select(c => c.RemoteAddress.Username!).ToArray();

    [Fact]
    public void UnaEntranteSeRechazaOSeDesvia()
    {
        Entorno.NuevoAlmacen();
        var tel = Entorno.Telefono("100", "101", "102");
        var avisos = Avisos(tel);
        tel.Marcar("101");
        Entorno.Iterar(tel);
        // Rejecting removes both legs, and the caller's side reports Error with number 101.
        tel.Rechazar();
        Assert.Equal(0, tel.NumeroLlamadas());
        Assert.Contains((CallState.Error, "101"), avisos);

        tel.Marcar("101");
        Entorno.Iterar(tel);
        // After the divert the caller's leg points to 102, and a new leg from 100 rings on 102;
        // that is why the last call is IncomingReceived.
        Assert.True(tel.DesviarEntrante("102"));
        Entorno.Iterar(tel);
        Assert.Equal(new[] { "102", "100" }, Remotos(tel));
        Assert.Equal(CallState.IncomingReceived, tel.Core.Calls.Last().State);
    }

    [Fact]
    public void EsperaReanudaYSeNiegaSiEsperaElOtroLado()
    {
        Entorno.NuevoAlmacen();
        var tel = Entorno.Telefono("100", "101");
        tel.Marcar("555");
        Entorno.Iterar(tel);
        // A second Marcar while a call exists adds no call.
        tel.Marcar("556");
        Assert.Equal(1, tel.NumeroLlamadas());
        Assert.True(tel.PonerEnEspera(true));
        Entorno.Iterar(tel);
        Assert.True(tel.EnEspera());
        Assert.True(tel.PonerEnEspera(false));
        Entorno.Iterar(tel);
        Assert.False(tel.EnEspera());
        tel.Colgar();

        tel.Marcar("101");
        Entorno.Iterar(tel);
        tel.Contestar();
        Entorno.Iterar(tel);
        tel.Core.Calls.Last().Pause();   // la otra línea la pone en espera
        Entorno.Iterar(tel);
        // While the other side holds the call, neither hold nor resume is allowed.
        Assert.False(tel.PonerEnEspera(true));
        Assert.False(tel.PonerEnEspera(false));
    }

    [Fact]
    public void TransferenciasYConferencia()
    {
        Entorno.NuevoAlmacen();
        var tel = Entorno.Telefono("100", "101", "102");
        tel.Marcar("101");
        Entorno.Iterar(tel);
        tel.Contestar();
        Entorno.Iterar(tel);
        Assert.True(tel.TransferirDirecto("102"));
        Entorno.Iterar(tel);
        // After the direct transfer the remaining legs are the new one to 102 and 101's own leg.
        Assert.Equal(new[] { "102", "101" }, Remotos(tel));
        tel.Colgar();

        tel.Marcar("555");
        Entorno.Iterar(tel);
        // Conference needs two calls, so it fails until the consultation call to 556 exists.
        // SegundaLlamada then names the first call, 555.
        Assert.False(tel.Conferencia());
        Assert.True(tel.ConsultarParaTransferir("556"));
        Entorno.Iterar(tel);
        Assert.Equal("555", tel.SegundaLlamada());
        Assert.True(tel.Conferencia());
        Assert.True(tel.EnConferencia());
        // Completing the transfer ends both calls, so a second attempt finds nothing and returns
        // false.
        Assert.True(tel.CompletarTransferencia());
        Assert.Equal(0, tel.NumeroLlamadas());
        Assert.False(tel.CompletarTransferencia());
    }

    [Fact]
    public void BuzonLlamadaInvisibleLineasYMensajes()
    {
        Entorno.NuevoAlmacen();
        var tel = Entorno.Telefono("100", "101");
        var avisos = Avisos(tel);
        // Dialling voicemail shows up in the core without any iteration.
        tel.LlamarBuzon();
        Assert.Equal(new[] { "*86" }, Remotos(tel));
        tel.Colgar();
        avisos.Clear();

        tel.MarcarInvisible("*78");
        Entorno.Iterar(tel);
        // AtenderPendientes runs the invisible call's pending work, and one call remains.
        tel.AtenderPendientes();
        Assert.Equal(1, tel.NumeroLlamadas());
        // una entrante (de la 101) mientras dura la invisible se avisa y no se cuelga con ella
        var desde101 = new CallParams { Account = tel.Core.AccountList.Last() };
        // The invite leaves from 101's account, the last in AccountList, and goes to 100.
        tel.Core.InviteAddressWithParams(Factory.Instance.CreateAddress("sip:100@demo.valrelio.net"), desde101);
        Entorno.Iterar(tel);
        Thread.Sleep(3100);
        tel.AtenderPendientes();
        // The recorded notices hold only this incoming call, so the invisible call produced none,
        // and both calls still exist.
        Assert.Equal(new[] { (CallState.IncomingReceived, "101") }, avisos);
        Assert.Equal(2, tel.NumeroLlamadas());
        tel.Colgar();

        tel.ActivarLinea("101", false);
        Entorno.Iterar(tel);
        // Turning a line off clears its registration, and turning it on registers it again after
        // iteration.
        Assert.Equal(RegistrationState.Cleared, tel.EstadoDe("101"));
        tel.ActivarLinea("101", true);
        Entorno.Iterar(tel);
        Assert.Equal(RegistrationState.Ok, tel.EstadoDe("101"));

        var recibidos = new List<string>();
        // The callback receives the receiving extension, the sender and the text.
        tel.OnMensajeRecibido = (ext, desde, texto) => recibidos.Add(ext + "<" + desde + ":" + texto);
        Assert.True(tel.EnviarMensaje("100", "101", "hola"));
        Entorno.Iterar(tel);
        Assert.Equal(new[] { "101<100:hola" }, recibidos);
    }

    [Fact]
    public void ElBuzonDeVozSeAnotaEnSuLineaYSeLimpiaAlApagarla()
    {
        Entorno.NuevoAlmacen();
        var tel = Entorno.Telefono("100", "101");
        var mwi = new MessageWaitingIndication { AccountAddress = Factory.Instance.CreateAddress("sip:101@demo.valrelio.net") };
        mwi.Summaries.Add(new MessageWaitingIndicationSummary { NbNew = 2 });
        // The listener is called directly with an indication addressed to 101, so only that line
        // records two new messages.
        tel.Core.Listener.OnMessageWaitingIndicationChanged!(tel.Core, null, mwi);
        Assert.Equal((2, true), (tel.MensajesDeVoz("101"), tel.HayMensajesDeVoz("101")));
        Assert.Equal((0, false), (tel.MensajesDeVoz("100"), tel.HayMensajesDeVoz("100")));

        tel.ActivarLinea("101", false);
        // Turning the line off resets its voicemail count at once, with no iteration.
        Assert.Equal((0, false), (tel.MensajesDeVoz("101"), tel.HayMensajesDeVoz("101")));
    }

    [Fact]
    public void ReconectarRegistraDeNuevoYConLlamadaEsperaAlColgar()
    {
        Entorno.NuevoAlmacen();
        var tel = Entorno.Telefono("100", "101");
        var registros = new List<string>();
        tel.OnRegistroCambio = (ext, estado) => registros.Add(ext + ":" + estado);
        tel.Reconectar();
        Entorno.Iterar(tel);
        // After reconnecting, 100 is seen in Progress and 101 reaches Ok.
        Assert.Contains("100:Progress", registros);
        Assert.Contains("101:Ok", registros);

        var salida = new StringWriter();
        var consola = Console.Out;
        Console.SetOut(salida);
        try
        {
            tel.Marcar("555");
            Entorno.Iterar(tel);
            tel.Reconectar();
            Entorno.Iterar(tel);
            // With a call up, the full reconnection is put off: the notice is printed, and
            // "sockets nuevos" is not printed yet.
            Assert.Contains("la reconexion completa se hara al colgar", salida.ToString());
            Assert.DoesNotContain("sockets nuevos", salida.ToString());
            tel.Colgar();
            // After hanging up, the core is iterated inside the wait for up to 10 seconds until
            // the delayed reconnection prints its message.
            Servidor.Esperar(() => { tel.Iterate(); return salida.ToString().Contains("sockets nuevos"); }, 10);
        }
        finally { Console.SetOut(consola); }
    }
}
