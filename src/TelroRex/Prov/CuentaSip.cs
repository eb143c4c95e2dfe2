namespace TelroRex.Prov;

/// <summary>
/// Cuenta SIP: nombre, tenant, extensión, secreto, proxy y realm.
/// </summary>
public sealed class CuentaSip
{
    public string Nombre { get; set; } = "";
    public string Tenant { get; set; } = "";
    public string Extension { get; set; } = "";
    public string Secret { get; set; } = "";
    public string Proxy { get; set; } = "";
    public string Realm { get; set; } = "";

    /// <summary>Parte corta del tenant: lo anterior al primer punto, sin espacios.</summary>
    public string TenantCorto()
    {
        // A null Tenant counts as empty, so the result is then empty.
        string s = Tenant ?? "";
        int i = s.IndexOf('.');
        // Trim runs after the cut: " ab .cd" gives "ab"; with no dot the whole tenant is trimmed.
        return (i >= 0 ? s.Substring(0, i) : s).Trim();
    }

}
