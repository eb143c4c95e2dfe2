// Stand-in del SDK de Linphone (API de C#): el Core en memoria. Guarda cuentas, credenciales
// y llamadas, y las hace avanzar en Iterate() llamando a su Listener como el SDK. Una llamada
// o un mensaje a la extensión de otra cuenta del mismo Core le llega a esa cuenta; cualquier
// otro destino contesta solo. Sin audio ni red.
namespace Linphone;

public sealed class CoreListener
{
    public Action<Core, Account, RegistrationState, string>? OnAccountRegistrationStateChanged { get; set; }
    public Action<Core, Call, CallState, string>? OnCallStateChanged { get; set; }
    public Action<Core, ChatRoom, ChatMessage>? OnMessageReceived { get; set; }
    public Action<Core, Event?, MessageWaitingIndication>? OnMessageWaitingIndicationChanged { get; set; }
}

/// <summary>
/// In this stub SetInt stores nothing and the value cannot be read back, whereas the Linphone SDK
/// writes it into the core's configuration, where the core's audio, SIP and network settings are
/// taken from.
/// </summary>
public sealed class Config
{
    /// <summary>Ajustes de audio, SIP y red: sin audio ni red no hay nada que los lea.</summary>
    public void SetInt(string section, string key, int value) { }
}

public sealed class NatPolicy
{
    public string StunServer { get; set; } = "";
    public bool StunEnabled { get; set; }
    public bool IceEnabled { get; set; }
}

public sealed class Transports
{
    public int UdpPort { get; set; } = 5060;
    public int TcpPort { get; set; } = 5060;
    public int TlsPort { get; set; }
}

public sealed class PayloadType
{
    private bool _activo = true;
    internal PayloadType(string mime, int reloj) { MimeType = mime; ClockRate = reloj; }
    public string MimeType { get; }
    public int ClockRate { get; }
    public void Enable(bool activo) => _activo = activo;
    public bool Enabled() => _activo;
}

public sealed class Core
{
    private readonly List<Account> _cuentas = new();
    private readonly List<AuthInfo> _auth = new();
    private readonly List<Call> _llamadas = new();
    private readonly HashSet<Account> _porRegistrar = new();
    private readonly Queue<Action> _pendientes = new();
    private readonly List<PayloadType> _codecs = new()
    {
        new("opus", 48000), new("G722", 8000), new("G729", 8000), new("PCMU", 8000), new("PCMA", 8000),
    };
    private bool _red = true;

    public CoreListener Listener { get; } = new();
    public Config Config { get; } = new();
    public bool Ipv6Enabled { get; set; }
    public MediaEncryption MediaEncryption { get; set; }
    public bool MediaEncryptionMandatory { get; set; }
    public AVPFMode AvpfMode { get; set; }
    public NatPolicy? NatPolicy { get; set; }
    public Transports Transports { get; set; } = new();
    public bool VideoCaptureEnabled { get; set; }
    public bool VideoDisplayEnabled { get; set; }
    public string RootCa { get; set; } = "";
    public bool MicEnabled
    {
        get => _mic;
        set { if (_mic != value) LoggingService.Instance.Escribir("microfono " + (value ? "activado" : "silenciado")); _mic = value; }
    }
    private bool _mic = true;
    /// <summary>
    /// This stub always returns null here and for PlaybackDevice, whereas the SDK returns the name
    /// of the sound device the core has selected.
    /// </summary>
    public string? CaptureDevice => null;   // sin audio
    public string? PlaybackDevice => null;
    public IEnumerable<PayloadType> AudioPayloadTypes => _codecs;

    public IEnumerable<Account> AccountList => _cuentas.ToArray();
    public Account? DefaultAccount { get; set; }
    public IEnumerable<AuthInfo> AuthInfoList => _auth.ToArray();

    public IEnumerable<Call> Calls => _llamadas.ToArray();
    public int CallsNb => _llamadas.Count;
    /// <summary>La que pide atención: la entrante que suena o, si no hay, la primera que no está en espera por este lado.</summary>
    public Call? CurrentCall => _llamadas.FirstOrDefault(c => c.State == CallState.IncomingReceived)
        ?? _llamadas.FirstOrDefault(c => c.State is not (CallState.Paused or CallState.Pausing));
    public bool IsInConference { get; private set; }

    /// <summary>Al volver la red (false → true) las cuentas se registran de nuevo.</summary>
    public bool NetworkReachable
    {
        get => _red;
        set { if (value && !_red) RefreshRegisters(); _red = value; }
    }

