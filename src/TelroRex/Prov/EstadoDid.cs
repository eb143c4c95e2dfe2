namespace TelroRex.Prov;

/// <summary>Estado de la república/región que ofrece DIDs, con el nº de disponibles.</summary>
public sealed class EstadoDid
{
    public string Estado { get; set; } = "";
    public int Disponibles { get; set; }
    /// <summary>
    /// Two spaces before the count; state X with 5 available gives "X  (5)".
    /// </summary>
    public string Etiqueta => $"{Estado}  ({Disponibles})";
}
