/*
 * A message view whose title and body are filled from a SeverityStates value chosen by the
 * bindable State. The expiry figures come from two static fields shared by every instance, which
 * are set through write-only static properties. Text is computed only in the State callback, so
 * those figures must be assigned before State changes.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using AuthenticationClient.Resources.Strings;

namespace AuthenticationClient.Helpers.Controls;

public partial class GenericMessageView : ContentView
{
    /// <summary>
    /// Static, so one assignment affects every GenericMessageView; it is read only when State
    /// changes.
    /// </summary>
    private static int daysToExpire;
    private static DateTime dateExpired;

    public static readonly BindableProperty StateProperty =
        BindableProperty.Create(nameof(State), typeof(GenericMessageState?), typeof(GenericMessageView), propertyChanged: stateChanged);
    public static readonly BindableProperty FooterTextProperty =
        BindableProperty.Create(nameof(FooterText), typeof(string), typeof(GenericMessageView), string.Empty, propertyChanged: footerTextChanged);

    public GenericMessageState? State
    {
        get { return (GenericMessageState?)GetValue(StateProperty); }
        set { SetValue(StateProperty, value); }
    }

    public string FooterText
    {
        get { return (string)GetValue(FooterTextProperty); }
        set { SetValue(FooterTextProperty, value); }
    }

    public static int DaysToExpire
    {
        set { daysToExpire = value; }
    }

    public static DateTime DateExpired
    {
        set { dateExpired = value; }
    }

    public GenericMessageView()
	{
        InitializeComponent();
    }

    private static void footerTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = ((GenericMessageView)bindable);
    }

    /// <summary>
    /// Runs only when State actually changes value. Setting the same state again, or a null or
    /// unlisted one, leaves the current title and body as they were.
    /// </summary>
    private static void stateChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = ((GenericMessageView)bindable);
        var state = (GenericMessageState?)newValue;

        switch (state)
        {
            case GenericMessageState.Warning:
                SetSeverityState(control, SeverityStates.ExpiryWarning);
                break;
            case GenericMessageState.Error:
                SetSeverityState(control, SeverityStates.Error);
                break;
            case GenericMessageState.MessageSent:
                SetSeverityState(control, SeverityStates.MessageSent);
                break;
            case GenericMessageState.PincodeVerified:
                SetSeverityState(control, SeverityStates.PincodeVerified);
                break;
        }
    }

    /// <summary>
    /// Reads the static values at call time, with the title built from daysToExpire and the body
    /// from dateExpired, so later changes to DaysToExpire or DateExpired show only after the next
    /// State change.
    /// </summary>
    private static void SetSeverityState(GenericMessageView control, SeverityStates severityState)
    {
        control.title.Text = severityState.GetTitle(daysToExpire);
        control.body.Text = severityState.GetBody(dateExpired);
    }
}
