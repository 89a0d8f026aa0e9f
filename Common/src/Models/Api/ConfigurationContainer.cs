namespace Common.Models.Api;

/// <summary>
/// Reply of the configuration call. The members carry the wire names as they are: config is the
/// signed JWT, empty when the sent hash is current.
/// </summary>
public class ConfigurationContainer {
    public string? config { get; set; }

    public string hash { get; set; } = string.Empty;
}
