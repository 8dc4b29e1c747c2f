/*
 * Tests Base's setting reader, its environment expansion and its log-directory lookup, and
 * SystemConfiguration, on install.xml files that Installation writes below a fresh upper-case
 * root. Expected paths mix slashes: the root and PUBLIC are slash paths, and the code under test
 * joins its parts with backslashes. Dispose removes the installation and clears the three ELOG_
 * variables the tests set, so no test sees another's environment.
 */
using ELogFileConfigTool;
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Base and SystemConfiguration on install.xml files written here, with backslash paths as
    /// the code builds them (MONO_IOMAP=all).
    /// </summary>
    public class BaseTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a class instance for each Fact, so every test gets its own root and PUBLIC
        /// value.
        /// </summary>
        private readonly Installation m_installation = new Installation();

        public void Dispose()
        {
            m_installation.Dispose();
            Environment.SetEnvironmentVariable("ELOG_INNER", null);
            Environment.SetEnvironmentVariable("ELOG_OUTER", null);
            Environment.SetEnvironmentVariable("ELOG_SELF", null);
        }

        [Fact]
        public void GetStringSetting_MatchesNamesInDocumentOrder()
        {
            string sFile = m_installation.writeFile("install.xml",
                "<Settings><S name=\"A\"/><S name=\"B\"><Val>b</Val></S><S name=\"C\"><Other/><Val>c</Val></S><Val>later</Val></Settings>");

            // Names match in document order, not by nesting: A matches the first S, C the third,
            // and the first Val after that match is "c", not the later one.
            Assert.Equal("c", Base.Instance.getStringSetting(sFile, "A.C"));
            // B comes before C in the document, so the reversed order finds nothing and yields an
            // empty string.
            Assert.Equal("", Base.Instance.getStringSetting(sFile, "C.B"));
            Assert.Equal("", Base.Instance.getStringSetting(sFile, "A.D"));
            // A missing file also yields an empty string rather than an exception.
            Assert.Equal("", Base.Instance.getStringSetting(sFile + ".missing", "A.C"));
            // The file is closed after each read, so it can be written again.
            File.WriteAllText(sFile, "<Settings/>");
        }

        [Fact]
        public void ResolveEnvPath_ExpandsNestedVariables()
        {
            Environment.SetEnvironmentVariable("ELOG_INNER", "/data");
            Environment.SetEnvironmentVariable("ELOG_OUTER", "%ELOG_INNER%\\logs");

            // Trace: %ELOG_OUTER% becomes %ELOG_INNER%\logs, which becomes /data\logs; the
            // trailing %ELOG_INNER% becomes /data.
            Assert.Equal("/data\\logs\\x/data", Base.Instance.resolveEnvPath("%ELOG_OUTER%\\x%ELOG_INNER%"));
        }

        [Fact]
        public void ResolveEnvPath_StopsAtSelfReferenceOrUnsetVariable()
        {
            Environment.SetEnvironmentVariable("ELOG_INNER", "/data");
            Environment.SetEnvironmentVariable("ELOG_SELF", "%ELOG_SELF%\\more");

            // The self reference is expanded once and then left, instead of growing without end.
            Assert.Equal("%ELOG_SELF%\\more", Base.Instance.resolveEnvPath("%ELOG_SELF%"));
            // Expansion stops at the unset variable: the ELOG_INNER after it, though set, stays as
            // written.
            Assert.Equal("%ELOG_UNSET%\\%ELOG_INNER%", Base.Instance.resolveEnvPath("%ELOG_UNSET%\\%ELOG_INNER%"));
        }

        [Fact]
        public void DetermineEplLogFileDirectory_VariantWinsAndDeveloperHasFixedFolder()
        {
            // The platform says Station with a product name, and the variant says Developer with
            // spaces around it.
            m_installation.writeSettings("PLATFORM/CFG/install.xml", "INSTALL.AF.ApplicationModifier=Station", "INSTALL.AF.ProductName=Prod");
            m_installation.writeSettings("VARIANT/CFG/install.xml", "INSTALL.AF.ApplicationModifier= Developer ");
            string sPlatformBinPath = m_installation.Root + "\\PLATFORM\\BIN";

            // With a variant bin path its Developer modifier wins, and the spaces do not matter,
            // giving a fixed folder independent of PUBLIC.
            Assert.Equal(@"C:\Users\Public\QUADATO\Developer", Base.Instance.determineEplLogFileDirectory(m_installation.Root + "\\VARIANT\\BIN", sPlatformBinPath));
            // Without a variant the directory is PUBLIC, then QUADATO, then the platform's
            // ProductName.
            Assert.Equal(m_installation.Root + "/PUBLIC\\QUADATO\\Prod", Base.Instance.determineEplLogFileDirectory("", sPlatformBinPath));
        }

        [Fact]
        public void DetermineEplLogFileDirectory_ReadsLogFilePathOfStationCache()
        {
            // The station path uses a placeholder that the DATA entry ending in _1 fills, pointing
            // at Root\DATA\STATION.
            m_installation.writeSettings("PLATFORM/CFG/install.xml",
                "INSTALL.AF.ApplicationModifier=Station",
                "INSTALL.SYSTEM.PATH.XML.STATION=$(QUADATO_DATA)\\STATION",
                "INSTALL.SYSTEM.PATH.DATA.QUADATO_DATA_1=" + m_installation.Root + "\\DATA");
            // The cache file name carries the station modifier and the machine name, and its
            // SystemMessages element holds the LogFilePath.
            m_installation.writeFile("DATA/STATION/Cache.STATION.Station." + Environment.MachineName + ".xml",
                "<Cache>\n  <SystemMessages LogFilePath=\"/logs/station\" LogFileSize=\"5\"/>\n</Cache>");

            Assert.Equal("/logs/station", Base.Instance.determineEplLogFileDirectory("", m_installation.Root + "\\PLATFORM\\BIN"));
        }

        [Fact]
        public void SystemConfiguration_ReplacesPlaceholdersInPaths()
        {
            // A placeholder with a DATA entry takes that entry's value; $(EPLAN) with no entry
            // resolves to the installation root, the parent of the BIN folder's parent.
            m_installation.writeSettings("VARIANT/CFG/install.xml",
                "INSTALL.SYSTEM.PATH.DATA.EPLAN_DATA_1=/data",
                "INSTALL.SYSTEM.PATH.XML.COMPANY=$(EPLAN_DATA)\\COMPANY",
                "INSTALL.SYSTEM.PATH.XML.USER=$(EPLAN)\\USER",
                "INSTALL.SYSTEM.PATH.XML.STATION=$(EPLAN_DATA)\\$(EPLAN)");

            SystemConfiguration systemConfiguration = new SystemConfiguration(m_installation.Root + "\\VARIANT\\BIN");

            // The install.xml path is derived by replacing BIN with CFG\install.xml.
            Assert.Equal(m_installation.Root + "\\VARIANT\\CFG\\install.xml", systemConfiguration.sInstallXml);
            Assert.Equal("/data\\COMPANY", systemConfiguration.sPathToCompanyDB);
            Assert.Equal(m_installation.Root + "\\USER", systemConfiguration.sPathToUserDB);
            Assert.Equal("/data\\" + m_installation.Root, systemConfiguration.sPathToStationDB);
        }

        [Fact]
        public void SystemConfiguration_LastUsedConfigurationOverridesPaths()
        {
            Environment.SetEnvironmentVariable("ELOG_INNER", "/data");
            // The SystemConfiguration.Path setting points at the variant's CFG folder, where
            // SystemConfiguration.xml is written next.
            m_installation.writeSettings("VARIANT/CFG/install.xml",
                "INSTALL.SYSTEM.PATH.DATA.EPLAN_DATA_1=/eplandata",
                "INSTALL.SYSTEM.PATH.XML.COMPANY=/company",
                "INSTALL.SYSTEM.SystemConfiguration.Path=$(CFG)");
            // LastUsed selects the Test block, so Other's company path is ignored and Test's paths
            // replace the install.xml ones.
            m_installation.writeSettings("VARIANT/CFG/SystemConfiguration.xml",
                "INSTALL.SYSTEM.Configuration.SystemConfiguration.LastUsed=Test",
                "INSTALL.SYSTEM.Configuration.SystemConfiguration.Other.Data.CompanySettingsPath=/other",
                "INSTALL.SYSTEM.Configuration.SystemConfiguration.Test.Data.UserSettingsPath=$(EPLAN)\\U",
                "INSTALL.SYSTEM.Configuration.SystemConfiguration.Test.Data.StationSettingsPath=%ELOG_INNER%\\s",
                "INSTALL.SYSTEM.Configuration.SystemConfiguration.Test.Data.CompanySettingsPath=$(EPLAN_DATA)\\c");

            SystemConfiguration systemConfiguration = new SystemConfiguration(m_installation.Root + "\\VARIANT\\BIN");

            // The install.xml value /company is overridden; the placeholder in Test's path still
            // resolves from install.xml's DATA entry.
            Assert.Equal("/eplandata\\c", systemConfiguration.sPathToCompanyDB);
            Assert.Equal(m_installation.Root + "\\U", systemConfiguration.sPathToUserDB);
            // Environment variables in the chosen configuration are expanded too.
            Assert.Equal("/data\\s", systemConfiguration.sPathToStationDB);
        }
    }
}
