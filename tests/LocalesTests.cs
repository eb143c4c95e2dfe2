/*
 * Tests the local stores and helpers, each working on a fresh folder from Entorno.NuevoAlmacen.
 * MensajesStore is checked for conversations, unread counts, archiving, its 300-message cap and
 * deletion. AccountStore is checked for its install code, its accounts keyed by extension and
 * tenant, pending cancellation, and settings read back by a second instance. EnlaceMarcado's link
 * parsing and the once-per-version Novedades check are covered too.
 */
using TelroRex;
using TelroRex.Prov;

namespace LanraLor.Tests;

/// <summary>Los trabajos locales: histórico SMS, libreta de cuentas, enlaces de marcado y novedades.</summary>
public class LocalesTests
{
    [Fact]
    public void ElHistoricoGuardaConversacionesLeidosYArchivadas()
    {
        Entorno.NuevoAlmacen();
        var m = new MensajesStore();
        m.Agregar("100", "555", "hola", false);
        m.Agregar("100", "555", "que tal", true);
        m.Agregar("100", "556", "uno", false);
        m.Agregar("101", "557", "dos", false);

        Assert.Equal(new[] { "hola", "que tal" }, m.Historial("100", "555").Select(x => x.Texto));
        // Conversations are listed newest first; 557 was added last.
        Assert.Equal(new[] { "557", "556", "555" }, m.Conversaciones().Select(c => c.Par));
        // Messages added with false count as unread: 1 for 555 and 3 in all (hola, uno, dos).
        Assert.Equal((1, 3), (m.NoLeidos("100", "555"), m.TotalNoLeidos()));
        m.MarcarLeidos("100", "555");
        Assert.Equal((0, 2), (m.NoLeidos("100", "555"), m.TotalNoLeidos()));

        m.Archivar("100", "556", true);
        // Archiving 556 clears its unread "uno", so the total drops from 2 to 1.
        Assert.Equal((0, 1, 1), (m.NoLeidos("100", "556"), m.TotalNoLeidos(), m.NumArchivadas()));
        Assert.Equal("556", Assert.Single(m.Conversaciones(archivadas: true)).Par);
        // A new message takes 556 out of the archive; the total becomes 2, "dos" plus "otra vez".
        m.Agregar("100", "556", "otra vez", false);
        Assert.False(m.EstaArchivada("100", "556"));
        Assert.Equal(2, m.TotalNoLeidos());
    }

    [Fact]
    public void ElHistoricoBorraTopaYNombraAlRemitente()
    {
        Entorno.NuevoAlmacen();
        var m = new MensajesStore();
        // The history keeps the newest 300 of 301 messages, so "m0" is dropped and "m1" comes
        // first.
        for (int i = 0; i < 301; i++) m.Agregar("100", "555", "m" + i, true);
        var hist = m.Historial("100", "555");
        Assert.Equal((300, "m1"), (hist.Count, hist[0].Texto));
        // A blank sender is stored under "Desconocido".
        m.Agregar("100", " ", "sin remitente", false);
        Assert.Single(m.Historial("100", "Desconocido"));

        m.BorrarConversacion("100", "555");
        Assert.Equal("Desconocido", Assert.Single(m.Conversaciones()).Par);
        m.BorrarTodo();
        Assert.Empty(m.Conversaciones());
        // Surrounding spaces and mixed case still mark " VoiceMail " as a system sender.
        Assert.True(MensajesStore.EsDelSistema(" VoiceMail "));
        Assert.False(MensajesStore.EsDelSistema("555"));
    }

    [Fact]
    public void LaLibretaGuardaElCodigoYLasCuentasPorExtensionYTenant()
    {
        Entorno.NuevoAlmacen();
        var store = new AccountStore();
        string codigo = store.ObtenerOCrearCodigo();
        // The code is AJT- plus four characters from a set without I, O, 0 or 1; a second instance
        // reads the same saved code.
        Assert.Matches("^AJT-[A-HJ-NP-Z2-9]{4}$", codigo);
        Assert.Equal(codigo, new AccountStore().ObtenerOCrearCodigo());

        store.AgregarCuenta(Entorno.Cuenta("100", "a"));
        store.AgregarCuenta(new CuentaSip { Extension = "100", Tenant = "otro.valrelio.net", Secret = "b" });
        // The same extension on the same tenant replaces the entry holding "a", leaving b and then
        // c.
        store.AgregarCuenta(Entorno.Cuenta("100", "c"));
        Assert.Equal(new[] { "b", "c" }, store.LeerCuentas().Select(c => c.Secret));
        // An empty tenant removes extension 100 on every tenant; the install code survives.
        store.BorrarCuenta("", "100");
        Assert.Empty(store.LeerCuentas());
        Assert.Equal(codigo, store.ObtenerOCrearCodigo());
    }

