/*
 * Resolves the database and configuration paths of an EPLAN installation from its install.xml,
 * read from the CFG folder derived from the variant bin path. The company, user and station paths
 * each get $(EPLAN_DATA) replaced by the data path and $(EPLAN) by an install path derived from
 * the bin path, then pass through resolveEnvPath. When SystemConfiguration.xml exists in the
 * configured folder, the settings of its last-used configuration replace all three paths. All work
 * happens in the constructor, so the public fields hold their results as soon as construction
 * returns.
 */
using ELogFileConfigTool.Properties;
using System;
using System.Linq;
using System.IO;

namespace ELogFileConfigTool
{
    internal class SystemConfiguration
    {
        /// <summary>
        /// Data root substituted for $(EPLAN_DATA). It is read from the UNC key when install.xml
        /// lies on a UNC share, and from the _1 key otherwise.
        /// </summary>
        public string sEplanData;
        public string sDatabasePath;
        public string sPathToCompanyDB;
        public string sPathToUserDB;
        public string sPathToStationDB;
        public string sInstallXml;
        public string sPathToSysConfFolder;
        /// <summary>
        /// Name of the last-used configuration; it stays null when SystemConfiguration.xml does not
        /// exist.
        /// </summary>
        public string sSystemConfigurationLastUsed;
        public string sSystemConfiguration;

