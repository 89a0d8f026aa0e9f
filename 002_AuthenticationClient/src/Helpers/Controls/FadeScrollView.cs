using Microsoft.Maui.Controls;

namespace AuthenticationClient.Helpers.Controls
{
    // Custom ScrollView to allow setting the scroll position.
    public partial class FadeScrollView : ScrollView
    {
        /// <summary>
        /// Write-only from code; the scroll behaviour sets it so bindings on the page can react
        /// once the end is reached.
        /// </summary>
        public bool IsScrolledToBottom
        {
            set { SetValue(isScrolledToBottomProperty, value); }
        }

        public FadeScrollView()
        {
        }
    }
}
