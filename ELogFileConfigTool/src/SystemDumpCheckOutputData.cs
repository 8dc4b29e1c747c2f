/*
 * Holds one result row of a system dump check: build number, process and log configuration mode
 * are fixed at construction, plus an error count that stays settable for later updates.
 */
using ELogFileConfigTool.Properties;

namespace ELogFileConfigTool
{
    internal class SystemDumpCheckOutputData
    {
        public string Buildnumber { get; }
        public string Process { get; }
        public string LogConfigMode { get; }
        public int ErrorCount { get; set; }
        public SystemDumpCheckOutputData(string strBuildnumber, string strProcess, string strLogConfigMode, int nErrorCount)
        {
            Buildnumber = strBuildnumber;
            Process = strProcess;
            LogConfigMode = strLogConfigMode;
            ErrorCount = nErrorCount;
            
        }
    }
}
