/*
 * Tests ProvisionManager and PushPoller against the provisioning server that Servidor starts in
 * its own process and reaches through its front listener. Each test first calls
 * Entorno.NuevoAlmacen, then builds a phone and a manager on it. The push tests publish the device
 * code, queue operator messages for that code with Servidor.Enviar, start a PushPoller, and wait
 * until the device's queue reaches a known set of ids before checking the store.
 */
using System.Text.Json.Nodes;
using Linphone;
using TelroRex.Prov;

namespace LanraLor.Tests;

/// <summary>Enrolamiento, auto-login, código de instalación y push contra el stand-in del servidor.</summary>
public class ProvisionTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so this runs before each one; Iniciar returns at
    /// once after the first start because its URL is already set.
    /// </summary>
    public ProvisionTests() => Servidor.Iniciar();

    [Fact]
    public async Task EnrolarGuardaLaCuentaLaSubeAlCoreYRegistraElDispositivo()
    {
        Entorno.NuevoAlmacen();
        var tel = Entorno.Telefono();
        var prov = new ProvisionManager(tel);

        Assert.Equal("100", await prov.Enrolar("T-ENROLAR", "Mi linea"));
        var cuenta = Assert.Single(prov.Store.LeerCuentas());
        Assert.Equal(("Mi linea", "demo.valrelio.net", "s100", "sip.demo.valrelio.net:5061"),
                     (cuenta.Nombre, cuenta.Tenant, cuenta.Secret, cuenta.Proxy));
        // The account reaches the core only after DrenarPendientes, and it registers once the core
        // is iterated.
        prov.DrenarPendientes();
        Entorno.Iterar(tel);
        Assert.Equal(RegistrationState.Ok, tel.EstadoDe("100"));
        // Pedir returns null on a failed status or an empty body, so a non-null reply shows the
        // server accepts pushes for this device's id.
        Assert.NotNull(await Servidor.Pedir(HttpMethod.Post, "/push/enviar",
            new JsonObject { ["token"] = prov.DeviceId(), ["tipo"] = "aviso" }.ToJsonString()));

        await Assert.ThrowsAsync<TokenConsumidoException>(() => prov.Enrolar("T-ENROLAR"));
    }

    [Fact]
    public async Task AutoLoginRefrescaLaConfigYConSecretoMaloConservaLaGuardada()
    {
        Entorno.NuevoAlmacen();
        var tel = Entorno.Telefono();
        var prov = new ProvisionManager(tel);
        // 100 uses the same secret as the enrolment test, while 101 has a different one. After
        // AutoLogin, 100 gets the server's proxy but keeps its local name, and 101 is left exactly
        // as stored.
        prov.Store.AgregarCuenta(new CuentaSip { Extension = "100", Tenant = "demo.valrelio.net", Secret = "s100", Proxy = "viejo:5061", Nombre = "Mia" });
        prov.Store.AgregarCuenta(new CuentaSip { Extension = "101", Tenant = "demo.valrelio.net", Secret = "rotado", Proxy = "viejo:5061" });

        await prov.AutoLogin();
        var cuentas = prov.Store.LeerCuentas().ToDictionary(c => c.Extension);
        Assert.Equal(("sip.demo.valrelio.net:5061", "Mia"), (cuentas["100"].Proxy, cuentas["100"].Nombre));
        Assert.Equal(("viejo:5061", "rotado"), (cuentas["101"].Proxy, cuentas["101"].Secret));
        prov.DrenarPendientes();
        Assert.Equal(new[] { "100", "101" }, tel.Extensiones());
    }

    [Fact]
    public async Task PublicarCodigoEmparejaElCodigoConElDispositivo()
    {
        Entorno.NuevoAlmacen();
        var prov = new ProvisionManager(Entorno.Telefono());
        string codigo = prov.Store.ObtenerOCrearCodigo();
        // Until PublicarCodigo runs, the server does not take messages for this code, so Enviar
        // returns null.
        Assert.Null(await Servidor.Enviar(codigo, "aviso", new JsonObject()));

        await prov.PublicarCodigo();
        long? id = await Servidor.Enviar(codigo, "aviso", new JsonObject());
        // After publishing, a message sent to the code lands in the queue of DeviceId, and it is
        // the only entry there.
        Assert.Equal(new[] { id!.Value }, await Servidor.Cola(prov.DeviceId()));
    }

    static async Task<(ProvisionManager prov, string codigo, PushPoller poller)> EquipoConPush(params (string tipo, JsonObject payload)[] mensajes)
    {
        Entorno.NuevoAlmacen();
        var prov = new ProvisionManager(Entorno.Telefono());
        await prov.PublicarCodigo();
        string codigo = prov.Store.ObtenerOCrearCodigo();
        // Messages are queued in argument order before any poller exists, so the poller finds them
        // all on its first pass.
        foreach (var (tipo, payload) in mensajes) await Servidor.Enviar(codigo, tipo, payload);
        return (prov, codigo, new PushPoller(prov, 3600));
    }

    [Fact]
    public async Task UnPushDeAprovisionamientoEnrolaYUnAvisoLlegaALaUi()
    {
        var avisos = new List<AvisoOperador>();
        // AvisoRecibido is static, so the handler is removed in finally. The list is locked
        // because the poller raises the event while the test thread waits.
        Action<AvisoOperador> alAviso = a => { lock (avisos) avisos.Add(a); };
        PushPoller.AvisoRecibido += alAviso;
        var (prov, _, poller) = await EquipoConPush(
            ("provisioning", new JsonObject { ["tokens"] = "T-PUSH" }),
            ("aviso", new JsonObject { ["titulo"] = "Hola", ["cuerpo"] = "Nueva version", ["accion"] = "actualizar" }));
        try
        {
            poller.Iniciar();
            // An empty queue means the poller confirmed both messages: the provisioning push
            // enrolled 101, and the notice reached the handler.
            Servidor.Esperar(() => Servidor.Cola(prov.DeviceId()).Result.Length == 0);
            Assert.Equal("101", Assert.Single(prov.Store.LeerCuentas()).Extension);
            var aviso = Assert.Single(avisos);
            // Destino comes from the "actualizar" action, not from any field in the payload.
            Assert.Equal(("Hola", "Nueva version", "https://valrelio.mx/descargar/linux"), (aviso.Titulo, aviso.Cuerpo, aviso.Destino));
        }
        finally { poller.Detener(); PushPoller.AvisoRecibido -= alAviso; }
    }

    [Fact]
    public async Task LaBajaQuitaLaExtensionElTokenUsadoSeDescartaYElEnrolamientoFallidoSeQueda()
    {
        // The queue holds T-USADO, then T-ROTO, then a removal of 101. Accounts 100 and 101 are
        // added before the poller starts, so the removal has a line to take away.
        var (prov, codigo, poller) = await EquipoConPush(("provisioning", new JsonObject { ["tokens"] = "T-USADO" }));
        long roto = (await Servidor.Enviar(codigo, "provisioning", new JsonObject { ["tokens"] = "T-ROTO" }))!.Value;
        await Servidor.Enviar(codigo, "deprovision", new JsonObject { ["tenant"] = "demo.valrelio.net", ["extensions"] = "101", ["all"] = false });
        prov.Store.AgregarCuenta(Entorno.Cuenta("100"));
        prov.Store.AgregarCuenta(Entorno.Cuenta("101"));
        try
        {
            poller.Iniciar();
            // Only the T-ROTO message stays unconfirmed. The used token and the removal are
            // confirmed and leave the queue.
            Servidor.Esperar(() => Servidor.Cola(prov.DeviceId()).Result.SequenceEqual(new[] { roto }));
            Assert.Equal("100", Assert.Single(prov.Store.LeerCuentas()).Extension);
            // The stored removal record has all set to false and 101 as its extensions, as in the
            // push payload.
            Assert.Equal((true, false, "101"), prov.Store.LeerBaja());
        }
        finally { poller.Detener(); }
    }
}
