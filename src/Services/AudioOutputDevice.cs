namespace DralaFen.App.Services;

/// <summary>
/// Friendly record of one active WASAPI render endpoint, for the master-volume DDL
/// and the OS-default toggle in the file-playback panel.
/// </summary>
public sealed class AudioOutputDevice
{
    /// <summary>COM endpoint ID (e.g. "{0.0.0.00000000}.{guid}"), the handle passed
    /// to the policy-config call and matched against IMMNotificationClient
    /// callbacks.</summary>
    public string Id { get; }

    /// <summary>WASAPI friendly name (e.g. "Scarlett Solo USB", "Realtek Audio", "Headphones (PGM)").</summary>
    public string FriendlyName { get; }

    public AudioOutputDevice(string id, string friendlyName)
    {
        Id = id;
        FriendlyName = friendlyName;
    }

    /// <summary>
    /// Equality and hash use only the Id, so records rebuilt by each refresh compare equal to
    /// earlier ones for the same endpoint.
    /// </summary>
    public override bool Equals(object? obj) => obj is AudioOutputDevice other && other.Id == Id;
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => FriendlyName;
}
