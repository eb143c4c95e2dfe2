using Linphone;
using TelroRex;

namespace LanraLor.Tests;

/// <summary>LinphoneManagerPort sobre el stand-in de Linphone: dos líneas en un mismo core.</summary>
public class TelefonoTests
{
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
        Assert.Contains((CallState.IncomingReceived, "100"), avisos);
        tel.Contestar();
        Entorno.Iterar(tel);
        Assert.Equal(2, tel.NumeroLlamadas());
        Assert.All(tel.Core.Calls, c => Assert.Equal(CallState.StreamsRunning, c.State));
        Assert.Equal("opus · banda ancha", tel.CodecEnUso());
        tel.Colgar();
        Assert.Equal(0, tel.NumeroLlamadas());

        tel.QuitarCuentaDelCore("101", "demo");
        Assert.Equal(new[] { "100" }, tel.Extensiones());
        tel.QuitarTodasDelCore();
        Assert.Empty(tel.Extensiones());
    }
}
