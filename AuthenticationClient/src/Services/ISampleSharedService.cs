/*
 * Marker interface for the shared sample service; it declares no members.
 */
namespace AuthenticationClient.Services
{
    public interface ISampleSharedService
    {
    }
}
