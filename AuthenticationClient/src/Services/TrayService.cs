using AuthenticationClient.Platforms.MacCatalyst.Helpers;
using CoreGraphics;
using Foundation;
using Microsoft.Extensions.Logging;
using ObjCRuntime;

namespace AuthenticationClient.Services
{
    /// <summary>
    /// Implements a tray service between the operating system and the application, for the Mac operating system.
    /// It provides means for displaying the application in the system tray and interacting with its
    /// main controller and logic.
    /// </summary>
    public class TrayService : NSObject, ITrayService
    {
        /// <summary>
        /// The member order gives Regular the value 0 and Accessory the value 1, matching the
        /// native activation policy values, so these members must not be reordered.
        /// </summary>
        public enum ActivationPolicy        // https://developer.apple.com/documentation/appkit/nsapplication/activationpolicy
        {
            Regular,
            Accessory
        }

        private const string NSStatusBarHandleName = "NSStatusBar";
        private const string SystemStatusBarSelectorName = "systemStatusBar";
        private const string StatusItemWithLengthHandleName = "statusItemWithLength:";
        private const string ButtonHandleName = "button";
        private const string SetImageHandleName = "setImage:";
        private const string SetTargetHandleName = "setTarget:";
        private const string SetActionHandleName = "setAction:";
        private const string HideHandleName = "hide:";
        private const string HandleButtonClickSelectorName = "handleButtonClick:";
        private const string HandleButtonClickAttributeName = "handleButtonClick:";
        private const string NSApplicationHandleName = "NSApplication";
        private const string SharedApplicationSelectorName = "sharedApplication";
        private const string ActivateIgnoringOtherAppsHandleName = "activateIgnoringOtherApps:";
        private const string NSApplicationDidHideNotification = "NSApplicationDidHideNotification";
        private const string AppDidHideHandleName = "appDidHide:";
        private const string SetActivationPolicyHandleName = "setActivationPolicy:";
        private const string ActivationPolicyHandleName = "activationPolicy";
        private const string AppDidBecomeActiveHandleName = "appDidBecomeActive:";
        private const string NSApplicationDidBecomeActiveNotification = "NSApplicationDidBecomeActiveNotification";

        /// <summary>
        /// Minus one asks the status bar to size the item to its content instead of a fixed width.
        /// </summary>
        private const int StatusBarItemLength = -1;             // type is NSStatusItemLength represented by the constant NSVariableStatusItemLength (-1), https://developer.apple.com/documentation/appkit/nsstatusbar/1534539-systemstatusbar
        private const double TrayIconWidth = 16;                // 16 pixels
        private const double TrayIconHeight = 16;               // 16 pixels

        // Note: MacOS supports PDF versions 1.7, 1.6, 1.5 and 1.4
        // Further reading: https://developer.apple.com/documentation/appkit/nsimage

        private const string ContentsFolderName = "Contents";
        private const string ResourcesFolderName = "Resources";
        private const string PlatformsFolderName = "Platforms";
        private const string MacCatalystFolderName = "MacCatalyst";
        private const string TrayIconFileName = "TrayIcon.pdf";

        // Handles
        private NSObject systemStatusBar;                       // an object of static type NSStatusBar
        /// <summary>
        /// The class object is kept here, while the shared status bar instance goes in
        /// systemStatusBar; new status items must be requested from the shared instance.
        /// </summary>
        private NSObject statusBar;                             // an object of static type NSStatusBar
        private NSObject statusBarItem;                         // an object of static type NSStatusItem
        private NSObject statusBarButton;                       // an object of static type NSStatusBarButton
        /// <summary>
        /// This field is never assigned, because Initialize fills a local variable of the same
        /// name.
        /// </summary>
        private NSImage statusBarImage;                         // an oject of static type NSImage
        private NSObject sharedApplication;
        private ILogger logger;

        /// <summary>
        /// Action delegate planned to be executed when clicking the status bar's button. 
        /// </summary>
        public Action? ClickHandler { get; set; }

        #region Constructor(s)

        public TrayService(ILogger logger)
        {
            this.logger = logger;
        }

        #endregion

