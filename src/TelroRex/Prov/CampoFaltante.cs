namespace TelroRex.Prov;

/// <summary>
/// Dato de identificación que falta por completar en el perfil del cliente: campo técnico
/// (email, name, vat, …) y su etiqueta legible.
/// </summary>
public sealed class CampoFaltante
{
    /// <summary>
    /// Both default to empty strings, so an unset field is never null.
    /// </summary>
    public string Campo { get; set; } = "";
    public string Etiqueta { get; set; } = "";
}
