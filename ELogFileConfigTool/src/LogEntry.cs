/*
 * Immutable record of one log line: build number, process name, integer error level and
 * description, all set once by the constructor and exposed through get-only properties.
 */
using ELogFileConfigTool.Properties;

namespace ELogFileConfigTool
{
    internal class LogEntry
    {
        public string Buildnumber { get; }
        public string Process { get; }
        public int ErrorLevel { get; }
        public string Description { get; }
        public LogEntry(string strBuildnumber, string strProcess, int nErrorLevel, string strDescription)
        {
            Buildnumber = strBuildnumber;
            Process = strProcess;
            ErrorLevel = nErrorLevel;
            Description = strDescription;
        }
    }
}