        /// <summary>
        /// Initialise the service i.e. register and show tray icon.
        /// </summary>
        public void Initialize()
        {
            logger.LogInformation("Initializing {trayServiceName}", nameof(TrayService));

            // The status bar is reached through raw Objective-C messages, so a misspelled selector
            // constant fails only at run time.
            statusBar = Runtime.GetNSObject(Class.GetHandle(NSStatusBarHandleName));
            systemStatusBar = statusBar.PerformSelector(new Selector(SystemStatusBarSelectorName));

            // create item in menu area
            statusBarItem = Runtime.GetNSObject(ObjCHelper.IntPointerObjectiveCMessageSendNfloat(systemStatusBar.Handle, Selector.GetHandle(StatusItemWithLengthHandleName), StatusBarItemLength));

            // get button inside the menu area item
            statusBarButton = Runtime.GetNSObject(ObjCHelper.IntPointerObjectiveCMessageSend(statusBarItem.Handle, Selector.GetHandle(ButtonHandleName)));

            // create image from path source file
            var statusBarImage = new NSImage(Path.Combine(NSBundle.MainBundle.BundlePath, ContentsFolderName, ResourcesFolderName, PlatformsFolderName, MacCatalystFolderName, TrayIconFileName));
            // Template images are drawn in the menu bar colour by the system, so the icon follows
            // light and dark appearance.
            statusBarImage.Template = true;
            statusBarImage.Size = new CGSize(TrayIconWidth, TrayIconHeight);

            // assign image to button
            ObjCHelper.VoidObjectiveCMessageSendIntPointer(statusBarButton.Handle, Selector.GetHandle(SetImageHandleName), statusBarImage.Handle);

            // assign target and action function to the button
            ObjCHelper.VoidObjectiveCMessageSendIntPointer(statusBarButton.Handle, Selector.GetHandle(SetTargetHandleName), Handle);
            // The action selector must match the Export name on HandleClick, or clicks find no
            // method on this target.
            ObjCHelper.VoidObjectiveCMessageSendIntPointer(statusBarButton.Handle, Selector.GetHandle(SetActionHandleName), new Selector(HandleButtonClickAttributeName).Handle);

            // initialize the handle to the NSApplication
            var nsApplication = Runtime.GetNSObject(Class.GetHandle(NSApplicationHandleName));
            sharedApplication = nsApplication.PerformSelector(new Selector(SharedApplicationSelectorName));     // an object of static type NSApplication

            // handle notifications from users when they click on the status bar icon
            NSNotificationCenter.DefaultCenter.AddObserver(this, new Selector(AppDidHideHandleName), new NSString(NSApplicationDidHideNotification), sharedApplication);
            // Both observers are limited to notifications sent by the shared application, and each
            // handler repeats the matching policy change itself.
            NSNotificationCenter.DefaultCenter.AddObserver(this, new Selector(AppDidBecomeActiveHandleName), new NSString(NSApplicationDidBecomeActiveNotification), sharedApplication);
        }

        #region Native methods

        [Export(AppDidBecomeActiveHandleName)]
        private void AppDidBecomeActive(NSNotification notification)
        {
            logger.LogDebug("Application did become active");
            // Activating the app sends this notification again, so ShowApplication can run more
            // than once for a single activation.
            ShowApplication();
        }

        [Export(AppDidHideHandleName)]
        private void AppDidHide(NSNotification notification)
        {
            logger.LogDebug("Application was hidden");
            HideApplication();
        }

        [Export(HandleButtonClickAttributeName)]
        private void HandleClick(NSObject senderStatusBarButton)
        {
            logger.LogDebug("Tray icon clicked");
            ClickHandler?.Invoke();
        }

        #endregion

        /// <summary>
        /// Execute the instructions to bring the application back and make it the active application again.
        /// </summary>
        public void ShowApplication()
        {
            // When the app is an accessory, the policy is briefly set to regular and back before
            // the final switch below; the final call runs in every case.
            if (ObjCHelper.IntPointerObjectiveCMessageSend(sharedApplication.Handle, Selector.GetHandle(ActivationPolicyHandleName)) == (int)ActivationPolicy.Accessory)
            {
                ObjCHelper.BoolObjectiveCMessageSendLong(sharedApplication.Handle, Selector.GetHandle(SetActivationPolicyHandleName), (long)ActivationPolicy.Regular);
                ObjCHelper.BoolObjectiveCMessageSendLong(sharedApplication.Handle, Selector.GetHandle(SetActivationPolicyHandleName), (long)ActivationPolicy.Accessory);
            }

            // show application in dock(mac bar) and display app again
            ObjCHelper.BoolObjectiveCMessageSendLong(sharedApplication.Handle, Selector.GetHandle(SetActivationPolicyHandleName), (long)ActivationPolicy.Regular);
            // Passing true brings the app forward even when another application is frontmost.
            ObjCHelper.VoidObjectiveCMessageSendBool(sharedApplication.Handle, Selector.GetHandle(ActivateIgnoringOtherAppsHandleName), true);
        }

        /// <summary>
        /// Execute the instructions to hide the application from that system.
        /// </summary>
        public void HideApplication()
        {
            // remove application from dock(mac bar) and hide completely
            ObjCHelper.BoolObjectiveCMessageSendLong(sharedApplication.Handle, Selector.GetHandle(SetActivationPolicyHandleName), (long)ActivationPolicy.Accessory);
            // The policy changes before hiding, so the app drops out of the dock first; hiding
            // then sends the did-hide notification, which calls this method again.
            ObjCHelper.VoidObjectiveCMessageSend(sharedApplication.Handle, Selector.GetHandle(HideHandleName));
        }
    }
}
