/*
 * Turns a RevocationStatus into a localized status string for one-way bindings. The outer switch
 * chooses by the credential status. For revoked credentials, an inner switch refines the text by
 * the revocation reason.
 */
using AuthenticationClient.Resources.Languages;
using Common.Models;
using System.Globalization;

namespace AuthenticationClient.Helpers.Converters;
using App = AuthenticationClient.Resources.Languages.App;

public class RevocationStatusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is RevocationStatus revocationStatus)
        {
            string convertedVal;

            switch (revocationStatus.Status)
            {
                case CredentialStatus.Accepted:
                    convertedVal = App.Revocation_Status_Accepted;
                    break;
                // For Revoked, the reason decides the text. Expired gets its own text,
                // NewCertIssued and Superseded share the not-trusted text, and every other reason
                // shows the plain revoked text.
                case CredentialStatus.Revoked:

                    switch (revocationStatus.Reason)
                    {
                        case RevocationReason.Expired:
                            convertedVal = App.Revocation_Status_Expired;
                            break;
                        case RevocationReason.NewCertIssued:
                        case RevocationReason.Superseded:
                            convertedVal = App.Revocation_Status_NotTrusted;
                            break;
                        default:
                            convertedVal = App.Revocation_Status_Revoked;
                            break;
                    }
                    break;
                case CredentialStatus.Invalid:
                    convertedVal = App.Revocation_Status_Invalid;
                    break;
                case CredentialStatus.NotExecuted:
                    convertedVal = App.Revocation_Status_NotExecuted;
                    break;
                // Status values without a case show the Unknown text.
                default:
                    convertedVal = App.Revocation_Status_Unknown;
                    break;
            }

            return convertedVal;
        }
        else
        {
            // Null or a value of another type shows the not-executed text rather than Unknown, as
            // though no check had been run.
            return App.Revocation_Status_NotExecuted;
        }
    }

    /// <summary>
    /// Converting back always throws, so bindings that use this converter must not write to the
    /// source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