        /// <summary>
        /// Constructor. Determines various properties such as Database paths, EPLAN installation paths and user or environment-specific path variables from the system configuration.
        /// </summary>
        /// <param name="strVariantBinPath">VariantBin directory path.</param>
        public SystemConfiguration(string strVariantBinPath)
        {
            // install.xml is looked for inside this CFG folder, which is also what $(CFG) and
            // $(CFG_VARIANT) resolve to.
            sDatabasePath = Base.getFilePath(strVariantBinPath) + "CFG";
            sInstallXml = sDatabasePath + "\\install.xml";

            // new Uri needs an absolute path here and throws for a relative one; IsUnc is true for
            // a path like \\server\share\CFG\install.xml.
            Uri uri = new Uri(sInstallXml);

            if (uri.IsUnc)
            {
                sEplanData = Base.Instance.getStringSetting(sInstallXml, "INSTALL.SYSTEM.PATH.DATA.EPLAN_DATA_UNC");
            }
            else
            {
                sEplanData = Base.Instance.getStringSetting(sInstallXml, "INSTALL.SYSTEM.PATH.DATA.EPLAN_DATA_1");
            }

            sPathToCompanyDB = Base.Instance.getStringSetting(sInstallXml, "INSTALL.SYSTEM.PATH.XML.COMPANY");
            sPathToCompanyDB = sPathToCompanyDB.Replace("$(EPLAN_DATA)", sEplanData);
            // $(EPLAN) resolves to the result of applying getFilePath twice to the variant bin
            // path, trimming trailing backslashes each time; the same derivation repeats for the
            // user, station and override paths.
            if (sPathToCompanyDB.Contains("$(EPLAN)"))
            {
                var trimChar = '\\';
                var sPathToBIN = Base.getFilePath(strVariantBinPath).TrimEnd(trimChar);
                var sEplanInstallPath = Base.getFilePath(sPathToBIN).TrimEnd(trimChar);
                sPathToCompanyDB = sPathToCompanyDB.Replace("$(EPLAN)", sEplanInstallPath);
            }

            sPathToCompanyDB = Base.Instance.resolveEnvPath(sPathToCompanyDB);
            sPathToUserDB = Base.Instance.getStringSetting(sInstallXml, "INSTALL.SYSTEM.PATH.XML.USER");
            sPathToUserDB = sPathToUserDB.Replace("$(EPLAN_DATA)", sEplanData);
            if (sPathToUserDB.Contains("$(EPLAN)"))
            {
                var trimChar = '\\';
                var sPathToBIN = Base.getFilePath(strVariantBinPath).TrimEnd(trimChar);
                var sEplanInstallPath = Base.getFilePath(sPathToBIN).TrimEnd(trimChar);
                sPathToUserDB = sPathToUserDB.Replace("$(EPLAN)", sEplanInstallPath);
            }

            sPathToUserDB = Base.Instance.resolveEnvPath(sPathToUserDB);
            sPathToStationDB = Base.Instance.getStringSetting(sInstallXml, "INSTALL.SYSTEM.PATH.XML.STATION");
            sPathToStationDB = sPathToStationDB.Replace("$(EPLAN_DATA)", sEplanData);
            if (sPathToStationDB.Contains("$(EPLAN)"))
            {
                var trimChar = '\\';
                var sPathToBIN = Base.getFilePath(strVariantBinPath).TrimEnd(trimChar);
                var sEplanInstallPath = Base.getFilePath(sPathToBIN).TrimEnd(trimChar);
                sPathToStationDB = sPathToStationDB.Replace("$(EPLAN)", sEplanInstallPath);
            }

            sPathToStationDB = Base.Instance.resolveEnvPath(sPathToStationDB);
            // The configuration folder only gets $(EPLAN_DATA), $(CFG) and $(CFG_VARIANT)
            // substituted, with both CFG tokens mapped to the same database path.
            sPathToSysConfFolder = Base.Instance.getStringSetting(sInstallXml, "INSTALL.SYSTEM.SystemConfiguration.Path");
            sPathToSysConfFolder = sPathToSysConfFolder.Replace("$(EPLAN_DATA)", sEplanData);
            sPathToSysConfFolder = sPathToSysConfFolder.Replace("$(CFG)", sDatabasePath);
            sPathToSysConfFolder = sPathToSysConfFolder.Replace("$(CFG_VARIANT)", sDatabasePath);
            // The configuration file name is fixed; only its folder varies with the install
            // settings.
            sSystemConfiguration = sPathToSysConfFolder + "\\SystemConfiguration.xml";

            // Without this file, the install.xml paths resolved above are kept unchanged.
            if (System.IO.File.Exists(sSystemConfiguration))
            {
                sSystemConfigurationLastUsed = Base.Instance.getStringSetting(sSystemConfiguration, "INSTALL.SYSTEM.Configuration.SystemConfiguration.LastUsed");
                // The last-used name is spliced into the key: for a name Default this reads
                // ...SystemConfiguration.Default.Data.UserSettingsPath, and the station and
                // company keys follow the same pattern.
                string strPath = Base.Instance.getStringSetting(sSystemConfiguration, "INSTALL.SYSTEM.Configuration.SystemConfiguration." + sSystemConfigurationLastUsed + ".Data.UserSettingsPath");
                strPath = strPath.Replace("$(EPLAN_DATA)", sEplanData);
                if (strPath.Contains("$(EPLAN)"))
                {
                    var trimChar = '\\';
                    var sPathToBIN = Base.getFilePath(strVariantBinPath).TrimEnd(trimChar);
                    var sEplanInstallPath = Base.getFilePath(sPathToBIN).TrimEnd(trimChar);
                    strPath = strPath.Replace("$(EPLAN)", sEplanInstallPath);
                }

                // These override paths are resolved as the install.xml paths are.
                sPathToUserDB = Base.Instance.resolveEnvPath(strPath);
                strPath = Base.Instance.getStringSetting(sSystemConfiguration, "INSTALL.SYSTEM.Configuration.SystemConfiguration." + sSystemConfigurationLastUsed + ".Data.StationSettingsPath");
                strPath = strPath.Replace("$(EPLAN_DATA)", sEplanData);
                if (strPath.Contains("$(EPLAN)"))
                {
                    var trimChar = '\\';
                    var sPathToBIN = Base.getFilePath(strVariantBinPath).TrimEnd(trimChar);
                    var sEplanInstallPath = Base.getFilePath(sPathToBIN).TrimEnd(trimChar);
                    strPath = strPath.Replace("$(EPLAN)", sEplanInstallPath);
                }

                sPathToStationDB = Base.Instance.resolveEnvPath(strPath);
                strPath = Base.Instance.getStringSetting(sSystemConfiguration, "INSTALL.SYSTEM.Configuration.SystemConfiguration." + sSystemConfigurationLastUsed + ".Data.CompanySettingsPath");
                strPath = strPath.Replace("$(EPLAN_DATA)", sEplanData);
                if (strPath.Contains("$(EPLAN)"))
                {
                    var trimChar = '\\';
                    var sPathToBIN = Base.getFilePath(strVariantBinPath).TrimEnd(trimChar);
                    var sEplanInstallPath = Base.getFilePath(sPathToBIN).TrimEnd(trimChar);
                    strPath = strPath.Replace("$(EPLAN)", sEplanInstallPath);
                }

                // Each override is assigned whatever the earlier install.xml value was, so after
                // this block the three paths reflect only the last-used configuration.
                sPathToCompanyDB = Base.Instance.resolveEnvPath(strPath);
            }
        }
    }
}
