/*
 * The answer a custom message box returns: yes, no, OK or cancel.
 */
namespace torvebex.Views
{
    public enum CustomMessageBoxResult
    {
        Yes,
        No,
        Ok,
        Cancel
    }
}
