namespace ELogFileConfigTool
{
    /// <summary>
    /// Receives the messages of MemoryDump for the output text box of the main window.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Appends the message as a line to the output. With bShowImmediately the output is
        /// repainted at once, because a modal box or the program's exit follows.
        /// </summary>
        void writeOutputToTextBox(string sMessage, bool bShowImmediately = false);
    }
}
