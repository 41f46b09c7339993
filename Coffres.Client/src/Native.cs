using System.Runtime.InteropServices;

namespace Coffres.Client;

/// <summary>Appels Windows directs ; ignorés hors Windows (Mono), pour que le même exe y tourne.</summary>
public static class Native
{
    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>Mode efficacité (EcoQoS) : Windows réduit la priorité et la fréquence de ce processus.</summary>
    public static void EnableEfficiencyMode()
    {
        if (!IsWindows) return;
        try
        {
            // PROCESS_POWER_THROTTLING_STATE : Version 1, ControlMask et StateMask EXECUTION_SPEED.
            var state = new PowerThrottlingState { Version = 1, ControlMask = 1, StateMask = 1 };
            SetProcessInformation(GetCurrentProcess(), 4 /* ProcessPowerThrottling */, ref state, Marshal.SizeOf<PowerThrottlingState>());
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // Windows antérieur à 10 : pas de mode efficacité.
        }
    }

    /// <summary>Libère un handle d'icône créé par Bitmap.GetHicon.</summary>
    public static void DestroyIcon(IntPtr handle)
    {
        if (IsWindows) DestroyIconNative(handle);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(IntPtr process, int infoClass, ref PowerThrottlingState info, int size);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
    private static extern bool DestroyIconNative(IntPtr handle);
}
