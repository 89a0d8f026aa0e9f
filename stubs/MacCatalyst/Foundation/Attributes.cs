// Stands in for Foundation.RegisterAttribute and Foundation.ExportAttribute (Microsoft.MacCatalyst): the Objective-C
// name of a managed class, and the selector a managed method answers.
namespace Foundation;

[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute : Attribute
{
    public RegisterAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(string selector)
    {
        Selector = selector;
    }

    public string Selector { get; }
}
