using Common.Services;
using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Tokens.Implementations;
using Tokens.Models;

namespace Tokens.Services;

/// <summary>
/// Loads the PKCS#11 libraries named by the settings and polls them for cards. Each card's slot holds
/// its Authentication PIN. A library is reloaded on each poll while no PIN is logged in, because some
/// libraries (SoftHSM) only see tokens made by another process after a reload; the tokens handed out
/// are kept by serial number and rebound to the reloaded slots.
/// </summary>
public class CardManagementService : ICardManagementService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly ILocalConfigurationService localConfigurationService;
    private readonly ILogger logger;
    private readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
    private readonly object syncRoot = new object();
    private readonly Dictionary<string, IPkcs11Library> libraries = new Dictionary<string, IPkcs11Library>();
    private readonly Dictionary<string, Pkcs11Token> tokensBySerialNumber = new Dictionary<string, Pkcs11Token>();
    private List<IToken> availableTokens = new List<IToken>();
    private string lastPolledSerialNumbers = string.Empty;
    private Timer? pollTimer;

    public CardManagementService(ILocalConfigurationService localConfigurationService, ILogger logger)
    {
        this.localConfigurationService = localConfigurationService;
        this.logger = logger;
    }

    public bool IsInitialized { get; private set; }

    public event EventHandler TokensChanged;

    public void Initialize()
    {
        lock (syncRoot)
        {
            LoadLibraries(localConfigurationService.Pkcs11LibraryPaths ?? new List<string>());
            IsInitialized = libraries.Count > 0;

            if (!IsInitialized)
            {
                logger.LogError("No PKCS#11 library could be loaded");
                return;
            }

            ReadTokens(false);
            lastPolledSerialNumbers = GetSerialNumbers();
            pollTimer = new Timer(_ => Poll(), null, PollInterval, Timeout.InfiniteTimeSpan);
        }
    }

    public List<IToken> GetAvailableTokens(bool refresh)
    {
        lock (syncRoot)
        {
            return refresh ? ReadTokens(false) : new List<IToken>(availableTokens);
        }
    }

    public List<ReaderInfo> GetAvailableReaders(bool tokenPresent)
    {
        lock (syncRoot)
        {
            var readers = new List<ReaderInfo>();

            foreach (IPkcs11Library library in libraries.Values)
            {
                foreach (ISlot slot in library.GetSlotList(tokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent))
                {
                    readers.Add(new ReaderInfo { Name = slot.GetSlotInfo().SlotDescription });
                }
            }

            return readers;
        }
    }

    private void LoadLibraries(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            try
            {
                libraries[path] = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, path, AppType.MultiThreaded);
                logger.LogTrace("Loaded PKCS#11 library {path}", path);
            }
            catch (Exception ex)
            {
                logger.LogWarning("Could not load PKCS#11 library {path}: {exceptionMessage}", path, ex.Message);
            }
        }
    }

    /// <summary>
    /// Reloads the libraries that have loaded before.
    /// </summary>
    private void ReloadLibraries()
    {
        List<string> paths = libraries.Keys.ToList();

        foreach (string path in paths)
        {
            libraries[path].Dispose();
            libraries.Remove(path);
        }

        LoadLibraries(paths);
    }

    /// <summary>
    /// Reads the cards present. A card seen before keeps its token, which is rebound when the library
    /// was reloaded or the card sits in another slot.
    /// </summary>
    private List<IToken> ReadTokens(bool reloaded)
    {
        var slotsBySerialNumber = new Dictionary<string, Dictionary<PinType, ISlot>>();

        foreach (IPkcs11Library library in libraries.Values)
        {
            foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
            {
                ITokenInfo tokenInfo;

                try
                {
                    tokenInfo = slot.GetTokenInfo();
                }
                catch (Pkcs11Exception ex)
                {
                    // The card was removed after the slot list was read.
                    logger.LogDebug("Skipping slot {slotId}: {result}", slot.SlotId, ex.RV);
                    continue;
                }

                // SoftHSM always offers one empty, uninitialized token.
                if (tokenInfo.TokenFlags.TokenInitialized)
                {
                    slotsBySerialNumber.TryAdd(tokenInfo.SerialNumber, new Dictionary<PinType, ISlot> { [PinType.Authentication] = slot });
                }
            }
        }

        foreach (string serialNumber in tokensBySerialNumber.Keys.Except(slotsBySerialNumber.Keys).ToList())
        {
            tokensBySerialNumber.Remove(serialNumber);
        }

        var tokens = new List<IToken>();

        foreach (var (serialNumber, slots) in slotsBySerialNumber)
        {
            if (!tokensBySerialNumber.TryGetValue(serialNumber, out Pkcs11Token? token))
            {
                token = new Pkcs11Token(serialNumber, slots, syncRoot);
                tokensBySerialNumber[serialNumber] = token;
            }
            else if (reloaded || token.GetTokenSlots()[PinType.Authentication].SlotId != slots[PinType.Authentication].SlotId)
            {
                token.Rebind(slots);
            }

            tokens.Add(token);
        }

        availableTokens = tokens;
        return tokens;
    }

    private string GetSerialNumbers()
    {
        return string.Join(",", availableTokens.Select(token => token.GetSerialNumber()).Order());
    }

    /// <summary>
    /// Runs on a timer thread and raises TokensChanged there when the set of cards has changed.
    /// </summary>
    private void Poll()
    {
        try
        {
            bool changed;

            lock (syncRoot)
            {
                // A reload ends every session and so every login.
                bool reload = tokensBySerialNumber.Values.All(token => !token.IsLoggedIn);
                if (reload)
                {
                    ReloadLibraries();
                }

                ReadTokens(reload);

                string serialNumbers = GetSerialNumbers();
                changed = serialNumbers != lastPolledSerialNumbers;
                lastPolledSerialNumbers = serialNumbers;
            }

            if (changed)
            {
                logger.LogDebug("Cards changed, raising TokensChanged");
                TokensChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Polling for cards failed");
        }
        finally
        {
            pollTimer?.Change(PollInterval, Timeout.InfiniteTimeSpan);
        }
    }
}
