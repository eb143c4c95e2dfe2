// Stand-in del SDK de Linphone (API de C#): fábrica, direcciones, credenciales, registro
// y enums, solo con lo que usa el teléfono. Sin audio ni red.
using System.Text.RegularExpressions;

namespace Linphone;

public enum LogLevel { Message, Warning }
public enum MediaEncryption { None, SRTP }
public enum AVPFMode { Default, Disabled }
public enum TransportType { Udp, Tls }
public enum Reason { Declined }
public enum RegistrationState { None, Progress, Ok, Cleared, Failed }

public sealed class Factory
{
    public static Factory Instance { get; } = new();

    public string MspluginsDir { get; set; } = "";
    public string DataDir { get; set; } = "";
    public string ConfigDir { get; set; } = "";
    public string CacheDir { get; set; } = "";

    /// <summary>
    /// This stub ignores all three arguments and returns an empty core, whereas the SDK reads its
    /// settings from the files at configPath and factoryConfigPath.
    /// </summary>
    public Core CreateCore(string configPath, string? factoryConfigPath, IntPtr systemContext) => new();

    /// <summary>
    /// The ha1 argument is dropped in this stub, whereas the SDK keeps it as the credential's
    /// precomputed hash.
    /// </summary>
    public AuthInfo CreateAuthInfo(string username, string userid, string passwd, string? ha1, string realm, string domain)
        => new() { Username = username, Userid = userid, Passwd = passwd, Realm = realm, Domain = domain };

    /// <summary>Parsea sip:usuario@host[:puerto] o sip:host:puerto; null si no se puede.</summary>
    public Address? CreateAddress(string uri)
    {
        // This pattern returns null for any URI that has parameters after a ';' or a display name,
        // although the SDK parses both.
        var m = Regex.Match(uri ?? "", @"^sips?:(?:([^@\s:;]+)@)?([^@\s:;]+)(?::(\d+))?$");
        if (!m.Success) return null;
        return new Address
        {
            Username = m.Groups[1].Success ? m.Groups[1].Value : null,
            Domain = m.Groups[2].Value,
            Port = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0,
        };
    }
}

public sealed class Address
{
    public string? Username { get; set; }
    public string Domain { get; set; } = "";
    public int Port { get; set; }
    public string? DisplayName { get; set; }
    public TransportType Transport { get; set; } = TransportType.Udp;

    public override string ToString()
        => "sip:" + (Username != null ? Username + "@" : "") + Domain + (Port > 0 ? ":" + Port : "");
}

public sealed class AuthInfo
{
    public string Username { get; set; } = "";
    public string Userid { get; set; } = "";
    public string Passwd { get; set; } = "";
    public string Realm { get; set; } = "";
    public string Domain { get; set; } = "";
}

public sealed class AccountParams
{
    public Address? IdentityAddress { get; set; }
    public Address? ServerAddress { get; set; }
    public bool RegisterEnabled { get; set; }
    public Address? MwiServerAddress { get; set; }

    public AccountParams Clone() => (AccountParams)MemberwiseClone();
}

public sealed class Account
{
    private readonly Core _core;

    internal Account(Core core, AccountParams p) { _core = core; Params = p; }

    public AccountParams Params { get; set; }
    public RegistrationState State { get; internal set; }

    /// <summary>Las credenciales del core para la identidad de la cuenta.</summary>
    public AuthInfo? FindAuthInfo() => _core.AuthInfoList.FirstOrDefault(a =>
        a.Username == Params.IdentityAddress?.Username && a.Domain == Params.IdentityAddress?.Domain);
}

public sealed class LoggingService
{
    public static LoggingService Instance { get; } = new();
    public LogLevel LogLevel { get; set; } = LogLevel.Warning;
    public LoggingServiceListener Listener { get; } = new();

    /// <summary>Escribe un mensaje del core al oyente, si el nivel lo deja pasar.</summary>
    internal void Escribir(string mensaje)
    {
        if (LogLevel == LogLevel.Message) Listener.OnLogMessageWritten?.Invoke(this, "linphone", LogLevel.Message, mensaje);
    }
}

public sealed class LoggingServiceListener
{
    public Action<LoggingService, string, LogLevel, string>? OnLogMessageWritten { get; set; }
}
