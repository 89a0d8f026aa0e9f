// Stands in for the XAML namespace of CommunityToolkit.Maui: xmlns:toolkit="http://schemas.microsoft.com/dotnet/2022/maui/toolkit".
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]
