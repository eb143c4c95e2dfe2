using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroRex.Prov;

public interface IAlmacenSeguro
{
    byte[] Proteger(byte[] plano);
    byte[] Desproteger(byte[] cifrado);
}
