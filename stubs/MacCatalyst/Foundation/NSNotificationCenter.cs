// Stands in for Foundation.NSNotificationCenter and NSNotification (Microsoft.MacCatalyst): observers registered
// by name, sent the notifications the host posts.
using ObjCRuntime;

namespace Foundation;

public class NSNotificationCenter
{
    private readonly List<(NSObject Observer, string Selector, string? Name, NSObject? Sender)> observers = new();

    public static NSNotificationCenter DefaultCenter { get; } = new();

    public void AddObserver(NSObject observer, Selector aSelector, NSString? aName, NSObject? anObject)
    {
        lock (observers)
        {
            observers.Add((observer, aSelector.Name, aName?.ToString(), anObject));
        }
    }

    /// <summary>
    /// Sends the notification to each observer of its name (or of every name) whose sender is the object the runtime
    /// labels so (or any sender).
    /// </summary>
    internal void Post(string name, string senderLabel)
    {
        List<(NSObject Observer, string Selector, string? Name, NSObject? Sender)> matching;
        lock (observers)
        {
            matching = observers.Where(o => (o.Name is null || o.Name == name) && (o.Sender is null || Runtime.GetLabel(o.Sender.Handle) == senderLabel)).ToList();
        }

        foreach (var observer in matching)
        {
            Runtime.SendMessage(observer.Observer, observer.Selector, new NSNotification(name, observer.Sender));
        }
    }
}

public class NSNotification
{
    internal NSNotification(string name, NSObject? sender)
    {
        Name = name;
        Object = sender;
    }

    public string Name { get; }

    public NSObject? Object { get; }
}
