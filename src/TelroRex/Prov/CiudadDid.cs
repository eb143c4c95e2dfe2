namespace TelroRex.Prov;

/// <summary>Ciudad (lugar) de un estado, con su nº de DIDs disponibles.</summary>
public sealed class CiudadDid
{
    public string Ciudad { get; set; } = "";
    public int Disponibles { get; set; }
    /// <summary>
    /// Two spaces before the count; city X with 12 available gives "X  (12)".
    /// </summary>
    public string Etiqueta => $"{Ciudad}  ({Disponibles})";
}
