using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace TelroRex.Prov;

/// <summary>
/// Coordina el flujo de enrolamiento y reconexión entre el server de provisioning, el store
/// local y el motor SIP.
///
/// Hilos: las acciones que tocan el core (agregar/quitar cuentas) se encolan y las drena
/// el hilo del core (<see cref="DrenarPendientes"/>).
/// </summary>
public sealed class ProvisionManager
{
    private readonly LinphoneManagerPort _core;
    private readonly AccountStore _store = new();
    /// <summary>
    /// Actions that touch the core may be enqueued from any thread, but they run only inside
    /// DrenarPendientes.
    /// </summary>
    private readonly ConcurrentQueue<Action> _pendientes = new();

    public ProvisionManager(LinphoneManagerPort core)
    {
        _core = core;
    }

    public AccountStore Store => _store;

    /// <summary>ID estable del dispositivo: `win-hostname-CODIGO`.</summary>
    public string DeviceId()
    {
        string codigo = _store.ObtenerOCrearCodigo();
        return "win-" + Environment.MachineName + "-" + codigo;
    }

    /// <summary>Debe invocarse periódicamente desde el hilo del core.</summary>
    public void DrenarPendientes()
    {
        // Actions enqueued during the drain also run in this pass. A failing action is logged and
        // does not stop the ones after it.
        while (_pendientes.TryDequeue(out Action? accion))
        {
            try { accion(); }
            catch (Exception e) { Console.WriteLine(">>> accion de provisioning fallo: " + e.Message); }
        }
    }

    /// <summary>
    /// POST /enroll/redeem, guarda cuenta, encola agregarla al core y registra el dispositivo.
    /// <paramref name="etiquetaLocal"/> = la etiqueta que puso el usuario en la ficha; gana sobre "nombre" del
    /// provisioning. Retorna la extensión o null si falla.
    /// </summary>
    public async Task<string?> Enrolar(string token, string etiquetaLocal = "")
    {
        // TokenConsumidoException is not caught here; it reaches the caller.
        ConfigCuenta? cfg = await ProvisionClient.RedimirToken(token, etiquetaLocal).ConfigureAwait(false);
        if (cfg == null)
        {
            Console.WriteLine(">>> ENROL: no se pudo canjear el token.");
            return null;
        }

        var cuenta = new CuentaSip
        {
            Nombre = cfg.Nombre,
            Tenant = cfg.Domain,
            Extension = cfg.Username,
            Secret = cfg.Passwd,
            Proxy = cfg.Proxy,
            Realm = cfg.Realm,
        };
        // The account is stored before the core sees it, so it stays saved even if adding it to
        // the core fails later.
        _store.AgregarCuenta(cuenta);

        // Encolada al hilo del core.
        _pendientes.Enqueue(() => _core.AgregarCuentaAlCore(cuenta));
        Console.WriteLine($">>> ENROL OK: ext={cuenta.Extension} nombre={cuenta.Nombre} dominio={cuenta.Tenant}");
        // This can finish before the core thread has drained the queued add.
        await ProvisionClient.RegistrarDispositivo(
            cuenta.TenantCorto(), cuenta.Extension, DeviceId()).ConfigureAwait(false);
        return cuenta.Extension;
    }

