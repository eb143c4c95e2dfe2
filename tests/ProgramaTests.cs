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
        void Orden(string linea) { Assert.True(programa.Ejecutar(linea)); Entorno.Iterar(tel); }

        Orden("marcar 101");
        Orden("contestar");
        Assert.Equal(2, tel.NumeroLlamadas());
        Assert.All(tel.Core.Calls, c => Assert.Equal(CallState.StreamsRunning, c.State));
        Orden("colgar");
        Assert.Equal(0, tel.NumeroLlamadas());

        Orden("sms 101 hola mundo");
        var mensajes = new MensajesStore();
        Assert.True(Assert.Single(mensajes.Historial("100", "101")).Propio);
        var recibido = Assert.Single(mensajes.Historial("101", "100"));
        Assert.Equal((false, "hola mundo"), (recibido.Propio, recibido.Texto));
        Assert.False(programa.Ejecutar("salir"));
    }
}
