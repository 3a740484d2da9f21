/*
 * Lists the session states: showing an old session, starting a new one, or ongoing.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using torvebex.Models;
using torvebex.ViewModels;
using Sentry;

namespace torvebex.Utils
{
    public enum SessionState
    {
        ShowingOldSession,
        StartingNewSession,
        OngoingSession
    }
}
