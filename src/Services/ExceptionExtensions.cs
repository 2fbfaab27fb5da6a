using System;

namespace FileView.Services
{
    /// <summary>
    /// Error logging for exceptions this package swallows — harmless
    /// branches that must not fail a refresh, search, or move. The
    /// diagnostic is still recorded rather than discarded.
    /// </summary>
    internal static class ExceptionExtensions
    {
        public static void LogError(this Exception ex)
        {
            try
            {
                // Fire-and-forget.
                _ = ex.LogAsync();
            }
            catch
            {
                // Logging must never itself throw a second exception out of a
                // catch block.
            }
        }
    }
}