    public void SetUserAgent(string nombre, string version) { }   // sin red: no viaja en ningún mensaje
    public NatPolicy CreateNatPolicy() => new();
    /// <summary>
    /// Start does nothing in this stub, whereas the SDK's Start brings the core up; here Iterate
    /// registers accounts and moves calls on whether or not Start was called.
    /// </summary>
    public void Start() { }
    public void Stop() => TerminateAllCalls();

    /// <summary>Ejecuta lo que quedó pendiente antes de esta vuelta; lo que eso encole espera a la siguiente.</summary>
    public void Iterate()
    {
        foreach (var a in _porRegistrar.ToArray())
        {
            _porRegistrar.Remove(a);
            if (!_cuentas.Contains(a)) continue;
            if (a.Params.RegisterEnabled)
            {
                Registro(a, RegistrationState.Progress, "Registration in progress");
                Registro(a, RegistrationState.Ok, "Registration successful");
            }
            else if (a.State is RegistrationState.Ok or RegistrationState.Progress)
                Registro(a, RegistrationState.Cleared, "Unregistration done");
        }
        for (int n = _pendientes.Count; n > 0; n--) _pendientes.Dequeue()();
    }

    private void Luego(Action a) => _pendientes.Enqueue(a);

    // ---- cuentas y credenciales ----

    public void AddAuthInfo(AuthInfo info) => _auth.Add(info);
    public void RemoveAuthInfo(AuthInfo info) => _auth.Remove(info);
    public void ClearAllAuthInfo() => _auth.Clear();
    public AccountParams CreateAccountParams() => new();
    public Account CreateAccount(AccountParams p) => new(this, p);

    public void AddAccount(Account a)
    {
        _cuentas.Add(a);
        _porRegistrar.Add(a);
    }

    public void RemoveAccount(Account a)
    {
        if (!_cuentas.Remove(a)) return;
        _porRegistrar.Remove(a);
        if (DefaultAccount == a) DefaultAccount = null;
        if (a.State is RegistrationState.Ok or RegistrationState.Progress)
            Luego(() => Registro(a, RegistrationState.Cleared, "Unregistration done"));
    }

    public void ClearAccounts()
    {
        foreach (var a in _cuentas.ToArray()) RemoveAccount(a);
    }

    public void RefreshRegisters() => _porRegistrar.UnionWith(_cuentas);

    private void Registro(Account a, RegistrationState estado, string mensaje)
    {
        a.State = estado;
        Listener.OnAccountRegistrationStateChanged?.Invoke(this, a, estado, mensaje);
    }

    private Account? CuentaDe(string? extension, Account? salvo)
        => _cuentas.FirstOrDefault(a => a != salvo && extension != null && a.Params.IdentityAddress?.Username == extension);

    // ---- llamadas ----

    public CallParams CreateCallParams(Call? call) => new();

    public Call InviteAddress(Address destino) => InviteAddressWithParams(destino, CreateCallParams(null));

    public Call InviteAddressWithParams(Address destino, CallParams p)
    {
        var llamada = new Call(this, p.Account ?? DefaultAccount, destino);
        _llamadas.Add(llamada);
        Cambiar(llamada, CallState.OutgoingInit, "Starting outgoing call");
        Luego(() => Enrutar(llamada));
        return llamada;
    }

    /// <summary>La saliente suena en su destino: otra cuenta del core, o contesta sola en la siguiente vuelta.</summary>
    private void Enrutar(Call saliente)
    {
        if (!_llamadas.Contains(saliente)) return;
        Cambiar(saliente, CallState.OutgoingProgress, "Outgoing call in progress");
        Cambiar(saliente, CallState.OutgoingRinging, "Remote ringing");
        var cuenta = CuentaDe(saliente.RemoteAddress.Username, saliente.Cuenta);
        if (cuenta == null) { Luego(() => Conectar(saliente)); return; }
        var origen = saliente.Cuenta?.Params.IdentityAddress ?? new Address { Username = "anonymous", Domain = "anonymous.invalid" };
        var entrante = new Call(this, cuenta, origen) { Par = saliente, Dir = CallDir.Incoming };
        saliente.Par = entrante;
        _llamadas.Add(entrante);
        Cambiar(entrante, CallState.IncomingReceived, "Incoming call");
    }

    private void Conectar(Call c)
    {
        if (!_llamadas.Contains(c)) return;
        Cambiar(c, CallState.Connected, "Connected");
        Cambiar(c, CallState.StreamsRunning, "Streams running");
    }

    internal void Cambiar(Call c, CallState estado, string mensaje)
    {
        c.State = estado;
        Listener.OnCallStateChanged?.Invoke(this, c, estado, mensaje);
    }

