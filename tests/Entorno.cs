using System.Runtime.CompilerServices;
using TelroRex;
using TelroRex.Crypto;
using TelroRex.Prov;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LanraLor.Tests;

/// <summary>Lo que comparten los tests: carpetas temporales y el teléfono como lo arma el arranque.</summary>
static class Entorno
{
    /// <summary>
    /// The process id in the name keeps separate test runs apart. Tests share static state and
    /// environment variables, so the assembly disables parallel runs.
    /// </summary>
    public static readonly string Raiz = Path.Combine(Path.GetTempPath(), "lanralor-tests-" + Environment.ProcessId);

    // HOME y XDG del proceso apuntan a una carpeta temporal: RutasApp y ModoCallCenter no tocan las del
    // usuario; los clientes de la API, al frente del stand-in (Servidor).
    [ModuleInitializer]
    internal static void Iniciar()
    {
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Raiz, "home"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Raiz, "home", ".config"));
        Environment.SetEnvironmentVariable("VALRELIO_PROVISION_URL", "http://127.0.0.1:" + Servidor.PuertoLibre());
        // Cleanup is best effort; any error while deleting is ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Raiz, true); } catch { } };
    }

    /// <summary>Almacén en una carpeta nueva, cifrado con la clase real.</summary>
    public static string NuevoAlmacen()
    {
        string dir = Path.Combine(Raiz, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // DirectorioBase is static: every AccountStore created afterwards uses this folder.
        AccountStore.DirectorioBase = dir;
        AlmacenSeguro.Configurar(new AlmacenSeguroAes());
        return dir;
    }

    public static CuentaSip Cuenta(string ext, string secret = "s") =>
        new() { Extension = ext, Tenant = "demo.valrelio.net", Secret = secret, Nombre = "Linea " + ext };

    /// <summary>Teléfono arrancado sobre el stand-in, con las líneas dadas ya registradas.</summary>
    public static LinphoneManagerPort Telefono(params string[] extensiones)
    {
        var tel = new LinphoneManagerPort();
        tel.Start();
        foreach (var ext in extensiones) tel.AgregarCuentaAlCore(Cuenta(ext));
        Iterar(tel);
        return tel;
    }

    public static void Iterar(LinphoneManagerPort tel, int vueltas = 4)
    {
        for (int i = 0; i < vueltas; i++) tel.Iterate();
    }
}
