namespace AuthenticationClient.Services
{
    public interface ISampleSharedService
    {
        string PublicSimpleProperty { get; set; }

        string PublicExtendedProperty { get; set; }

        string PublicMethod(string input);
    }
}
