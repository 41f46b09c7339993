using System.Runtime.InteropServices;

namespace Coffres.Client;

/// <summary>Modes DPI de Application.SetHighDpiMode, absents de net48.</summary>
public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

/// <summary>Membres récents de .NET appelés par l'appli, faits avec ce que net48 permet.</summary>
public static class Net48
{
    extension(Application)
    {
        /// <summary>Sous Windows 10 1703 et plus, déclare la prise en charge du DPI par écran ; ailleurs, rien.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            // DPI_AWARENESS_CONTEXT : -1 unaware … -4 per monitor v2, -5 unaware GDI scaled.
            try { return SetProcessDpiAwarenessContext(new IntPtr(-1 - (int)mode)); }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    extension(GCCollectionMode)
    {
        /// <summary>net48 n'a pas de mode agressif : Forced est le plus proche.</summary>
        public static GCCollectionMode Aggressive => GCCollectionMode.Forced;
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr context);
}
