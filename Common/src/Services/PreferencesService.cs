/*
 * Persists app settings as key/value entries in the platform Preferences store and reads them back
 * with fallbacks. Plain strings and booleans are stored directly. Tuples, lists, dictionaries and
 * sets are stored as JSON text. TimeSpan and DateTime values are stored as text and parsed on
 * read. Most implemented accessors wrap one Preferences call in a try/catch that logs through
 * logException and returns false or a default value instead of throwing. Nothing is cached in the
 * instance, so every read reflects the store's current contents; InitAsync clears the hidden
 * message hashes on the app's first launch ever.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Common.Constants;
using Common.Cryptography;
using Common.Models;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.Logging;

namespace Common.Services
{
    /// <summary>
    /// Besides the logger, the only instance state is the first-run flag; every value is read from
    /// and written to Preferences on each call, so separate instances see the same data.
    /// </summary>
    public class PreferencesService : IPreferencesService
    {
        private class CertStorage
        {
            [JsonPropertyName("cert")]
            public string? Certificate;

            [JsonPropertyName("signcount")]
            public uint SignCount;

            public CertStorage(string? cert, uint signCount)
            {
                Certificate = cert;
                SignCount = signCount;
            }

            public string ToJson() => JsonSerializer.Serialize(this);

            public static CertStorage? FromJson(string json) => JsonSerializer.Deserialize(json, typeof(CertStorage)) as CertStorage;
        }

        /// <summary>
        /// Each string is the Preferences key under which one setting is stored; renaming a key
        /// leaves values saved under the old name unreachable by these accessors.
        /// </summary>
        private const string Credentials = "credentials";
        private const string MetaData = "metaData";
        private const string ConfigHashValue = "configHash";
        private const string SignatureValue = "configSignature";
        private const string PinCodeLength = "pinCodeLengths"; 
        private const string TrustedCertificates = "trustedCerts";
        private const string TrustedServers = "trustedServers";
        private const string CertExpirationNotice = "certExpirationNotice";
        private const string FailedPinCodeAttempts = "failedPinCodeAttempts";
        private const string ClientSecretValue = "clientSecret";
        private const string AppInstanceIdValue = "appInstanceId";
        private const string AuthSecretPrivateValue = "authSecretPrivate";
        private const string BiometricAuthSecretPrivateValue = "bioAuthSecretPrivate";
        private const string HiddenMessageHashesKey = "hiddenMessageHashesKey";
        private const string InstanceIdValue = "instanceId";
        private const string ConfigExpirationTimespan = "configExpirationTimespan";
        private const string ConfigLastRetrievalDatetime = "configLastRetrievalDatetime";
        private const string BiometricsActivationStatus = "biometricsActive";
        private const string BiometricsStateHash = "biometricsState";
        private const string MenuEnvironmentSwitcher = "menuEnvSwitcher";
        private const string ActiveEnvironment = "activeEnvironment";
        private const string DebugMode = "debugMode";
        private const string TokenHiddenMessageHashesKey = "tokenHiddenMessagesHashesKey";
        private const string HiddenExpiringTokenIdsKey = "hiddenExpiringTokenIdsKey";

        /// <summary>
        /// Receives every error reported through logException.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Keeps InitAsync from clearing the hidden message hashes more than once per instance
        /// during the first launch.
        /// </summary>
        private bool isFirstRunHandled = false;

        public PreferencesService(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Runs synchronously apart from the awaited removal. On the app's first launch ever it
        /// deletes any hidden message hashes, so a fresh install starts with an empty set; on later
        /// launches it does nothing.
        /// </summary>
        public async Task InitAsync()
        {
            // IsFirstLaunchEver stays true for the whole first session, so without the flag every
            // repeated InitAsync call in that session would clear hashes stored since the previous
            // call.
            if (VersionTracking.IsFirstLaunchEver && !isFirstRunHandled)
            {
                // The returned success flag is ignored; a failed removal is already logged inside
                // RemoveHiddenMessageHashesAsync and the flag is still set.
                await RemoveHiddenMessageHashesAsync();
                isFirstRunHandled = true;
            }
        }

        public async Task<string?> RetrieveCertificateAsync()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        /// <summary>
        /// Shared error sink for the accessors: writes a fixed service-level line, then the
        /// caller's description together with the exception.
        /// </summary>
        private void logException(string description, Exception exception)
        {
            // An OutOfMemoryException is dropped without logging; the calling accessor still
            // returns its fallback value.
            if (exception is OutOfMemoryException)
            {
                return;
            }

            this.logger.LogError("Exception occurred in PreferencesService");
            this.logger.LogError(exception, description);
        }

        public async Task<bool> StoreCertificateAsync(string certificate, uint signCount = 0)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<bool> RemoveCertificateAsync(bool keepKeyPair = false)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<CertMetaData> GetCertMetaDataAsync()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<bool> StoreCertMetaData(CertMetaData metaData)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<bool> EnsureCertficateAsync()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<string> GetCredentialIdAsync()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<uint> GetCredentialNextSignatureCount()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        /// <summary>
        /// Returns null when the key was never set or when reading fails, so callers cannot tell
        /// those two cases apart.
        /// </summary>
        public async Task<string?> GetConfigurationHashAsync()
        {
            string? hashValue = null;

            try
            {
                hashValue = Preferences.Get(ConfigHashValue, null);
            }
            catch (Exception ex)
            {
                logException("Can't get ConfigurationHash from Preferences", ex);
            }

            return hashValue;
        }

        /// <summary>
        /// Like the other setters here, it reports failure as false and logs the error rather than
        /// throwing.
        /// </summary>
        public async Task<bool> SetConfigurationHashAsync(string hashValue)
        {
            try
            {
                Preferences.Set(ConfigHashValue, hashValue);

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save ConfigurationHash to Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Returns (0, 0) whenever no valid JSON is stored, because the tuple starts at zero and
        /// only a successful deserialize replaces it.
        /// </summary>
        public async Task<(ushort minPinLength, ushort maxPinLength)> GetPinCodeLengthsAsync()
        {
            (ushort minPinLength, ushort maxPinLength) pinCodeLengths = new(0,0);

            try
            {
                // With no stored value the default is an empty string, which is not valid JSON.
                // Deserialize then throws, the catch logs it, and the result stays (0, 0).
                var pinCodeLengthsJsonValue = Preferences.Get(PinCodeLength, string.Empty);
                if (pinCodeLengthsJsonValue != null)
                {
                    // ValueTuple exposes Item1 and Item2 as fields, not properties, and
                    // System.Text.Json skips fields unless IncludeFields is set.
                    var serializationOptions = new JsonSerializerOptions()
                    {
                        IncludeFields = true
                    };
                    // Tuple element names are not part of the JSON, so the stored text looks like
                    // {"Item1":4,"Item2":8}. Item1 is read back as the minimum and Item2 as the
                    // maximum.
                    pinCodeLengths = JsonSerializer.Deserialize<(ushort minPinLength, ushort maxPinLength)>(pinCodeLengthsJsonValue, serializationOptions);
                }
            }
            catch (Exception ex)
            {
                logException("Can't get pinCodeLength from Preferences", ex);
            }

            return pinCodeLengths;
        }

        /// <summary>
        /// Must use the same IncludeFields option as the getter; without it the tuple serializes as
        /// {} and reads back as (0, 0).
        /// </summary>
        public async Task<bool> SetPinCodeLengthsAsync((ushort minPinLength, ushort maxPinLength) pinCodeValues)
        {
            try
            {
                var serializationOptions = new JsonSerializerOptions()
                {
                    IncludeFields = true
                };
                // For (4, 8) this produces {"Item1":4,"Item2":8}, the same shape
                // GetPinCodeLengthsAsync parses.
                var pinLengthSerialized = JsonSerializer.Serialize(pinCodeValues, serializationOptions);
                Preferences.Set(PinCodeLength, pinLengthSerialized);

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save pinCodeLength to Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Synchronous, unlike most accessors here. It returns true once Remove completes without
        /// an exception.
        /// </summary>
        public bool RemoveTrustedServers()
        {
            try
            {
                Preferences.Remove(TrustedServers);

                return true;

            }
            catch (Exception ex)
            {
                this.logException("Can't remove TrustedServers from Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Yields an empty list when nothing is stored, because parsing the empty default throws
        /// and the catch keeps the initial list. A stored JSON null yields null.
        /// </summary>
        public async Task<List<string>> GetTrustedCertificatesAsync()
        {
            var trustedCerts = new List<string>();

            try
            {
                var trustedCertsSerialized = Preferences.Get(TrustedCertificates, string.Empty);
                if (trustedCertsSerialized != null)
                {
                    // Expects a JSON array of strings, as written by SetTrustedCertificatesAsync.
                    trustedCerts = JsonSerializer.Deserialize<List<string>>(trustedCertsSerialized);
                }
            }
            catch (Exception ex)
            {
                logException("Can't get TrustedCertificates from Preferences", ex);
            }

            return trustedCerts;
        }

        public async Task<bool> SetTrustedCertificatesAsync(List<string> certs)
        {
            try
            {
                var trustedCertsSerialized = JsonSerializer.Serialize(certs);
                Preferences.Set(TrustedCertificates, trustedCertsSerialized);

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save TrustedCertificates to Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// A missing or unparsable value gives TimeSpan.Zero, since TryParse sets its out argument
        /// to zero on failure; the bool result is not checked.
        /// </summary>
        public async Task<TimeSpan> GetCertExpirationNoticeAsync()
        {
            var certExpirationNotice = new TimeSpan(0);

            try
            {
                var certExpirationNoticeSerializedValue = Preferences.Get(CertExpirationNotice, string.Empty);
                // Accepts the standard TimeSpan text forms, for example "7.00:00:00" parses to
                // seven days.
                TimeSpan.TryParse(certExpirationNoticeSerializedValue, out certExpirationNotice);
            }
            catch (Exception ex)
            {
                logException("Can't get CertExpirationNotice from Preferences", ex);
            }

            return certExpirationNotice;
        }
        
        /// <summary>
        /// Stores the string as given without validating it, so a value TryParse cannot read comes
        /// back from the getter as zero.
        /// </summary>
        public async Task<bool> SetCertExpirationNoticeAsync(string value)
        {
            try
            {
                Preferences.Set(CertExpirationNotice, value);

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save CertExpirationNotice to Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Unlike GetConfigurationHashAsync, the default is an empty string, so a missing signature
        /// returns "" and null only appears when the read throws.
        /// </summary>
        public async Task<string?> GetConfigSignatureAsync()
        {
            string? signature = null;

            try
            {
                signature = Preferences.Get(SignatureValue, string.Empty);
            }
            catch (Exception ex)
            {
                logException("Can't get Configuration Signature from Preferences", ex);
            }

            return signature;
        }

        public async Task<bool> SetConfigSignatureAsync(string signature)
        {
            try
            {
                Preferences.Set(SignatureValue, signature);

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save Configuration Signature to Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Mirrors GetCertExpirationNoticeAsync: a missing or unparsable stored string yields
        /// TimeSpan.Zero.
        /// </summary>
        public async Task<TimeSpan> GetConfigurationExpirationTimespanAsync()
        {
            var configExpirationTimespan = new TimeSpan(0);

            try
            {
                var configExpirationTimespanSerializedValue = Preferences.Get(ConfigExpirationTimespan, string.Empty);
                // For example "01:30:00" parses to ninety minutes, while "" fails and leaves zero.
                TimeSpan.TryParse(configExpirationTimespanSerializedValue, out configExpirationTimespan);
            }
            catch (Exception ex)
            {
                logException("Can't get ConfigExpirationTimespan from Preferences", ex);
            }

            return configExpirationTimespan;
        }

        /// <summary>
        /// The value is kept as raw text; it is only parsed when it is read back.
        /// </summary>
        public async Task<bool> SetConfigurationExpirationTimespanAsync(string value)
        {
            try
            {
                Preferences.Set(ConfigExpirationTimespan, value);

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save ConfigExpirationTimespan to Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when nothing valid is stored, because a failed TryParse sets
        /// its out argument to MinValue.
        /// </summary>
        public async Task<DateTime> GetConfigurationLastRetrievalDatetimeAsync()
        {
            var lastRetrievalDatetime = DateTime.MinValue;

            try
            {
                var datetimeSerialized = Preferences.Get(ConfigLastRetrievalDatetime, string.Empty);
                // Reads the round-trip text written by SetConfigurationLastRetrievalDatetimeAsync;
                // the bool result is ignored.
                DateTime.TryParse(datetimeSerialized, out lastRetrievalDatetime);
            }
            catch (Exception ex)
            {
                logException("Can't get ConfigLastRetrievalDatetime from Preferences", ex);
            }

            return lastRetrievalDatetime;
        }

        public async Task<bool> SetConfigurationLastRetrievalDatetimeAsync(DateTime value)
        {
            try
            {
                // The "O" format writes full ISO 8601 text with fractional seconds and any offset,
                // so the getter's TryParse can read it back.
                Preferences.Set(ConfigLastRetrievalDatetime, value.ToString("O"));

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save ConfigLastRetrievalDatetime to Preferences", ex);

                return false;
            }
        }

        public async Task<string> GetAppInstanceIdAsync()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<string> GetClientSecretAsync()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public string GenerateClientSecret()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<bool> SetClientSecretAsync(string clientSecret)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public bool RemoveClientSecret()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<string> GetInstanceIdAsync()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public string GenerateInstanceId()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<bool> SetInstanceIdAsync(string instanceId)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public bool RemoveInstanceId()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<string> GetAuthSecretPrivateAsync()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<bool> SetAuthSecretPrivateAsync(string privateKey)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<string> GetBiometricAuthSecretPrivateAsync()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<bool> SetBiometricAuthSecretPrivateAsync(string privateKey)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        /// <summary>
        /// Replaces the whole stored map of message hash to timestamp with the given dictionary.
        /// </summary>
        public async Task<bool> SetHiddenMessageHashesAsync(Dictionary<string, DateTime> messages)
        {
            // Serialization happens before the try, so an exception raised here reaches the caller
            // instead of producing false.
            var json = JsonSerializer.Serialize(messages);

            try
            {
                // The entry is removed before the new value is written; if Set then throws, the
                // key is left empty and the method returns false.
                Preferences.Remove(HiddenMessageHashesKey);
                Preferences.Set(HiddenMessageHashesKey, json);

                return true;
            }
            catch (Exception ex)
            {
                logException("Could not set hidden message hashes in Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Returns an empty dictionary when the key is absent or the read fails. It returns null
        /// only if the stored JSON is the literal null.
        /// </summary>
        public async Task<Dictionary<string, DateTime>?> GetHiddenMessageHashesAsync()
        {
            Dictionary<string, DateTime> messages = new();

            try
            {
                var json = Preferences.Get(HiddenMessageHashesKey, string.Empty);

                // Skips parsing the empty default, so a missing key returns the empty dictionary
                // without going through the catch.
                if (!string.IsNullOrEmpty(json))
                {
                    // DateTime values are read from the ISO 8601 strings System.Text.Json wrote in
                    // SetHiddenMessageHashesAsync.
                    messages = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(json);
                }
            }
            catch (Exception ex)
            {
                logException("Could not get hidden message hashes in Preferences", ex);
            }

            return messages;
        }

        /// <summary>
        /// Also called by InitAsync on first launch. It returns true only when Remove completes
        /// without an exception.
        /// </summary>
        public async Task<bool> RemoveHiddenMessageHashesAsync()
        {
            bool result = false;
            try
            {
                Preferences.Remove(HiddenMessageHashesKey);
                result = true;
            }
            catch (Exception ex)
            {
                logException("Could not remove hidden message hashes in Preferences", ex);
            }

            return result;
        }

        public async Task<(bool isActive, bool isRegistred, string? jwt)> GetBiometricsActivationStatusAsync()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<bool> SetBiometricsActivationStatusAsync((bool isActive, bool isRegistred, string? jwt) biometricsActivationStatus)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<string> GetSavedBiometricsStateHash()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<bool> SetSavedBiometricsStateHash(string stateHash)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public bool RemoveSavedBiometricsStateHash()
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        /// <summary>
        /// Returns false both when the switch was never set and when reading fails.
        /// </summary>
        public async Task<bool> GetMenuEnvironmentSwitcherStateAsync()
        {
            bool state = false;
            try
            {
                state = Preferences.Get(MenuEnvironmentSwitcher, false);
            }
            catch (Exception ex)
            {
                logException("Can't get MenuEnvironmentSwitcher from Preferences", ex);
            }

            return state;
        }

        public async Task<bool> SetMenuEnvironmentSwitcherStateAsync(bool isActive)
        {
            try
            {
                Preferences.Set(MenuEnvironmentSwitcher, isActive);

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save MenuEnvironmentSwitcher to Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Returns null when no environment was saved or reading fails, so callers need their own
        /// default.
        /// </summary>
        public async Task<string?> GetActiveEnvironmentAsync()
        {
            string? activeEnvironment = null;

            try
            {
                activeEnvironment = Preferences.Get(ActiveEnvironment, null);
            }
            catch (Exception ex)
            {
                logException("Can't get ActiveEnvironment from Preferences", ex);
            }

            return activeEnvironment;
        }

        public async Task<bool> SetActiveEnvironmentAsync(string environment)
        {
            try
            {
                Preferences.Set(ActiveEnvironment, environment);

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save ActiveEnvironment to Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Returns false when the flag was never stored or reading fails.
        /// </summary>
        public async Task<bool> GetDebugginModeEnabledAsync()
        {
            bool enabled = false;

            try
            {
                enabled = Preferences.Get(DebugMode, false);
            }
            catch (Exception ex)
            {
                logException("Can't get DebugMode from Preferences", ex);
            }

            return enabled;
        }

        public async Task<bool> SetDebugginModeEnabledAsync(bool enabled)
        {
            try
            {
                Preferences.Set(DebugMode, enabled);

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save DebugMode to Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Stores hidden JWT message ids together with the token ids in a dictionary to Preferences
        /// </summary>
        /// <param name="hiddenMessageHashes">message hash, token id</param>
        public async Task<bool> SetTokenHiddenMessageHashesAsync(Dictionary<string, string> hiddenMessageHashes)
        {
            try
            {
                string json = JsonSerializer.Serialize(hiddenMessageHashes);
                Preferences.Set(TokenHiddenMessageHashesKey, json);

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save TokenHiddenMessageHashes to Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Never returns null despite the nullable signature: a missing key, stored JSON null or
        /// parse error all yield an empty dictionary.
        /// </summary>
        public async Task<Dictionary<string, string>?> GetTokenHiddenMessageHashesAsync()
        {
            Dictionary<string, string>? messages = null;

            try
            {
                // A null default lets a missing key be told apart from stored text and skip
                // deserializing.
                var json = Preferences.Get(TokenHiddenMessageHashesKey, null);
                if (json != null)
                {
                    messages = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                }
            }
            catch (Exception ex)
            {
                logException("Can't get TokenHiddenMessageHashes from Preferences", ex);
            }

            // The fallback allocates a new empty dictionary on each call, so changes callers make
            // to it are not written back.
            return messages ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// A HashSet is written as a JSON array of its elements, for example ["a","b"].
        /// </summary>
        public async Task<bool> SetHiddenExpiringTokenIdsAsync(HashSet<string> tokenIds)
        {
            try
            {
                string json = JsonSerializer.Serialize(tokenIds);
                Preferences.Set(HiddenExpiringTokenIdsKey, json);

                return true;
            }
            catch (Exception ex)
            {
                logException("Can't save HiddenExpiringTokenIdsKey to Preferences", ex);

                return false;
            }
        }

        /// <summary>
        /// Like GetTokenHiddenMessageHashesAsync, returns an empty set rather than null when
        /// nothing usable is stored or reading fails.
        /// </summary>
        public async Task<HashSet<string>?> GetHiddenExpiringTokenIdsAsync()
        {
            HashSet<string>? tokenIds = null;

            try
            {
                var json = Preferences.Get(HiddenExpiringTokenIdsKey, null);
                if (json != null)
                {
                    // When the stored array holds the same id twice, the set keeps a single copy.
                    tokenIds = JsonSerializer.Deserialize<HashSet<string>>(json);
                }
            }
            catch (Exception ex)
            {
                logException("Can't get HiddenExpiringTokenIdsKey notification from Preferences", ex);
            }

            // The fallback is a new empty set, so callers must pass any changes to
            // SetHiddenExpiringTokenIdsAsync to persist them.
            return tokenIds ?? new HashSet<string>();
        }

    }
}
