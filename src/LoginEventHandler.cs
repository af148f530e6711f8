namespace EvteTo.Vim.Client
{
    /// <summary>
    /// How VimClient reports to its launcher: "Status" with the progress text, then one of
    /// "Successful", "Cancelled", "InvalidLogin" or "Failed", the last two with the error when
    /// SendLoginErrors is set.
    /// </summary>
    public delegate void LoginEventHandler(string status, params object[] details);
}
