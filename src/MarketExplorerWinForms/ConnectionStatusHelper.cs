/*
 * Global hook: any code may set a callback, and SetDisconnected runs it only if one is set.
 */
using System;
using System.Windows.Forms;

public static class ConnectionStatusHelper
{
    public static Action OnDisconnected;

    public static void SetDisconnected()
    {
        OnDisconnected?.Invoke();
    }
}
