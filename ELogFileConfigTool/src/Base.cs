/*
 * Gathers the helpers of a small configuration tool behind one shared instance that keeps no state
 * of its own. getStringSetting reads a dotted setting path from an XML file by walking its
 * elements. determineEplLogFileDirectory uses it on install.xml, which it finds by swapping BIN
 * for CFG in a bin path, to locate a station cache file and pull the log file path out of it,
 * falling back to a public folder. resolveEnvPath expands %VAR% tokens recursively and is applied
 * to paths read from the settings. attachDebugger starts adplus against the single running target
 * process, and CopyDirectoryWithIncludedFiles copies a directory tree recursively.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ELogFileConfigTool
{
    class Base
    {
        /// <summary>
        /// Created once when the type is first used; together with the private constructor it keeps
        /// Base a single shared instance, reached only through Instance.
        /// </summary>
        static readonly Base instance = new Base();

        public static Base Instance
        {
            get { return instance; }
        }

        private Base()
        {
        }

        /// <summary>
        /// Returns the text of the first Val element that follows elements whose name attributes
        /// match the dot-separated parts of sSettingPath in order. It returns an empty string when
        /// there is no match or when anything throws, such as a missing file or bad XML. Parts are
        /// matched in document order only, and nesting depth is not checked. For
        /// "INSTALL.AF.ProductName", an element named INSTALL must appear, then a later one named
        /// AF, then a later one named ProductName; the next Val after that gives the value.
        /// </summary>
        public string getStringSetting(string sFileName, string sSettingPath)
        {
            string sSetting = "";
            XmlTextReader xmlReader = null;
            try
            {
                string[] aSettingPath = new string[] { };
                int nSettingPathPart = 0;
                int nSettingPathSize = splitSettingPath(sSettingPath, ref aSettingPath);
               
                xmlReader = new XmlTextReader(sFileName);
                // With no resolver, no external resources such as DTDs are fetched while reading.
                xmlReader.XmlResolver = null;
                while (xmlReader.Read())
                {
                    switch (xmlReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            string sName = xmlReader.GetAttribute("name");
                            // Elements without a name attribute give null, so they never match a
                            // path part.
                            if (sName == aSettingPath[nSettingPathPart])
                            {
                                // Only the last part starts the value search; earlier parts just
                                // advance the index.
                                if (nSettingPathPart < (nSettingPathSize - 1))
                                {
                                    nSettingPathPart++;
                                }
                                else
                                {
                                    while (xmlReader.Read())
                                    {
                                        if ((xmlReader.NodeType == XmlNodeType.Element) && (xmlReader.Name == "Val"))
                                        {
                                            // Moves from the Val start tag onto its content so
                                            // ReadContentAsString returns the text. The return
                                            // inside try still runs the finally block, so the
                                            // reader is closed.
                                            xmlReader.Read();
                                            sSetting = xmlReader.ReadContentAsString();
                                            return sSetting;
                                        }
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch { }
            finally
            {
                // Runs on every exit path, including the early return and a swallowed exception,
                // so the file handle is released.
                if (xmlReader != null)
                {
                    xmlReader.Close();
                }
            }
            return sSetting;
        }

        private int splitSettingPath(string sSettingPath, ref string[] aSettingPath)
        {
            aSettingPath = sSettingPath.Split('.');
            return aSettingPath.Length;
        }

        /// <summary>
        /// Returns the path up to and including its last backslash, so "C:\Prog\2.9\Bin" gives
        /// "C:\Prog\2.9\" and a path ending with a backslash gives itself.
        /// </summary>
        public static string getFilePath(string sPath)
        {
            // With no backslash, LastIndexOf returns -1, so the result is an empty string.
            return sPath.Substring(0, sPath.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// Works out the log folder from install.xml. The Developer modifier gives a fixed folder,
        /// and a missing station cache file gives a product folder under %PUBLIC%. Otherwise the
        /// result is the LogFilePath attribute read from the cache file. Exceptions are rethrown to
        /// the caller, and the cache reader is closed in every case.
        /// </summary>
        public string determineEplLogFileDirectory(string sVariantBinPath, string sPlatformBinPath)
        {
            string sLogFileDirectoryRet = string.Empty;
            StreamReader fileReader = null;

            try
            {
                //Getting install.xml
                string sUsedBinPath = sPlatformBinPath;
                // A non-empty variant bin path takes precedence over the platform bin path.
                if (sVariantBinPath.Length > 0)
                {
                    sUsedBinPath = sVariantBinPath;
                }

                //remove bin
                sUsedBinPath = sUsedBinPath.ToUpper();
                string sInstallXmlPath = sUsedBinPath;
                // The path is uppercased first so that bin in any letter case is found. For
                // example, "C:\Prog\Bin" becomes "C:\PROG\BIN", IndexOf gives 8, and the result is
                // "C:\PROG\CFG". When BIN is absent or at position 0, the bin path is used
                // unchanged.
                int i = sInstallXmlPath.IndexOf("BIN");
                if (i > 0)
                {
                    sInstallXmlPath = sInstallXmlPath.Remove(i);
                    sInstallXmlPath += "CFG";
                }
                // getStringSetting returns an empty string when the file or setting is missing, so
                // the Trim below never meets null.
                string InstallAfApplicationModifier = getStringSetting(sInstallXmlPath + "\\install.xml", "INSTALL.AF.ApplicationModifier");
                InstallAfApplicationModifier = InstallAfApplicationModifier.Trim();
                if (string.Compare(InstallAfApplicationModifier, "Developer") == 0)
                {
                    //Developer
                    return @"C:\Users\Public\QUADATO\Developer";
                }

                //Station
                string stationPath = getStringSetting(sInstallXmlPath + "\\install.xml", "INSTALL.SYSTEM.PATH.XML.STATION");
                stationPath = resolveEnvPath(stationPath); //Consideration of path with Variables like %TMP%
                string quadato_data;
                // A UNC location such as \\server\share picks the UNC data entry, and other paths
                // use the local one; the chosen value then replaces the data placeholder in the
                // station path.
                if (new Uri(sInstallXmlPath + "\\install.xml").IsUnc)
                {
                    quadato_data = getStringSetting(sInstallXmlPath + "\\install.xml", "INSTALL.SYSTEM.PATH.DATA.QUADATO_DATA_UNC");
                }
                else
                {
                    quadato_data = getStringSetting(sInstallXmlPath + "\\install.xml", "INSTALL.SYSTEM.PATH.DATA.QUADATO_DATA_1");
                }
                stationPath = stationPath.Replace("$(QUADATO_DATA)", quadato_data);

                string sProductName = getStringSetting(sInstallXmlPath + "\\install.xml", "INSTALL.AF.ProductName");

                // The name combines the trimmed application modifier and the machine name, so
                // modifier "Station" on machine PC1 gives "Cache.STATION.Station.PC1.xml".
                string sCacheFileName = "Cache.STATION." + InstallAfApplicationModifier + "." + Environment.MachineName + ".xml";

                // Without the cache file, the fallback is the product folder under %PUBLIC%,
                // expanded through resolveEnvPath.
                if (!File.Exists(stationPath + "\\" + sCacheFileName))
                {
                    sLogFileDirectoryRet = "%PUBLIC%\\QUADATO\\" + sProductName;
                    sLogFileDirectoryRet = resolveEnvPath(sLogFileDirectoryRet);
                    return sLogFileDirectoryRet;
                }

                string sline = String.Empty;
                string sSearch = "<SystemMessages LogFilePath=";
                fileReader = new StreamReader(stationPath + "\\" + sCacheFileName);
                while ((sline = fileReader.ReadLine()) != null)
                {
                    sline = sline.Trim();
                    if (sline.StartsWith(sSearch))
                    {
                        // Skips the search text and the opening quote, keeps the text up to
                        // LogFileSize, trims it, then drops the closing quote. For <SystemMessages
                        // LogFilePath="D:\Logs" LogFileSize="10"> this gives D:\Logs"
                        // LogFileSize="10">, then D:\Logs", then D:\Logs. A matching line without
                        // LogFileSize makes Substring throw, and the exception is rethrown.
                        sline = sline.Substring(sSearch.Length + 1);
                        sline = sline.Substring(0, sline.IndexOf("LogFileSize"));
                        sline = sline.Trim();
                        sline = sline.Substring(0, sline.Length - 1);
                        break;
                    }
                }

                // If no line matches, sline is null once ReadLine runs out, so null is returned.
                sLogFileDirectoryRet = sline;
                return sLogFileDirectoryRet;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Reached after the rethrow as well, so the cache file is closed even when parsing
                // fails.
                if (fileReader != null)
                {
                    fileReader.Close();
                }
            }
        }


        /// <summary>
        /// Needs exactly one running QUADATO process; otherwise it shows an error and returns
        /// false. Once the notice is confirmed it returns true, even if adplus could not be
        /// started.
        /// </summary>
        public bool attachDebugger(string strPlatformPath)
        {
            bool bRet = false;
            // The output folder is deleted with its contents and recreated on every call, even
            // when the process checks below then fail, so each attach starts with an empty folder.
            string strOutputPathAdPlus = Path.GetTempPath() + "EMemoryDump\\AttachDebugger";
            if (Directory.Exists(strOutputPathAdPlus))
            {
                Directory.Delete(strOutputPathAdPlus, true);
            }
            Directory.CreateDirectory(strOutputPathAdPlus);

            string strAdPlusPath = strPlatformPath;

            Process[] ProcessList;
            // The lookup is by process name without the .exe extension.
            ProcessList = Process.GetProcessesByName("QUADATO");
            if (ProcessList.Length.Equals(0))
            {
                MessageBox.Show("No QUADATO.exe process is running - Please start one before attaching the debugger!", "Attach Debugger Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return bRet;
            }
            if (ProcessList.Length > 1)
            {
                MessageBox.Show("More than one QUADATO.exe process is running - Please make sure that only one is running before attaching the debugger!", "Attach Debugger Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return bRet;
            }

            string strMessage = "The debugger is now attached to QUADATO.exe process for the lifetime of that process ";
            strMessage += "until an unexpected exception occurs and the QUADATO.exe process quits unexpectedly, ";
            strMessage += "or until the debugger command line window is closed by user interaction.\n\n";
            strMessage += "Attention: The QUADATO.exe process is stopped when the debugger is detached.";
            DialogResult result = MessageBox.Show(strMessage, "Attach Debugger", MessageBoxButtons.OK, MessageBoxIcon.Information);
            if(result == DialogResult.OK)
            {
                Process p = new Process();
                try
                {
                    // The executable path is quoted so a platform path with spaces stays one
                    // argument; adplus.exe and adplusConfig.cfg are expected directly in
                    // strPlatformPath.
                    p.StartInfo.FileName = "\"" + strAdPlusPath + "\\adplus.exe\"";
                    // Passes the config file, the target process name and the output folder, with
                    // each path quoted.
                    p.StartInfo.Arguments = "-c \"" + strAdPlusPath + "\\adplusConfig.cfg\" -pn QUADATO.exe -o \"" + strOutputPathAdPlus + "\"";
                    p.StartInfo.Verb = "runas";   // Process must be started as 'Administrator'
                    p.Start();
                    // Blocks the calling thread, and with it the UI, until the debugger window is
                    // closed.
                    p.WaitForExit();
                    p.Close();
                }
                catch (Exception ex)
                {
                    // A failure to start, for example a declined elevation prompt, is only shown
                    // to the user.
                    MessageBox.Show(ex.Message);
                }
                bRet = true;
            }
            
            return bRet;
        }

        /// <summary>
        /// Expands %NAME% tokens from environment variables, including tokens found inside their
        /// values. Null and empty input come back unchanged. Fresh lists are made on each call, so
        /// cycle detection never carries over between calls.
        /// </summary>
        public string resolveEnvPath(string strPath)
        {
            if(strPath == null)
            {
                return strPath;
            }
            string strRet = strPath;
            if (strRet.Length == 0)
            {
                return strRet;
            }

            List<string> forbiddenVarsOfLevel = new List<string>();
            List<string> recursiveVars = new List<string>();
            return resolveEnvPathinternal(strPath, forbiddenVarsOfLevel, recursiveVars);
        }

        /// <summary>
        /// forbiddenVarsOfLevel holds the variables being expanded on the current chain of
        /// recursion and is copied per level. recursiveVars is one list shared by the whole call
        /// and records variables that refer back to themselves. Each pass examines only the first
        /// %...% pair, so an undefined or recursive first token stops the loop and any later tokens
        /// stay as they are.
        /// </summary>
        private string resolveEnvPathinternal(string strPath, List<string> forbiddenVarsOfLevel, List<string> recursiveVars)
        {
            if (strPath == null)
            {
                return strPath;
            }
            string strRet = strPath;
            if (strRet.Length == 0)
            {
                return strRet;
            }

            bool loopCondition = true;
            while (loopCondition)
            {
                loopCondition = false;
                int nPercentBegin = strRet.IndexOf("%");
                if (nPercentBegin >= 0) // '%' present
                {
                    int nPercentEnd = strRet.IndexOf("%", nPercentBegin + 1);
                    if (nPercentEnd >= 0) // token closed with '%'
                    {
                        // With TMP=C:\Temp, "%TMP%\x" gives token TMP, value C:\Temp and result
                        // "C:\Temp\x"; the next pass finds no % and ends.
                        string token = strRet.Substring(nPercentBegin + 1, nPercentEnd - nPercentBegin - 1);
                        string tokenVal = Environment.GetEnvironmentVariable(token);
                        if (tokenVal != null)
                        {
                            // prevent endless loop and lock the token replcement
                            if (!recursiveVars.Contains(token))
                            {
                                // Cycle example with A=%B% and B=%A%: resolving %A% recurses into
                                // %B% with [A], then into %A% with [B, A]. A is forbidden there,
                                // so it is added to recursiveVars, and %A% comes back unchanged
                                // through each level. At each level the next pass stops on the
                                // recorded A, so the result is %A%.
                                if (!forbiddenVarsOfLevel.Contains(token))
                                {
                                    List<String> newForbidden = new List<String>();
                                    newForbidden.Add(token);
                                    newForbidden.AddRange(forbiddenVarsOfLevel);
                                    tokenVal = resolveEnvPathinternal(tokenVal, newForbidden, recursiveVars);
                                    // Replace swaps every occurrence of this token, not just the
                                    // first.
                                    strRet = strRet.Replace("%" + token + "%", tokenVal);
                                    loopCondition = true;
                                }
                                else
                                {
                                    recursiveVars.Add(token);
                                }
                            }
                        }
                    }
                }
            }


            return strRet;

        }



        /// <summary>
        /// Copies dirCopySource itself, not just its contents, by appending the source's last path
        /// segment to the target: C:\A\Logs copied into D:\Out gives D:\Out\Logs. Subdirectories
        /// are copied first, by recursion with that new folder as the target, then the files, and
        /// existing files are overwritten.
        /// </summary>
        public void CopyDirectoryWithIncludedFiles(string dirCopySource, string dirCopyTarget)
        {
            //Copy subdirs with files
            string[] strDirList = Directory.GetDirectories(dirCopySource);

            // Create destination directory
            StringBuilder stbCopyTargetAndDir = new StringBuilder();
            stbCopyTargetAndDir.Append(dirCopyTarget);
            stbCopyTargetAndDir.Append(dirCopySource.Substring(dirCopySource.LastIndexOf("\\")));
            if (!Directory.Exists(stbCopyTargetAndDir.ToString()))
            {
                Directory.CreateDirectory(stbCopyTargetAndDir.ToString());
            }

            foreach (string strDir in strDirList)
            {
                string strDir2 = strDir;
                // Trims a trailing backslash so the recursive call's LastIndexOf finds the
                // directory name rather than the final character.
                if (strDir2.LastIndexOf("\\") == (strDir2.Length - 1))
                {
                    //remove last "\"
                    strDir2 = strDir2.Substring(0, strDir2.Length - 1);
                }
                CopyDirectoryWithIncludedFiles(strDir2, stbCopyTargetAndDir.ToString());
            }

            //Copy files of current dir
            string[] strFileList = Directory.GetFiles(dirCopySource);

            foreach (string strFile in strFileList)
            {
                StringBuilder stbFileCopyTarget = new StringBuilder();
                stbFileCopyTarget.Append(stbCopyTargetAndDir);
                // The file name keeps its leading backslash, so it appends directly to the target
                // folder path.
                stbFileCopyTarget.Append(strFile.Substring(strFile.LastIndexOf("\\")));
                File.Copy(strFile, stbFileCopyTarget.ToString(), true);
            }

        }


    }
}
