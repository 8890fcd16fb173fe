/*
 * Plain data holders for an activation and connect exchange: a code step with expiry and a poll
 * interval defaulting to 3 seconds, a status-and-key check result, an issued key or its error, and
 * a connect reply with success, error and room.
 */
namespace BelreLio.Kit.Core;

/// <summary>One step of an activation handshake: code, device, expiry and poll interval.</summary>
public sealed class Activation
{
    public string Code;
    public string Device;
    public string? Error;
    public int ExpiresIn;
    public int IntervalSec = 3;
}

/// <summary>The result of a key check: its status and the key.</summary>
public sealed class ActivationState
{
    public ActivationStatus Status;
    public string Key;
}

/// <summary>A key, or the error that kept one from being issued.</summary>
public sealed class ActivationOutcome
{
    public string? Key;
    public string? Error;
}

/// <summary>A connect reply: whether it succeeded, an error, and the room. Pure data.</summary>
public sealed class ConnectResult
{
    public bool Ok;
    public string? Error;
    public string? Room;
}