    private void Cerrar(Call? c, CallState fin, string mensaje)
    {
        if (c == null || !_llamadas.Remove(c)) return;
        c.Par = null;
        Cambiar(c, fin, mensaje);
        Cambiar(c, CallState.Released, "Call released");
        if (_llamadas.Count == 0) IsInConference = false;
    }

    internal void Aceptar(Call c)
    {
        if (c.State != CallState.IncomingReceived) return;
        Luego(() => { Conectar(c); if (c.Par != null) Conectar(c.Par); });
    }

    internal void Colgar(Call c)
    {
        var par = c.Par;
        Cerrar(c, CallState.End, "Call terminated");
        Cerrar(par, CallState.End, "Call terminated by remote");
    }

    internal void Rechazar(Call c)
    {
        var par = c.Par;
        Cerrar(c, CallState.End, "Call declined");
        Cerrar(par, CallState.Error, "Declined");
    }

    /// <summary>302: la pata entrante termina y quien llamaba sigue hacia el nuevo destino.</summary>
    internal void Desviar(Call c, Address destino)
    {
        var llamante = c.Par;
        Cerrar(c, CallState.End, "Call redirected");
        if (llamante == null) return;
        llamante.RemoteAddress = destino;
        Luego(() => Enrutar(llamante));
    }

    internal void Pausar(Call c)
    {
        Cambiar(c, CallState.Pausing, "Pausing call");
        Luego(() =>
        {
            if (!_llamadas.Contains(c)) return;
            Cambiar(c, CallState.Paused, "Call paused");
            if (c.Par != null) Cambiar(c.Par, CallState.PausedByRemote, "Call paused by remote");
        });
    }

    internal void Reanudar(Call c)
    {
        Cambiar(c, CallState.Resuming, "Resuming");
        Luego(() =>
        {
            if (!_llamadas.Contains(c)) return;
            Cambiar(c, CallState.StreamsRunning, "Streams running");
            if (c.Par?.State == CallState.PausedByRemote) Cambiar(c.Par, CallState.StreamsRunning, "Streams running");
        });
    }

    /// <summary>Transferencia ciega: la llamada termina y el otro lado (si es de este core) llama al destino.</summary>
    internal void Transferir(Call c, Address destino)
    {
        var par = c.Par;
        Colgar(c);
        if (par?.Cuenta != null) InviteAddressWithParams(destino, new CallParams { Account = par.Cuenta });
    }

    /// <summary>Transferencia asistida: las dos llamadas locales terminan y sus otros lados quedan juntos.</summary>
    internal void TransferirA(Call c, Call otra)
    {
        Call? a = c.Par, b = otra.Par;
        Cerrar(c, CallState.End, "Call transferred");
        Cerrar(otra, CallState.End, "Call transferred");
        if (a != null) { a.Par = b; a.RemoteAddress = otra.RemoteAddress; }
        if (b != null) { b.Par = a; b.RemoteAddress = c.RemoteAddress; }
        foreach (var x in new[] { a, b })
            if (x?.State == CallState.PausedByRemote) Cambiar(x, CallState.StreamsRunning, "Streams running");
    }

    public void TerminateAllCalls()
    {
        foreach (var c in _llamadas.ToArray()) Colgar(c);
    }

    /// <summary>
    /// This method and EnterConference only set IsInConference to whether any call exists; unlike
    /// the SDK, no conference is built, no call changes state and the listener is not told
    /// anything.
    /// </summary>
    public void AddAllToConference() => IsInConference = _llamadas.Count > 0;
    public void EnterConference() => IsInConference = _llamadas.Count > 0;

    internal PayloadType? CodecEnUso => _codecs.FirstOrDefault(p => p.Enabled());

    // ---- mensajes ----

    public ChatRoom GetChatRoom(Address destino) => GetChatRoom(destino, DefaultAccount?.Params.IdentityAddress);
    public ChatRoom GetChatRoom(Address destino, Address? local) => new(this, destino, local);

    /// <summary>El mensaje llega en la siguiente vuelta a la cuenta de este core con esa extensión.</summary>
    internal void Entregar(ChatMessage m)
    {
        Luego(() =>
        {
            var cuenta = CuentaDe(m.Sala.PeerAddress.Username, CuentaDe(m.FromAddress?.Username, null));
            if (cuenta == null) return;
            var sala = new ChatRoom(this, m.FromAddress ?? m.Sala.PeerAddress, cuenta.Params.IdentityAddress);
            Listener.OnMessageReceived?.Invoke(this, sala, new ChatMessage(sala, m.Utf8Text) { FromAddress = m.FromAddress });
        });
    }
}
