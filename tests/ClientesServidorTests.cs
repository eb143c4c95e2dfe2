/*
 * Runs the API clients against the in-process Servidor using the demo tenant's extensions 100 and
 * 101. It covers call-center mode switching and masking, DID browsing, paging and purchase,
 * directory lookup, identity, balance and number info. The purchase steps share stock and balance,
 * so their order matters.
 */
using TelroRex.Prov;

namespace LanraLor.Tests;

/// <summary>Los clientes de la API (modo, DIDs, directorio, identidad, saldo, info de números) contra el stand-in.</summary>
public class ClientesServidorTests
{
    static readonly CuentaSip Demo = Entorno.Cuenta("100", "s100");

    public ClientesServidorTests() => Servidor.Iniciar();

    [Fact]
    public async Task ModoCallCenterSigueAlModoDelServidor()
    {
        // Revisar reports whether Activo changed. Extension 101 turns it on (true), asking again
        // gives false, a wrong secret gives false and leaves it on, and 100 turns it off (true).
        await ModoCallCenter.Revisar(Demo);
        Assert.False(ModoCallCenter.Activo);

        Assert.True(await ModoCallCenter.Revisar(Entorno.Cuenta("101", "s101")));
        Assert.Equal("••••5678", ModoCallCenter.Aplicar("55 1234 5678"));
        Assert.False(await ModoCallCenter.Revisar(Entorno.Cuenta("101", "s101")));
        Assert.False(await ModoCallCenter.Revisar(Entorno.Cuenta("101", "malo")));
        Assert.True(ModoCallCenter.Activo);

        Assert.True(await ModoCallCenter.Revisar(Demo));
        Assert.Equal("55 1234 5678", ModoCallCenter.Aplicar("55 1234 5678"));
    }

    [Fact]
    public void EnmascararDejaLosUltimosCuatroYElPrefijoDePais()
    {
        // A seven-digit number is left as given; longer ones keep only the last four digits, plus
        // a leading +52 prefix when one is present. Null gives "".
        Assert.Equal("555-1234", ModoCallCenter.Enmascarar("555-1234"));
        Assert.Equal("••••5678", ModoCallCenter.Enmascarar("(55) 1234-5678"));
        Assert.Equal("+52 ••••5678", ModoCallCenter.Enmascarar("+52 55 1234 5678"));
        Assert.Equal("", ModoCallCenter.Enmascarar(null!));
    }

    [Fact]
    public async Task DidsSeConsultanPorEstadoYCiudadYSeCompranSegunIdentificacionYSaldo()
    {
        // Each label is the name, two spaces and the count in parentheses.
        Assert.Equal(new[] { "CDMX  (3)", "Nuevo Leon  (1)" }, (await DidApi.Estados(Demo)).Select(e => e.Etiqueta));
        Assert.Equal(new[] { "Ciudad de Mexico  (2)", "Coyoacan  (1)" }, (await DidApi.Ciudades(Demo, "CDMX")).Select(c => c.Etiqueta));
        var primera = Assert.Single(await DidApi.Disponibles(Demo, "CDMX", "Ciudad de Mexico", 1));
        // Paging works by passing the last number seen; with a limit of 1 the next call returns
        // the following number in order.
        var segunda = Assert.Single(await DidApi.Disponibles(Demo, "CDMX", "Ciudad de Mexico", 1, primera.Numero));
        Assert.Equal(("525550002001", "525550002002"), (primera.Numero, segunda.Numero));
        Assert.Equal("120.00 MXN/mes  ·  alta 100.00", primera.PrecioTexto);

        // The sinid tenant lacks vat, address and zip, so the purchase is refused, listing them in
        // that order.
        var sinId = await DidApi.Comprar(new CuentaSip { Extension = "200", Secret = "s200", Tenant = "sinid.valrelio.net" }, "525550002003");
        Assert.True(sinId.FaltaIdentificacion);
        Assert.Equal(new[] { "vat", "address", "zip" }, sinId.Faltantes.Select(f => f.Campo));

        var ok = await DidApi.Comprar(Demo, primera.Numero);
        Assert.True(ok.Ok);
        // The price is 220, from setup 100 plus monthly 120 shown above. It leaves 80 of a 300
        // balance, and the number rings on extension 100.
        Assert.Equal((220.0, 80.0, "100"), (ok.Precio, ok.SaldoDespues, ok.Destino));
        Assert.Contains((await ClienteApi.MiIdentidad(Demo))!.Dids, d => d.Numero == primera.Numero);

        // The second number also costs 220, more than the 80 left, so the server answers 402.
        // Buying the first again gives 409 because it has left stock.
        var sinSaldo = await DidApi.Comprar(Demo, segunda.Numero);
        Assert.Equal((false, 402), (sinSaldo.Ok, sinSaldo.Codigo));
        Assert.Equal(409, (await DidApi.Comprar(Demo, primera.Numero)).Codigo);
        // With a wrong secret, Estados returns an empty list instead of throwing.
        Assert.Empty(await DidApi.Estados(Entorno.Cuenta("100", "malo")));
    }

