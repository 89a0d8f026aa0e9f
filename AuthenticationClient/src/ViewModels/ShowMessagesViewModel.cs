/*
 * Shows a list of user messages one at a time, with backward and forward paging. Shell navigation
 * hands in the active token and the message list through ApplyQueryAttributes. Once the list is
 * set, InitializeAsync resets paging to the first message. The paging commands move a single index
 * between 0 and a maximum that InitializeAsync sets to the last position. Every move refreshes the
 * current message, the two scroll flags and the position text. Closing passes the token serial
 * number and the message list to the helper to save hidden-message hashes, then returns to the
 * root page.
 */
using Common.Helpers;
using Common.Models.Api;
using Common.Services;
using Microsoft.Extensions.Logging;
using Tokens.Models;

namespace AuthenticationClient.ViewModels;

public  partial class ShowMessagesViewModel : BaseViewModel, IQueryAttributable
{
    private readonly IPreferencesService preferencesService;
    private readonly ILogger logger;

    // indexVariables
    private int userMessageIndex;
    /// <summary>
    /// Last valid index, Count - 1. It is set only by InitializeAsync, so that method must have run
    /// on a non-null list before paging.
    /// </summary>
    private int userMessageIndexMax;
    
    // active TokenInfo
    private TokenInfo? activeTokenInfo;
    
    // observable properties 
    [ObservableProperty]
    private List<UserMessage>? userMessages;
    [ObservableProperty]
    private UserMessage? currentUserMessage;
    [ObservableProperty]
    private bool userMessageCanScrollBackward;
    [ObservableProperty]
    private bool userMessageCanScrollForward;
    [ObservableProperty]
    private string? userMessageNavString;

    UserMessageHelper userMessageHelper;
    
    public ShowMessagesViewModel( IPreferencesService preferencesService, ILogger logger, IMenuService menuService) : base(menuService)
    {
        this.preferencesService = preferencesService;
        this.logger = logger;

        this.userMessageHelper = new UserMessageHelper(preferencesService);
        Task.Run(async () => await this.InitializeAsync());
  
    }
    
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.Count == 0)
            return;

        this.activeTokenInfo = query["activeTokenInfo"] as TokenInfo;
        this.UserMessages = query["userMessages"] as List<UserMessage>;
        Task.Run(async () => await this.InitializeAsync());
    }

    [RelayCommand]
    public async Task ShowPreviousMessageAsync()
    {
        // Clamps at 0, so pressing back on the first message keeps it shown and leaves the
        // backward flag false.
        this.userMessageIndex = this.userMessageIndex > 0 ? this.userMessageIndex - 1 : 0;
        this.CurrentUserMessage = this.UserMessages[this.userMessageIndex];
        this.UserMessageCanScrollBackward = this.userMessageIndex > 0;
        this.UserMessageCanScrollForward = this.userMessageIndex < this.userMessageIndexMax;

        this.SetCurrentMessageNumber();
    }

    [RelayCommand]
    public async Task ShowNextMessageAsync()
    {
        // With three messages the maximum is 2. At index 2 the index stays 2 and the forward flag
        // turns false.
        this.userMessageIndex = this.userMessageIndex < this.userMessageIndexMax ? this.userMessageIndex + 1 : this.userMessageIndexMax;
        this.CurrentUserMessage = this.UserMessages[this.userMessageIndex];
        this.UserMessageCanScrollBackward = this.userMessageIndex > 0;
        this.UserMessageCanScrollForward = this.userMessageIndex < this.userMessageIndexMax;

        this.SetCurrentMessageNumber();
    }

    [RelayCommand]
    public async Task CloseAsync()
    {
        await userMessageHelper.SaveHiddenMessageHashesAsync(this.activeTokenInfo.TokenSerialNumber, this.UserMessages);
        await this.NavigatePopToRootAsync();
    }
    
    public async Task InitializeAsync()
    {
        // The constructor runs this before a query has set the messages; the query runs it again.
        if (this.UserMessages == null)
        {
            return;
        }

        this.IsBusy = false;
        this.userMessageIndex = 0;
        this.userMessageIndexMax = this.UserMessages.Count - 1;
        this.CurrentUserMessage = this.UserMessages[this.userMessageIndex];
        this.UserMessageCanScrollBackward = false;
        this.UserMessageCanScrollForward = this.UserMessages.Count > 1;

        this.SetCurrentMessageNumber();
    }

    private void SetCurrentMessageNumber()
    {
        // Shows a one-based position. For example, index 1 of three messages gives "2 / 3".
        this.UserMessageNavString = $"{this.userMessageIndex + 1} / {this.UserMessages.Count}";
    }
    
}
