namespace AuthenticationClient.Models;

/// <summary>
/// Query parameters handed to Shell navigation and read back in ApplyQueryAttributes by key.
/// </summary>
public class NavigationParameters
{
    private readonly Dictionary<string, object> parameters = new();

    public NavigationParameters(string key, object? value)
    {
        AddParameter(key, value);
    }

    /// <summary>
    /// A key added twice keeps the last value.
    /// </summary>
    public void AddParameter(string key, object? value)
    {
        parameters[key] = value;
    }

    public IDictionary<string, object> GetParameters()
    {
        return parameters;
    }
}
