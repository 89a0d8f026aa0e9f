/*
 * Shows the certificates held on the currently selected token and announces when the user picks a
 * different token. Navigation supplies the active token and the list of connected tokens through
 * ApplyQueryAttributes. InitializeAsync then runs, from that method and again whenever
 * ActiveTokenInfo changes. It broadcasts AppActiveTokenChangedMessage only when the active token
 * differs from previousToken. It then flattens the token's certificates into one CredentialInfo
 * list for the view. previousToken is the shared state that separates a navigation-supplied token
 * from a user's choice.
 */
using System.Collections.Generic;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Tokens.Models;
using AuthenticationClient.Services;
using Common.Services;
using Common.Models;
using AuthenticationClient.Models;
using Common.Helpers;
using CommunityToolkit.Mvvm.Messaging;
using AuthenticationClient.Helpers.Messages;
using App = Microsoft.Maui.Controls.Application;

namespace AuthenticationClient.ViewModels;

public partial class ActiveJalvetorViewModel : BaseViewModel, IQueryAttributable
{
    private readonly ILocalConfigurationService localConfigurationService;
    private readonly ILogger logger;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTokenChanged))]
    public TokenInfo activeTokenInfo;

    [ObservableProperty]
    private List<CredentialInfo> tokenContent;

    [ObservableProperty]
    private List<TokenInfo> connectedTokens;

    /// <summary>
    /// The object casts force a reference comparison. It is true only when a token is selected and
    /// it is not the same instance recorded in previousToken.
    /// </summary>
    public bool HasTokenChanged => (object)ActiveTokenInfo != null && (object)ActiveTokenInfo != previousToken;

    private TokenInfo previousToken;

    public ActiveJalvetorViewModel(ILocalConfigurationService localConfigurationService, ILogger logger, IMenuService menuService) : base(menuService)
    {
        this.localConfigurationService = localConfigurationService;
        this.logger = logger;

		// The call is not awaited. With no token set yet, HasTokenChanged is false and no list is
		// built, so this first run does nothing.
		Task.Run(async () => await InitializeAsync());
    }

	private async void ProcessTokenChanged(TokenInfo selectedToken)
	{
		this.logger.LogDebug("AppActiveTokenChangedMessage: ActiveToken changed");

		// Any recipient registered for AppActiveTokenChangedMessage receives the newly selected
		// token.
		WeakReferenceMessenger.Default.Send(new AppActiveTokenChangedMessage(selectedToken));
	}

	// Choosing another card in the dropdown sends the change and lists that card's certificates.
	partial void OnActiveTokenInfoChanged(TokenInfo value) => _ = InitializeAsync();

	public async void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.Count != 0)
        {
            // Both keys must be present once the query is non-empty, or the indexer throws
            // KeyNotFoundException.
            // Set first, so that setting ActiveTokenInfo is not taken for a choice in the dropdown.
            previousToken = query["activeTokenInfo"] as TokenInfo;
            this.ActiveTokenInfo = query["activeTokenInfo"] as TokenInfo;
            this.ConnectedTokens = query["connectedTokens"] as List<TokenInfo>;

            previousToken = activeTokenInfo;

            // Clearing the dictionary stops the same parameters from being applied again if it is
            // passed back in.
            query.Clear();
        }

		// This runs even for an empty query, so the list is rebuilt for whatever token is current.
		// After a non-empty query, InitializeAsync has already been started once by the
		// ActiveTokenInfo setter.
		_ = Task.Run(async () => await InitializeAsync());
	}

	public async Task InitializeAsync()
    {
		if (this.HasTokenChanged)
		{
			this.ProcessTokenChanged(this.ActiveTokenInfo);
		}

		if (activeTokenInfo != null)
        {
            // A fresh list is filled and then replaces the old one, so the view is notified once,
            // with the items in.
            var tokenContent = new List<CredentialInfo>();

            // Each entry holds a list of certificates, and every list is merged into a single flat
            // list.
            foreach (var pinCertList in activeTokenInfo.Certificates)
            {
                foreach (var certificate in pinCertList.Value)
                {
                    CertificateStatus? status = null;
                    // Statuses are keyed by the lowercased thumbprint, so a thumbprint "AB12" is
                    // looked up as "ab12". Status stays null when the token has no statuses or no
                    // entry matches.
                    activeTokenInfo.CertificateStatuses?.TryGetValue(certificate.Thumbprint.ToLower(), out status);

                    tokenContent.Add(new CredentialInfo
                    {
                        SubjectName = CertificateHelper.GetCommonName(certificate),
                        IssuerName = CertificateHelper.GetCommonNameAndIssuer(certificate).Item2,
                        PersonIdentifier = CertificateHelper.GetPersonIdentifier(certificate),
                        Organisation = CertificateHelper.GetOrganizationName(certificate),
                        CreatedDate = certificate.NotBefore,
                        ExpireDate = certificate.NotAfter,
                        Status = status,
                        Certificate = certificate
                    });
                }
            }

            TokenContent = tokenContent;
        }
    }
}
