/*
 * Turns a LevelOfAssuranceType value into a localized display string from the App resource class
 * for one-way bindings. Input that is not that enum, including null, gets the Undefined text. So
 * does any enum value without its own case.
 */
using AuthenticationClient.Resources.Languages;
using Common.Models;
using System.Globalization;

namespace AuthenticationClient.Helpers.Converters
{
    using App = AuthenticationClient.Resources.Languages.App;

    public class LevelOfAssuranceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string convertedVal;

            // The pattern match fails for null or any other boxed type, which sends control to the
            // fallback branch.
            if (value is LevelOfAssuranceType type)
            {
                switch (type)
                {
                    case LevelOfAssuranceType.Undefined:
                        convertedVal = App.LevelOfAssurance_Undefined;
                        break;
                    case LevelOfAssuranceType.Level2:
                        convertedVal = App.LevelOfAssurance_Level2;
                        break;
                    case LevelOfAssuranceType.Level3:
                        convertedVal = App.LevelOfAssurance_Level3;
                        break;
                    case LevelOfAssuranceType.Level4:
                        convertedVal = App.LevelOfAssurance_Level4;
                        break;
                    // This default catches values outside the named members, such as an integer
                    // cast to the enum.
                    default:
                        convertedVal = App.LevelOfAssurance_Undefined;
                        break;
                }

                return convertedVal;
            }
            else
            {
                return App.LevelOfAssurance_Undefined;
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
}