    [Fact]
    public async Task DirectorioResuelveNombreYLogoYDesconocidoEsNull()
    {
        var id = await DirectorioClient.Resolver(Demo, "525550001000");
        Assert.Equal("Demo VALRELIO", id!.Nombre);
        Assert.Equal("https://valrelio.mx/l/claro.png", id.LogoParaTema(oscuro: true));
        Assert.Null(await DirectorioClient.Resolver(Demo, "525559999999"));
    }

    [Fact]
    public async Task IdentidadYSaldoSeLeenConLasCredencialesSip()
    {
        var idt = await ClienteApi.MiIdentidad(Demo);
        Assert.Equal(("100", "Recepcion"), (idt!.Extension, idt.Nombre));
        // Detalle is built as "anuncio: " followed by the number's announcement text.
        Assert.Contains(idt.Dids, d => d.Numero == "525550001000" && d.Detalle == "anuncio: Bienvenida");
        Assert.Null(await ClienteApi.MiIdentidad(Entorno.Cuenta("100", "malo")));

        var saldo = await ClienteApi.MiSaldo(Demo);
        // Two invoices are unpaid and one of them is overdue; AdeudoPorMoneda sums the unpaid
        // amounts per currency, giving MXN 100 and USD 50.
        Assert.Equal((true, "MXN", 2, 1), (saldo!.TieneCuenta, saldo.Moneda, saldo.NumFacturas, saldo.NumVencidas));
        var vencida = Assert.Single(saldo.Vencidas);
        Assert.Equal(("FA-1", 100.0, true), (vencida.Ref, vencida.Monto, vencida.HayPago));
        Assert.Equal(new Dictionary<string, double> { ["MXN"] = 100, ["USD"] = 50 }, saldo.AdeudoPorMoneda);
    }

    [Fact]
    public async Task InfoDeNumeroUsaElPrefijoMasLargoYSuBandera()
    {
        // The longest matching prefix supplies the label, and the flag URL is built on the
        // server's own address.
        var info = await NumeroInfoClient.Consultar(Demo, "+52 55 1234 5678");
        Assert.Equal(("CDMX · CELULAR · TELCEL", Servidor.Url + "/bandera/mx.png"), (info!.Etiqueta, info.BanderaUrl));
        // The first four bytes of the PNG signature show that a real image came back.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await NumeroInfoClient.BanderaPng(info.BanderaUrl))![..4]);
        // A flag URL on another host gives null, as does a number that matches no prefix.
        Assert.Null(await NumeroInfoClient.BanderaPng("https://otro.example/bandera/mx.png"));
        Assert.Null(await NumeroInfoClient.Consultar(Demo, "4412345678"));
    }
}
