/*
 * Keeps handles to three LocalDumps registry keys in fields and drives them through the Enabled
 * property. Reading it opens the main key lazily and read-only. Setting it true creates all three
 * keys and writes DumpFolder and DumpCount; setting it false deletes them and drops the handles.
 * Failures are written to the ILogger and, apart from some delete cases, lead to setElevated.
 * setElevated checks IsElevated and either only logs or offers a restart through the runas verb.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;


namespace ELogFileConfigTool
{
    /// <summary>
    /// Switches Windows Error Reporting local dumps on or off for QUADATO.exe, W3UD.exe and W3U.exe
    /// by creating or deleting their LocalDumps keys under HKLM. Writing there needs administrator
    /// rights, and failures lead to an offer to restart elevated.
    /// </summary>
    public class MemoryDump
    {
        /// <summary>
        /// Receives exception text and status messages; it is used whenever a setter fails or a
        /// restart is offered.
        /// </summary>
        private ILogger m_pLogger;
        /// <summary>
        /// Handle to the main key. In the getter's view, null means the key is absent; after
        /// enabling it holds the writable handle.
        /// </summary>
        private RegistryKey m_regKeySystemMemoryDump;
        private RegistryKey m_regKeySystemMemoryDumpW3ud;
        private RegistryKey m_regKeySystemMemoryDumpW3u;
        /// <summary>
        /// Set once the getter has opened the main key, and cleared only after a successful disable
        /// so the next read opens the key again.
        /// </summary>
        private bool m_bRegistryKeyInitialized;
        private string m_sSubkeyPath = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\QUADATO.exe";
        /// <summary>
        /// Written as DumpCount on all three keys; the constructor overwrites this default.
        /// </summary>
        private int m_nMaximalNumberOfDumps = 5;

        public MemoryDump(ILogger logger, int nMaximalNumberOfDumps)
        {
            m_pLogger = logger;
            m_nMaximalNumberOfDumps = nMaximalNumberOfDumps;
        }

        /// <summary>
        /// Reports only whether the QUADATO.exe key exists. The key is opened read-only once and
        /// cached until dumps are disabled successfully.
        /// </summary>
        public bool Enabled
        {
            get
            {
                if (!m_bRegistryKeyInitialized)
                {
                    m_bRegistryKeyInitialized = true;

                    // use the 64-bit view of HKLM
                    m_regKeySystemMemoryDump = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine, RegistryView.Registry64).
                        OpenSubKey(m_sSubkeyPath, false);
                }

                // OpenSubKey returns null for a missing key, so this is false when dumps are off;
                // enabling through the setter makes it true without reopening.
                return m_regKeySystemMemoryDump != null;
            }

            set
            {
                if (value)
                {
                    try
                    {
                        // The three keys are created while they are not all held writable yet;
                        // this replaces the getter's read-only QUADATO.exe key. CreateSubKey opens
                        // an existing key writable rather than failing.
                        if(m_regKeySystemMemoryDump == null || m_regKeySystemMemoryDumpW3u == null)
                        {
                            m_regKeySystemMemoryDump = RegistryKey.OpenBaseKey(
                                RegistryHive.LocalMachine, RegistryView.Registry64).
                                CreateSubKey(m_sSubkeyPath);
                            m_regKeySystemMemoryDumpW3ud = RegistryKey.OpenBaseKey(
                                RegistryHive.LocalMachine, RegistryView.Registry64).
                                CreateSubKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\W3UD.exe");
                            m_regKeySystemMemoryDumpW3u = RegistryKey.OpenBaseKey(
                                RegistryHive.LocalMachine, RegistryView.Registry64).
                                CreateSubKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\W3U.exe");

                        }
                        // A null main key skips writing values to all three keys.
                        if (m_regKeySystemMemoryDump != null)
                        {
                            // TEMP is expanded now from this process, so TEMP=C:\Temp gives
                            // C:\Temp\EMemoryDump; the int count is stored as a DWORD.
                            string sDumpFolder = Environment.GetEnvironmentVariable("TEMP") + "\\EMemoryDump";
                            m_regKeySystemMemoryDump.SetValue("DumpFolder", sDumpFolder);
                            m_regKeySystemMemoryDump.SetValue("DumpCount", m_nMaximalNumberOfDumps);

                            m_regKeySystemMemoryDumpW3u.SetValue("DumpFolder", sDumpFolder);
                            m_regKeySystemMemoryDumpW3u.SetValue("DumpCount", m_nMaximalNumberOfDumps);

                            m_regKeySystemMemoryDumpW3ud.SetValue("DumpFolder", sDumpFolder);
                            m_regKeySystemMemoryDumpW3ud.SetValue("DumpCount", m_nMaximalNumberOfDumps);
                        }
                    }
                    catch (System.Security.SecurityException ex)
                    {
                        // Each failure while enabling is logged and then leads to the offer to
                        // restart elevated.
                        m_pLogger.writeOutputToTextBox("Exception: " + ex.Message);
                        setElevated(true);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        m_pLogger.writeOutputToTextBox("Exception: " + ex.Message);
                        setElevated(true);
                    }
                    catch (Exception ex)
                    {
                        m_pLogger.writeOutputToTextBox("Exception: " + ex.Message);
                        setElevated(true);
                    }
                }
                else
                {
                    // remove the information from the registry
                    try
                    {
                        // DeleteSubKeyTree throws ArgumentException when a W3UD or W3U key is
                        // absent; a missing QUADATO.exe key is passed over.
                        RegistryKey.OpenBaseKey(
                            RegistryHive.LocalMachine, RegistryView.Registry64).
                            DeleteSubKeyTree(m_sSubkeyPath, false);
                        // The cached handle is closed only after the delete succeeded; until then
                        // the getter keeps reporting the key.
                        if (m_regKeySystemMemoryDump != null)
                        {
                            m_regKeySystemMemoryDump.Close();
                            m_regKeySystemMemoryDump = null;
                        }

                        RegistryKey.OpenBaseKey(
                            RegistryHive.LocalMachine, RegistryView.Registry64).
                            DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\W3UD.exe");
                        RegistryKey.OpenBaseKey(
                            RegistryHive.LocalMachine, RegistryView.Registry64).
                            DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\W3U.exe");
                        if (m_regKeySystemMemoryDumpW3ud != null)
                        {
                            m_regKeySystemMemoryDumpW3ud.Close();
                            m_regKeySystemMemoryDumpW3ud = null;
                        }
                        if (m_regKeySystemMemoryDumpW3u != null)
                        {
                            m_regKeySystemMemoryDumpW3u.Close();
                            m_regKeySystemMemoryDumpW3u = null;
                        }
                        // Reached only if all three deletes succeed, so the next read of Enabled
                        // opens the key again.
                        m_bRegistryKeyInitialized = false;
                    }
                    catch (System.Security.SecurityException ex)
                    {
                        m_pLogger.writeOutputToTextBox("Exception: " + ex.Message);
                        setElevated(false);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        m_pLogger.writeOutputToTextBox("Exception: " + ex.Message);
                        setElevated(false);
                    }
                    catch (ArgumentException ex)
                    {
                        m_pLogger.writeOutputToTextBox("Exception: " + ex.Message);
                        if (m_regKeySystemMemoryDump != null) //When the key is not existing it will be there no exceptions, so suppress here.
                        {
                            setElevated(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is only logged, with no restart offer, and the cached
                        // handles stay as they were.
                        m_pLogger.writeOutputToTextBox("Exception: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        public bool IsElevated
        {
            get
            {
                var id = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(id);

                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// When not elevated, it asks the user and, on OK, starts the entry assembly again with
        /// this process's command line and working directory through the runas verb. It then exits
        /// this application. Cancel leaves the program running without the requested change.
        /// </summary>
        private void setElevated(bool bSet)
        {
            // Restart program and run as admin
            if (IsElevated)
            {
                m_pLogger.writeOutputToTextBox("Already with elevated permissions");
            }
            else
            {
                m_pLogger.writeOutputToTextBox("Restarting with elevated permissions...", true);

                var exeName = Assembly.GetEntryAssembly().Location;

                var startInfo = new ProcessStartInfo(exeName, Environment.CommandLine);
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
                startInfo.WorkingDirectory = Environment.CurrentDirectory;

                var p = new Process() { EnableRaisingEvents = true, StartInfo = startInfo };
                var result = MessageBox.Show("The program requires you to have administrator rights to continue, click [OK] to restart the program with administrator rights.", "Restart program", MessageBoxButtons.OKCancel);
                if (result == DialogResult.OK)
                {
                    try
                    {
                        p.Start();
                        // Exit is reached only after Start succeeded, so a declined or failed
                        // launch leaves this instance running and logs the exception.
                        Application.Exit();
                    }
                    catch (Exception ex)
                    {
                        m_pLogger.writeOutputToTextBox("Exception running process as administrator: " + ex.Message);
                    }
                }
            }
        }
    }
}
