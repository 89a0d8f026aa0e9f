using Microsoft.Maui.Controls;

namespace AuthenticationClient.Helpers.Controls
{
    // Custom ScrollView to allow setting the scroll position.
    public partial class FadeScrollView : ScrollView
    {
        public static readonly BindableProperty IsScrolledToBottomProperty =
            BindableProperty.Create(nameof(IsScrolledToBottom), typeof(bool), typeof(FadeScrollView), false);

        /// <summary>
        /// The scroll behaviour sets it so bindings on the page can react once the end is
        /// reached.
        /// </summary>
        public bool IsScrolledToBottom
        {
            get { return (bool)GetValue(IsScrolledToBottomProperty); }
            set { SetValue(IsScrolledToBottomProperty, value); }
        }

        public FadeScrollView()
        {
        }
    }
}
