// Stands in for Foundation.NSString, NSUrl and NSDictionary (Microsoft.MacCatalyst): a string, a URL, options.
namespace Foundation;

public class NSString
{
    private readonly string value;

    public NSString(string value)
    {
        this.value = value;
    }

    public override string ToString() => value;
}

public class NSUrl
{
    public NSUrl(string url)
    {
        AbsoluteString = url;
    }

    public string? AbsoluteString { get; }
}

public class NSDictionary
{
}
