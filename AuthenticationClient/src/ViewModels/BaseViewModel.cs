/*
 * Shared base for MAUI view models: it holds busy and title state for binding, offers back and
 * exit commands, and wraps Shell navigation. Subclasses pass their page to
 * InitializeMenuServiceAsync to set up the menu, and call GotoPage with a route and optional
 * parameters, which always runs on the main thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AuthenticationClient.Services;

namespace AuthenticationClient.ViewModels
{
    public partial class BaseViewModel : ObservableObject
    {
        /// <summary>
        /// Setting IsBusy also raises change notification for IsNotBusy, so bindings to either stay
        /// in step.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNotBusy))]
        bool isBusy;

        [ObservableProperty]
        string title;

        readonly IMenuService? menuService;

        public bool IsNotBusy => !IsBusy;

        [RelayCommand]
        public async Task GoBackAsync()
        {
            IsBusy = false;
            await Shell.Current!.Navigation.PopAsync();
        }

        public BaseViewModel(IMenuService menuService) => this.menuService = menuService;

        public async Task InitializeMenuServiceAsync(ContentPage contentPage)
        {
            // The field is nullable, so with no menu service the menu step is skipped.
            if (menuService is not null)
                await menuService.InitializeMenuAsync(contentPage);
        }
            
        [RelayCommand]
        public async Task ExitAppAsync()
        {
            if (Application.Current is App app)
                app.ExitApplication();
        }

        protected async Task GotoPage(string pageName, bool animate = false)
        {
            await MainThread.InvokeOnMainThreadAsync(async () => await Shell.Current.GoToAsync(pageName, animate));
        }
        protected async Task GotoPage(string pageName, IDictionary<string, object> parameters, bool animate = false)
        {
            await MainThread.InvokeOnMainThreadAsync(async () => await Shell.Current.GoToAsync(pageName, animate, parameters));
        }

        protected void ResetNavigationStack(int leaveNumberOfPages = 0)
        {
            if (leaveNumberOfPages < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(leaveNumberOfPages), "Negative value not allowed.");
            }

            if (Shell.Current!.Navigation is not null && Shell.Current.Navigation.NavigationStack.Any())
            {
                // The stack is copied to a list so that removing pages does not shift the indexes
                // being walked.
                var pages = Shell.Current.Navigation.NavigationStack.ToList();
                // Index 0 (root) and the last (top) page are never removed; with 5 pages and
                // leaveNumberOfPages 1, i runs 2 to 3.
                for (var i = 1 + leaveNumberOfPages; i < pages.Count - 1; i++) // Leave at least 2 pages in the stack
                {
                    var page = pages[i];

                    if (page is not null)
                    {
                        Shell.Current.Navigation.RemovePage(page);
                    }
                }
            }
        }

        protected async Task NavigatePopToRootAsync()
        {
            // Dispatch queues the pop and returns at once, so this task completes before the
            // navigation does.
            Application.Current!.Dispatcher.Dispatch(async () => await Shell.Current!.Navigation.PopToRootAsync(false));
        }
    }
}
