// Stand-in del SDK de Linphone (API de C#): llamadas, salas de chat, mensajes y avisos de
// mensajes de voz (MWI). Cada operación la resuelve el Core en memoria; sin audio ni red.
namespace Linphone;

public enum CallState
{
    Idle, IncomingReceived, IncomingEarlyMedia, OutgoingInit, OutgoingProgress, OutgoingRinging,
    Connected, StreamsRunning, Pausing, Paused, Resuming, PausedByRemote, Error, End, Released,
}

public enum CallDir { Outgoing, Incoming }

public sealed class CallParams
{
    public Account? Account { get; set; }
    public MediaEncryption MediaEncryption { get; internal set; }
    public PayloadType? UsedAudioPayloadType { get; internal set; }
}

public sealed class Call
{
    private readonly Core _core;

    internal Call(Core core, Account? cuenta, Address remoto)
    {
        _core = core;
        Cuenta = cuenta;
        RemoteAddress = remoto;
    }

    internal Account? Cuenta { get; }
    /// <summary>La otra pata cuando las dos llamadas son de cuentas de este core.</summary>
    internal Call? Par { get; set; }

    public CallDir Dir { get; internal init; }
    public CallState State { get; internal set; } = CallState.Idle;
    public Address RemoteAddress { get; internal set; }
    public CallParams CurrentParams => new()
    {
        Account = Cuenta, MediaEncryption = _core.MediaEncryption, UsedAudioPayloadType = _core.CodecEnUso,
    };

    public void Accept() => _core.Aceptar(this);
    /// <summary>
    /// The reason is ignored here and both legs simply end; the real SDK sends it to the remote
    /// side with the decline.
    /// </summary>
    public void Decline(Reason reason) => _core.Rechazar(this);
    public void RedirectTo(Address destino) => _core.Desviar(this, destino);
    public void Terminate() => _core.Colgar(this);
    public void Pause() => _core.Pausar(this);
    public void Resume() => _core.Reanudar(this);
    public void TransferTo(Address destino) => _core.Transferir(this, destino);
    public void TransferToAnother(Call otra) => _core.TransferirA(this, otra);
    // Sin audio no hay flujo en el que sonar: solo queda el registro, como en el SDK.
    public void SendDtmf(sbyte tecla) => LoggingService.Instance.Escribir("DTMF '" + (char)tecla + "' enviado a " + RemoteAddress.Username);
}

public sealed class ChatRoom
{
    private readonly Core _core;

    internal ChatRoom(Core core, Address peer, Address? local)
    {
        _core = core;
        PeerAddress = peer;
        LocalAddress = local;
    }

    internal Address PeerAddress { get; }
    public Address? LocalAddress { get; }

    public ChatMessage CreateMessageFromUtf8(string texto) => new(this, texto) { FromAddress = LocalAddress };
    internal void Enviar(ChatMessage m) => _core.Entregar(m);
}

public sealed class ChatMessage
{
    internal ChatMessage(ChatRoom sala, string texto) { Sala = sala; Utf8Text = texto; }

    internal ChatRoom Sala { get; }
    public Address? FromAddress { get; internal set; }
    public string Utf8Text { get; }
    public IEnumerable<Content> Contents => new[] { new Content { Utf8Text = Utf8Text } };

    public void Send() => Sala.Enviar(this);
}

public sealed class Content
{
    public string Utf8Text { get; set; } = "";
}

/// <summary>Evento SIP que acompaña a un aviso (NOTIFY).</summary>
public sealed class Event { }

/// <summary>Aviso de mensajes de voz de una cuenta (message-summary).</summary>
public sealed class MessageWaitingIndication
{
    public Address? AccountAddress { get; set; }
    public List<MessageWaitingIndicationSummary> Summaries { get; } = new();
    public bool HasMessageWaiting() => Summaries.Any(s => s.NbNew > 0);
}

public sealed class MessageWaitingIndicationSummary
{
    public int NbNew { get; set; }
}
