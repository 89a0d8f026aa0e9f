namespace AuthenticationClient.Services
{
    /// <summary>
    /// The application's icon in the system tray, and showing or hiding the application.
    /// </summary>
    public interface ITrayService
    {
        Action? ClickHandler { get; set; }

        void Initialize();

        void ShowApplication();

        void HideApplication();
    }
}
