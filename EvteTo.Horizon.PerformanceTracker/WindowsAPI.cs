namespace EvteTo.Horizon.PerformanceTracker
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Calls into user32 that WPF does not offer.
    /// </summary>
    internal static class WindowsAPI
    {
        /// <summary>
        /// Returns the system metric or configuration setting with the given index, e.g. 49
        /// (SM_CXSMICON) for the width of a small icon.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern int GetSystemMetrics(int nIndex);
    }
}
