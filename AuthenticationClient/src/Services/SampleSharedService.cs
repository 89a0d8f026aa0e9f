/*
 * Combines a shared helper's result with a platform-specific implementation of the same operation
 * and returns both in one sentence for comparison. It also exposes a property whose setter
 * prefixes every assigned value.
 */
using AuthenticationClient.Helpers;
using Microsoft.Maui.Controls;

namespace AuthenticationClient.Services
{
    public class SampleSharedService : ISampleSharedService
    {
        private const string ServiceConstant = "Constant";

        private const string ServicePrefixConstant = "A ";

        public string PublicSimpleProperty { get; set; }

        /// <summary>
        /// The initial "Constant" is assigned directly to the field, so it is read back without the
        /// prefix.
        /// </summary>
        private string publicExtendedProperty = ServiceConstant;

        public string PublicExtendedProperty
        {
            get { return publicExtendedProperty; }
            // Example: setting "B" reads back as "A B"; setting the property again prefixes the
            // new value, not the previous one.
            set { publicExtendedProperty = ServicePrefixConstant + value; }
        }

        public SampleSharedService()
        {

        }


        public string PublicMethod(string input)
        {
            // Call an inner service method
            string innerResult = InternalServiceMethod(input);

            // Call a platform specific service
            string platformResult = DependencyService.Get<ISamplePlatformService>().PublicMethod(input);

            return $"Is {innerResult} the same as {platformResult}?";
        }

        private string InternalServiceMethod(string input)
        {
            return SampleSharedHelper.PublicStaticHelperMethod(input);
        }
    }
}
