/*
 * Carries the login error key reported when a login fails; handlers can replace it through the
 * public setter.
 */
using System;

namespace Corrade.Events;

public class LoginFailedEventArgs : EventArgs
{
    public LoginFailedEventArgs(string networkLoginErrorKey)
    {
        NetworkLoginErrorKey = networkLoginErrorKey;
    }

    public string NetworkLoginErrorKey { get; set; }
}