    [Fact]
    public void LaLibretaGuardaBajaYAjustes()
    {
        Entorno.NuevoAlmacen();
        var store = new AccountStore();
        // With nothing saved, LeerBaja gives (false, false, ""). LimpiarBaja clears the pending
        // flag.
        Assert.Equal((false, false, ""), store.LeerBaja());
        store.MarcarBaja(true, "100, 101");
        Assert.Equal((true, true, "100, 101"), store.LeerBaja());
        store.LimpiarBaja();
        Assert.False(store.LeerBaja().pendiente);

        // Closing to the tray defaults to true until something is saved.
        Assert.True(store.LeerCerrarABandeja());
        store.GuardarCerrarABandeja(false);
        store.GuardarDnd(true);
        store.GuardarTema("oscuro");
        store.GuardarAlias("100", "Recepcion");
        store.GuardarInicioWindows(true);
        store.GuardarCliente("a@b.mx", 7, "Ana");
        // A second instance reads every value back, so each setting is written to disk, not only
        // kept in memory.
        var otra = new AccountStore();
        Assert.Equal((false, true, "oscuro", "Recepcion", true), (otra.LeerCerrarABandeja(), otra.LeerDnd(), otra.LeerTema(), otra.LeerAlias("100"), otra.LeerInicioWindows()));
        Assert.Equal(("a@b.mx", 7, "Ana"), otra.LeerCliente());
        otra.OlvidarCliente();
        Assert.False(otra.HayCliente());
    }

    [Fact]
    public void LosEnlacesDeMarcadoDanUnNumeroMarcable()
    {
        // Separators are stripped, and the ;ext and ?subject parts are dropped. %23 decodes to #,
        // and only a leading plus is kept, as "+5+2" gives "+52".
        Assert.Equal("5551234", EnlaceMarcado.Extraer("tel:555-1234"));
        Assert.Equal("908", EnlaceMarcado.Extraer("SIP:908@pbx.valrelio.net?subject=hola"));
        Assert.Equal("+525512345678", EnlaceMarcado.Extraer("tel:+52 (55) 1234-5678;ext=9"));
        Assert.Equal("*86#", EnlaceMarcado.Extraer("callto://*86%23"));
        Assert.Equal("+52", EnlaceMarcado.Extraer("tel:+5+2"));
        // A non-numeric SIP user and a non-dialing scheme both give null.
        Assert.Null(EnlaceMarcado.Extraer("sip:ventas@valrelio.net"));
        Assert.Null(EnlaceMarcado.Extraer("http:5551234"));
        // The first argument that is a dialing link is returned trimmed, skipping flags and https
        // links.
        Assert.Equal("sips:100", EnlaceMarcado.BuscarEnArgumentos(new[] { "--min", "https://x", " sips:100 " }));
        Assert.Null(EnlaceMarcado.BuscarEnArgumentos(new[] { "--min" }));
    }

    [Fact]
    public void LasNovedadesSeMuestranUnaVezPorVersion()
    {
        string dir = Entorno.NuevoAlmacen();
        Assert.Equal("1.5", VersionApp.Corta);
        // In a fresh folder nothing is shown, then or on a second call. Once the saved version
        // reads 1.4, the check is true once and then false.
        Assert.False(Novedades.HayQueMostrar());
        Assert.False(Novedades.HayQueMostrar());
        File.WriteAllText(Path.Combine(dir, "novedades.dat"), "1.4");
        Assert.True(Novedades.HayQueMostrar());
        Assert.False(Novedades.HayQueMostrar());
    }
}
