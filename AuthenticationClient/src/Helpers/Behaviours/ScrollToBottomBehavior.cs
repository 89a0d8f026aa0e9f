using System.Linq;
using Microsoft.Maui.Controls;
using AuthenticationClient.Helpers.Controls;

namespace AuthenticationClient.Helpers.Behaviours
{
    // Custom behavior to call the resulting <controls:FadeScrollView.Behaviors>
    // in GenerateCreateAccountPage and SigningPage.
    //
    // This is to prevent the user from attempting to push "Sign" before
    // all the necessary content has been scrolled through.
    public class ScrollToBottomBehavior : Behavior<VisualElement>
    {
        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);

            // The cast throws if this behaviour is attached to anything other than a
            // FadeScrollView.
            var scrollView = (FadeScrollView)bindable;

            // Setting up a scrolling event listener for the FadeScrollView.
            scrollView.Scrolled += ScrollViewIsScrolled;

            // Setting up a PropertyChanged event listener for the FadeScrollView
            // when the Height property of FadeScrollView has been changed.
            scrollView.PropertyChanged += HeightPropertyChanged;
        }

        /// <summary>
        /// Handlers must be removed here, otherwise the scroll view keeps calling into a detached
        /// behaviour.
        /// </summary>
        protected override void OnDetachingFrom(VisualElement bindable)
        {
            base.OnDetachingFrom(bindable);

            var scrollView = (FadeScrollView)bindable;

            scrollView.Scrolled -= ScrollViewIsScrolled;
            scrollView.PropertyChanged -= HeightPropertyChanged;
        }

        private void ScrollViewIsScrolled(object sender, ScrolledEventArgs scrolledEventArgs)
        {
            var scrollView = (FadeScrollView)sender;
            // Recomputes whether the bottom is reached on every scroll, so scrolling back up can
            // clear the flag again.
            scrollView.IsScrolledToBottom = scrollView.ScrollY.IsFullyScrolled(
                scrollView.Height,
                scrollView.Content.Height);
        }

        private void HeightPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            // PropertyChanged fires for every property; only height changes can alter whether the
            // content already fits.
            if (eventArgs.PropertyName != VisualElement.HeightProperty.PropertyName)
            {
                return;
            }

            var scrollView = (FadeScrollView)sender;
            // Rechecking on resize lets short content that fits without scrolling count as read,
            // and a shrink can clear the flag.
            scrollView.IsScrolledToBottom = scrollView.ScrollY.IsFullyScrolled(
                scrollView.Height,
                scrollView.Content.Height);
        }
    }
}
