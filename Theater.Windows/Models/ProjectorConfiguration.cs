using System.Text.Json.Serialization;

namespace Theater.Windows.Models;

/// <summary>One operator-entered projector on the PJLink port 4352.
/// <see cref="Slot"/> is the stable device number that saved cues point at.
/// <see cref="Password"/> is one optional password per device.</summary>
public sealed class ProjectorConfiguration
{
    public int Slot { get; set; }

    public string Name { get; set; } = "";

    public string Host { get; set; } = "";

    /// <summary>
    /// Defaults to the PJLink port.
    /// </summary>
    public int Port { get; set; } = 4352;

    public string Password { get; set; } = "";

    [JsonIgnore]
    public string ShortName => string.IsNullOrWhiteSpace(Name) ? $"{Slot:000}" : Name[..Math.Min(3, Name.Length)];

    /// <summary>True once a host has been entered.</summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host);

    public override string ToString() => ShortName;
}
