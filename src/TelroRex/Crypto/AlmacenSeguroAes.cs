using System.Security.Cryptography;
using TelroRex.Prov;

namespace TelroRex.Crypto;

/// <summary>
/// Cifrado de los .dat del usuario actual con AES-GCM. La clave (32 bytes al azar) se crea una
/// vez en <c>clave.bin</c>, junto a cuentas.dat, legible solo por su dueño. Formato:
/// nonce (12) + tag (16) + cifrado. Desproteger lanza si la clave no es la del archivo o si
/// el archivo está corrupto.
/// </summary>
public sealed class AlmacenSeguroAes : IAlmacenSeguro
{
    private const int NONCE = 12, TAG = 16;
    private readonly string? _carpeta;
    private byte[]? _clave;

    /// <param name="carpeta">Carpeta de la clave; por defecto la de cuentas.dat.</param>
    public AlmacenSeguroAes(string? carpeta = null) => _carpeta = carpeta;

    public byte[] Proteger(byte[] datos)
    {
        var salida = new byte[NONCE + TAG + datos.Length];
        var nonce = salida.AsSpan(0, NONCE);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Clave(), TAG);
        aes.Encrypt(nonce, datos, salida.AsSpan(NONCE + TAG), salida.AsSpan(NONCE, TAG));
        return salida;
    }

    public byte[] Desproteger(byte[] datosCifrados)
    {
        if (datosCifrados.Length < NONCE + TAG) throw new CryptographicException("archivo cifrado incompleto");
        var plano = new byte[datosCifrados.Length - NONCE - TAG];
        using var aes = new AesGcm(Clave(), TAG);
        aes.Decrypt(datosCifrados.AsSpan(0, NONCE), datosCifrados.AsSpan(NONCE + TAG),
                    datosCifrados.AsSpan(NONCE, TAG), plano);
        return plano;
    }

    private byte[] Clave()
    {
        if (_clave != null) return _clave;
        string carpeta = _carpeta ?? (string.IsNullOrEmpty(AccountStore.DirectorioBase)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VALRELIO", "Phone")
            : AccountStore.DirectorioBase);
        Directory.CreateDirectory(carpeta);
        string ruta = Path.Combine(carpeta, "clave.bin");
        if (!File.Exists(ruta))
        {
            var opciones = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) opciones.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using var f = new FileStream(ruta, opciones);
            f.Write(RandomNumberGenerator.GetBytes(32));
        }
        return _clave = File.ReadAllBytes(ruta);
    }
}
