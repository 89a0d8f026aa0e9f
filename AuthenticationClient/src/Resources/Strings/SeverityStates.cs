namespace AuthenticationClient.Resources.Strings;

/// <summary>
/// Title and body texts of a message banner. The title takes the number of days left as {0}, the
/// body the expiry date as {0}.
/// </summary>
public class SeverityStates
{
    public static readonly SeverityStates ExpiryWarning = new("Your card expires in {0} days", "The certificates on your card are valid until {0:d}. Order a new card in good time.");
    public static readonly SeverityStates Error = new("Something went wrong", "Please try again.");
    public static readonly SeverityStates MessageSent = new("Message sent", "Your message has been sent.");
    public static readonly SeverityStates PincodeVerified = new("Code verified", "Your code has been verified.");

    private readonly string title;
    private readonly string body;

    private SeverityStates(string title, string body)
    {
        this.title = title;
        this.body = body;
    }

    public string GetTitle(int daysToExpire)
    {
        return string.Format(title, daysToExpire);
    }

    public string GetBody(DateTime dateExpired)
    {
        return string.Format(body, dateExpired);
    }
}
