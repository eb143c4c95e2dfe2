// =========================================================================
//  AlmacenSeguro
// -------------------------------------------------------------------------
//  AccountStore y MensajesStore delegan el cifrado/descifrado de sus archivos
//  .dat a la implementacion configurada aqui. Los tests pueden llamar a
//  AlmacenSeguro.Configurar(fake) antes de cada test.
// =========================================================================
using System;

namespace TelroRex.Prov;

/// <summary>
/// Cifra/descifra bytes de credenciales del usuario actual.
/// </summary>
public interface IAlmacenSeguro
{
    /// <summary>Cifra <paramref name="datos"/> (devuelve un array nuevo, no muta el original).</summary>
    byte[] Proteger(byte[] datos);

    /// <summary>Descifra <paramref name="datosCifrados"/> (devuelve un array nuevo). Lanza si no descifra (otro usuario, archivo corrupto).</summary>
    byte[] Desproteger(byte[] datosCifrados);
}

/// <summary>
/// API estatica del almacén. El caller hace <c>AlmacenSeguro.Actual</c> y delega
/// Protect/Unprotect a la implementacion inyectada.
/// </summary>
public static class AlmacenSeguro
{
    /// <summary>
    /// Null until Configurar runs, and Actual throws while it is null. Configurar rejects null, so
    /// once set it can be replaced (tests do so before each test) but never cleared.
    /// </summary>
    private static IAlmacenSeguro? _actual;

    /// <summary>Implementación con la que AccountStore/MensajesStore cifran/descifran. Hay que llamar a <see cref="Configurar"/> al arrancar la app.</summary>
    public static IAlmacenSeguro Actual =>
        _actual ?? throw new InvalidOperationException(
            "AlmacenSeguro no configurado. Llama a AlmacenSeguro.Configurar() al arrancar la aplicacion, antes de usar AccountStore o MensajesStore.");

    /// <summary>
    /// Reemplaza la implementacion activa. Hay que llamarlo al arrancar la aplicacion
    /// y en los tests antes de invocar AccountStore/MensajesStore.
    /// </summary>
    public static void Configurar(IAlmacenSeguro impl) => _actual = impl ?? throw new ArgumentNullException(nameof(impl));

    /// <summary>True/false para detectar si el almacen se inicializo.</summary>
    public static bool Configurado => _actual is not null;
}
