// Namespaces that the API clients and the preferences service import (ApiConfiguration.cs,
// ApiEnrollment.cs, PreferencesService.cs) without using any of their members; declared here so
// those using lines resolve.
namespace Common.Extensions { }
namespace Common.Models.Settings { }
namespace Common.Constants { }
namespace Common.Cryptography { }
