/*
 * Tests MainForm as Program creates it, with the platform bin path of a fresh Installation and no
 * variant, reading its output text box and driving the check box and buttons found by their text.
 * Memory dump state is checked in the LocalDumps keys of the 64-bit local machine registry view.
 * The constructor and Dispose delete the three keys, so every test starts and ends without them.
 * The form is disposed in each test before Dispose removes the installation.
 */
using ELogFileConfigTool;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// MainForm as Program creates it, under Xvfb and Mono's registry.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// The trailing backslash lets key names be appended directly.
        /// </summary>
        private const string LocalDumps = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\";
        private static readonly string[] DumpKeys = { "QUADATO.exe", "W3UD.exe", "W3U.exe" };
        private readonly Installation m_installation = new Installation();

        public MainFormTests()
        {
            deleteDumpKeys();
        }

        public void Dispose()
        {
            deleteDumpKeys();
            m_installation.Dispose();
        }

        private static RegistryKey localMachine()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        private static void deleteDumpKeys()
        {
            foreach (string sKey in DumpKeys)
            {
                // throwOnMissingSubKey false lets absent keys be skipped silently.
                localMachine().DeleteSubKeyTree(LocalDumps + sKey, false);
            }
        }

        private static string output(MainForm form)
        {
            // Only top-level controls are searched; the panel's check box and buttons are not, so
            // the text box is the single TextBox.
            return form.Controls.OfType<TextBox>().Single().Text;
        }

        private static T command<T>(MainForm form, string sText) where T : Control
        {
            // The commands sit inside the FlowLayoutPanel and are told apart by their captions.
            return form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<T>().Single(c => c.Text == sText);
        }

        [Fact]
        public void Start_ShowsLogFileDirectoryAndConfigurationPaths()
        {
            m_installation.writeSettings("PLATFORM/CFG/install.xml",
                "INSTALL.AF.ApplicationModifier=Station",
                "INSTALL.AF.ProductName=Prod",
                "INSTALL.SYSTEM.PATH.XML.COMPANY=/company",
                "INSTALL.SYSTEM.PATH.XML.USER=/user",
                "INSTALL.SYSTEM.PATH.XML.STATION=/station");

            using (MainForm form = new MainForm(m_installation.Root + "\\PLATFORM\\BIN", ""))
            {
                // Five lines, each ended by NewLine, so the joined string ends with an empty
                // element.
                Assert.Equal(string.Join(Environment.NewLine,
                    "Log file directory: " + m_installation.Root + "/PUBLIC\\QUADATO\\Prod",
                    "install.xml: " + m_installation.Root + "\\PLATFORM\\CFG\\install.xml",
                    "Company: /company",
                    "User: /user",
                    "Station: /station",
                    ""), output(form));
            }
        }

        [Fact]
        public void MemoryDumpBox_CreatesAndRemovesLocalDumpsKeys()
        {
            using (MainForm form = new MainForm(m_installation.Root + "\\PLATFORM\\BIN", ""))
            {
                CheckBox checkBox = command<CheckBox>(form, "Memory dumps");
                // No LocalDumps key exists, so the box starts unchecked.
                Assert.False(checkBox.Checked);

                // Setting Checked raises CheckedChanged, which switches the dumps through
                // MainForm's handler.
                checkBox.Checked = true;
                foreach (string sKey in DumpKeys)
                {
                    using (RegistryKey key = localMachine().OpenSubKey(LocalDumps + sKey))
                    {
                        // DumpFolder is expected under the TEMP variable with a backslash, and
                        // DumpCount is the 5 that MainForm passes.
                        Assert.Equal(Environment.GetEnvironmentVariable("TEMP") + "\\EMemoryDump", key.GetValue("DumpFolder"));
                        Assert.Equal(5, key.GetValue("DumpCount"));
                    }
                }

                checkBox.Checked = false;
                Assert.All(DumpKeys, sKey => Assert.Null(localMachine().OpenSubKey(LocalDumps + sKey)));
                Assert.False(checkBox.Checked);
            }
        }

        [Fact]
        public void MemoryDumpBox_UncheckingAbsentKeysWritesExceptionWithoutRestart()
        {
            // Only the first of the three keys exists before the form is made.
            localMachine().CreateSubKey(LocalDumps + "QUADATO.exe").Close();

            using (MainForm form = new MainForm(m_installation.Root + "\\PLATFORM\\BIN", ""))
            {
                CheckBox checkBox = command<CheckBox>(form, "Memory dumps");
                // That single key is enough for the box to start checked.
                Assert.True(checkBox.Checked);

                checkBox.Checked = false;

                // The existing key is removed although the other two are absent.
                Assert.Null(localMachine().OpenSubKey(LocalDumps + "QUADATO.exe"));
                Assert.Contains("Exception: ", output(form));
                // The failure on the absent keys is written as an exception, without any message
                // containing "elevated".
                Assert.DoesNotContain("elevated", output(form));
                Assert.False(checkBox.Checked);
            }
        }

        [Fact]
        public void MemoryDump_EnablingOverExistingKeyWritesAllKeys()
        {
            localMachine().CreateSubKey(LocalDumps + "QUADATO.exe").Close();

            using (MainForm form = new MainForm(m_installation.Root + "\\PLATFORM\\BIN", ""))
            {
                // A second MemoryDump on the same form, with count 3, reads the same registry
                // state.
                MemoryDump memoryDump = new MemoryDump(form, 3);
                Assert.True(memoryDump.Enabled);

                // Enabling while already enabled still writes all three keys, each with the new
                // count.
                memoryDump.Enabled = true;

                Assert.DoesNotContain("Exception: ", output(form));
                foreach (string sKey in DumpKeys)
                {
                    using (RegistryKey key = localMachine().OpenSubKey(LocalDumps + sKey))
                    {
                        Assert.Equal(3, key.GetValue("DumpCount"));
                    }
                }
            }
        }

        [Fact]
        public void AttachDebugger_WithoutQuadatoShowsErrorAndEmptiesOutputFolder()
        {
            // The debugger's output folder below the temp path holds a stale file, which the click
            // is expected to clear.
            string sOutputFolder = Path.GetTempPath() + "EMemoryDump/AttachDebugger";
            Directory.CreateDirectory(sOutputFolder);
            File.WriteAllText(sOutputFolder + "/earlier.log", "");
            string sBoxTitle = null;

            // The Windows Forms timer ticks on the UI thread while the modal box runs its own
            // message loop, so its handler can close the box while PerformClick is still blocked.
            using (MainForm form = new MainForm(m_installation.Root + "\\PLATFORM\\BIN", ""))
            using (Timer timer = new Timer { Interval = 100 })
            {
                // Closes the error box, which is modal, once it is up.
                timer.Tick += (sender, e) =>
                {
                    // Any open form other than the main window is taken to be the error box.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (box != null)
                    {
                        sBoxTitle = box.Text;
                        box.Close();
                    }
                };
                // Showing the form puts it in Application.OpenForms, where the tick handler tells
                // it apart from the box.
                form.Show();
                timer.Start();
                command<Button>(form, "Attach debugger").PerformClick();
            }

            // The title is checked only after the box has closed and PerformClick has returned.
            Assert.Equal("Attach Debugger Error", sBoxTitle);
            Assert.Empty(Directory.GetFileSystemEntries(sOutputFolder));
        }
    }
}
