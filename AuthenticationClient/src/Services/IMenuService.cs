namespace AuthenticationClient.Services
{
    /// <summary>
    /// The menu bar of the page on screen.
    /// </summary>
    public interface IMenuService
    {
        Task InitializeMenuAsync(ContentPage contentPage);
    }
}
