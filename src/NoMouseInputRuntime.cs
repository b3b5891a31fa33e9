/*
 * Turns off every mouse device before the first scene loads, then watches device changes and turns
 * off any mouse that is added, reconnected or re-enabled. The installed flag keeps the handler
 * from being subscribed twice if Install runs again.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public static class NoMouseInputRuntime
{
    private static bool installed;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Install()
    {
        if (!installed)
        {
            InputSystem.onDeviceChange += OnDeviceChange;
            installed = true;
        }

        DisableAllMice();
    }

    private static void OnDeviceChange(InputDevice device, InputDeviceChange change)
    {
        // Devices that are not mice are left alone.
        if (device is not Mouse mouse)
        {
            return;
        }

        switch (change)
        {
            case InputDeviceChange.Added:
            case InputDeviceChange.Reconnected:
            case InputDeviceChange.Enabled:
                DisableMouse(mouse);
                break;
        }
    }

    private static void DisableAllMice()
    {
        foreach (InputDevice device in InputSystem.devices)
        {
            DisableMouse(device as Mouse);
        }
    }

    private static void DisableMouse(Mouse mouse)
    {
        // Null entries from the failed cast and mice that are already disabled are skipped.
        if (mouse != null && mouse.enabled)
        {
            InputSystem.DisableDevice(mouse, false);
        }
    }
}