    /// <summary>
    /// Reconexión al arrancar: para cada extensión guardada, intenta refrescar su
    /// config por Basic Auth; con config nueva (o la guardada) la (re)agrega al core y
    /// registra el dispositivo. Cada cuenta puede ser de un tenant distinto.
    /// </summary>
    public async Task AutoLogin()
    {
        var cuentas = _store.LeerCuentas();
        Console.WriteLine($">>> autoLogin: {cuentas.Count} cuenta(s) guardada(s)");
        if (cuentas.Count == 0) return;

        // Accounts are processed one at a time, so a slow server (up to 45 s per request) delays
        // every account after it.
        foreach (CuentaSip c in cuentas)
        {
            ConfigCuenta? cfg = await ProvisionClient.PedirConfig(
                c.TenantCorto(), c.Extension, c.Secret).ConfigureAwait(false);
            CuentaSip aAgregar;
            if (cfg != null)
            {
                aAgregar = new CuentaSip
                {
                    Nombre = string.IsNullOrEmpty(c.Nombre) ? cfg.Username : c.Nombre,
                    Tenant = cfg.Domain,
                    Extension = cfg.Username,
                    Secret = cfg.Passwd,
                    Proxy = cfg.Proxy,
                    Realm = cfg.Realm,
                };
                _store.AgregarCuenta(aAgregar); // refresca config (ej. secret rotado)
            }
            else
            {
                Console.WriteLine(">>> autoLogin: sin config nueva para " + c.Extension + "; uso la guardada.");
                // Without a fresh config the stored account is used unchanged, stale secret
                // included, until a later refresh succeeds.
                aAgregar = c;
            }
            // aAgregar is a new local in each iteration, so each queued action keeps its own
            // account.
            _pendientes.Enqueue(() => _core.AgregarCuentaAlCore(aAgregar));
            await ProvisionClient.RegistrarDispositivo(
                aAgregar.TenantCorto(), aAgregar.Extension, DeviceId()).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Publica el código de instalación del store al server de provisioning. La pista de
    /// tenant = primera cuenta guardada, si la hay.
    /// </summary>
    public async Task PublicarCodigo()
    {
        var cuentas = _store.LeerCuentas();
        string tenantPista = cuentas.Count > 0 ? cuentas[0].TenantCorto() : "";
        string codigo = _store.ObtenerOCrearCodigo();
        Console.WriteLine(">>> CODIGO DE INSTALACION: " + codigo);
        await ProvisionClient.RegistrarCodigo(codigo, tenantPista, DeviceId()).ConfigureAwait(false);
    }

    /// <summary>
    /// Deprovision remoto: con <paramref name="all"/> quita todas las cuentas; si no, las
    /// extensiones indicadas del tenant (tenant vacío = cualquier tenant).
    /// </summary>
    public void AplicarDeprovision(string tenant, List<string> extensions, bool all)
    {
        // Only the part before the first dot is kept: "acme.pbx.example" becomes "acme". That
        // value is what gets compared with TenantCorto().
        string tlocal = (tenant ?? "").Split(new[] { '.' }, 2)[0].Trim();
        Console.WriteLine($">>> DEPROVISION: tenant={tlocal} all={all} exts=[{string.Join(",", extensions ?? new List<string>())}]");
        var dados = new List<string>();
        var cuentas = _store.LeerCuentas();
        // With all set, the tenant and extension list are ignored.
        if (all)
        {
            foreach (CuentaSip c in cuentas) dados.Add(c.Extension);
            _pendientes.Enqueue(() => _core.QuitarTodasDelCore());
            _store.BorrarTodo();
        }
        else
        {
            foreach (CuentaSip c in cuentas)
            {
                // Extensions match exactly and case-sensitively. A null or empty list removes
                // nothing, yet the removal mark below is still written.
                if (extensions != null && extensions.Contains(c.Extension) &&
                    (tlocal.Length == 0 || c.TenantCorto() == tlocal))
                {
                    _pendientes.Enqueue(() => _core.QuitarCuentaDelCore(c.Extension, c.Tenant));
                    // The store entry goes immediately, while the core removal waits for the next
                    // drain.
                    _store.BorrarCuenta(c.Tenant, c.Extension);
                    dados.Add(c.Extension);
                }
            }
        }
        // Marca para el banner "Tu cuenta ya no está activa" en el Softphone.
        _store.MarcarBaja(all, string.Join(", ", dados));
        Console.WriteLine(all
            ? ">>> CUENTA DESACTIVADA: el administrador dio de baja este equipo."
            : ">>> CUENTA DESACTIVADA: " + string.Join(", ", dados));
    }
}

/// <summary>Aviso del operador. "playstore" y "actualizar" van a la página de descargas
/// del sistema operativo actual.</summary>
public sealed class AvisoOperador
{
    public string Titulo { get; set; } = "";
    public string Cuerpo { get; set; } = "";
    public string Accion { get; set; } = "";
    public string Url { get; set; } = "";
    public string Id { get; set; } = "";

    /// <summary>URL a abrir o "" si no hay que accionar.</summary>
    public string Destino
    {
        get
        {
            // Accepts only URLs that begin with "http" in any case, which covers both http and
            // https.
            if (Accion == "url" && Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return Url;
            // Accion is compared exactly. PushPoller lowercases it before building the notice.
            if (Accion == "playstore" || Accion == "actualizar")
                return OperatingSystem.IsWindows()
                    ? "https://valrelio.mx/descargar/win"
                    : "https://valrelio.mx/descargar/linux";
            return "";
        }
    }
}
