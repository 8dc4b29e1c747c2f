/*
 * Builds a window with a command panel above a read-only output text box, and routes every report
 * into that box through writeOutputToTextBox. The constructor asks Base for the log file directory
 * and SystemConfiguration for the install.xml and database paths. Each step writes either its
 * result or the exception's message, so a failure in one still lets the other step run and the
 * window open. The MemoryDump gets this form as its logger. The platform bin path and the log
 * directory are kept for the two buttons, which call Base later.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ELogFileConfigTool
{
    /// <summary>
    /// Main window: shows the log file directory and the configuration paths, switches memory
    /// dumps, attaches the debugger and copies the log file directory. MemoryDump writes to its
    /// output text box.
    /// </summary>
    public class MainForm : Form, ILogger
    {
        private string m_sPlatformBinPath;
        /// <summary>
        /// Stays empty when the lookup in the constructor throws, and the copy button then passes
        /// the empty string on.
        /// </summary>
        private string m_sLogFileDirectory = string.Empty;
        private MemoryDump m_memoryDump;
        private TextBox m_textBoxOutput;
        private CheckBox m_checkBoxMemoryDump;

        public MainForm(string sPlatformBinPath, string sVariantBinPath)
        {
            m_sPlatformBinPath = sPlatformBinPath;

            Text = "ELogFileConfigTool";
            ClientSize = new Size(720, 400);
            m_textBoxOutput = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
            m_checkBoxMemoryDump = new CheckBox { Text = "Memory dumps", AutoSize = true };
            Button buttonAttachDebugger = new Button { Text = "Attach debugger", AutoSize = true };
            Button buttonCopyLogFiles = new Button { Text = "Copy log files", AutoSize = true };
            FlowLayoutPanel panelCommands = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            panelCommands.Controls.AddRange(new Control[] { m_checkBoxMemoryDump, buttonAttachDebugger, buttonCopyLogFiles });
            // The fill-docked text box is added before the top-docked panel because docking lays
            // out the collection from its last control back, so the panel claims the top strip
            // first and the text box fills what is left.
            Controls.Add(m_textBoxOutput);
            Controls.Add(panelCommands);

            try
            {
                m_sLogFileDirectory = Base.Instance.determineEplLogFileDirectory(sVariantBinPath, sPlatformBinPath);
                writeOutputToTextBox("Log file directory: " + m_sLogFileDirectory);
            }
            catch (Exception ex)
            {
                writeOutputToTextBox("Exception: " + ex.Message);
            }

            try
            {
                // The variant bin path wins where it is given, as in determineEplLogFileDirectory.
                SystemConfiguration systemConfiguration = new SystemConfiguration(sVariantBinPath.Length > 0 ? sVariantBinPath : sPlatformBinPath);
                writeOutputToTextBox("install.xml: " + systemConfiguration.sInstallXml);
                writeOutputToTextBox("Company: " + systemConfiguration.sPathToCompanyDB);
                writeOutputToTextBox("User: " + systemConfiguration.sPathToUserDB);
                writeOutputToTextBox("Station: " + systemConfiguration.sPathToStationDB);
            }
            catch (Exception ex)
            {
                writeOutputToTextBox("Exception: " + ex.Message);
            }

            // The 5 is the DumpCount that the tests find in each LocalDumps key once the box is
            // checked.
            m_memoryDump = new MemoryDump(this, 5);
            // The box takes its first state before the handler is attached, so this assignment
            // does not switch dumps.
            m_checkBoxMemoryDump.Checked = m_memoryDump.Enabled;
            m_checkBoxMemoryDump.CheckedChanged += checkBoxMemoryDump_CheckedChanged;
            buttonAttachDebugger.Click += buttonAttachDebugger_Click;
            buttonCopyLogFiles.Click += buttonCopyLogFiles_Click;
        }

        public void writeOutputToTextBox(string sMessage, bool bShowImmediately = false)
        {
            // Every message ends in a line break, so the output always ends with an empty last
            // line, as MainFormTests expects.
            m_textBoxOutput.AppendText(sMessage + Environment.NewLine);
            if (bShowImmediately)
            {
                // Refresh paints the box synchronously, before the caller blocks in a modal box or
                // exits.
                m_textBoxOutput.Refresh();
            }
        }

        private void checkBoxMemoryDump_CheckedChanged(object sender, EventArgs e)
        {
            m_memoryDump.Enabled = m_checkBoxMemoryDump.Checked;
            // Reading Enabled back makes the box show the real state when the setter did not take
            // effect, for example an unchecked box after a failed removal.
            m_checkBoxMemoryDump.Checked = m_memoryDump.Enabled;
        }

        private void buttonAttachDebugger_Click(object sender, EventArgs e)
        {
            Base.Instance.attachDebugger(m_sPlatformBinPath);
        }

        /// <summary>
        /// Copies the log file directory into the EMemoryDump folder of the temp path, where the
        /// dumps and the debugger's output go too.
        /// </summary>
        private void buttonCopyLogFiles_Click(object sender, EventArgs e)
        {
            // GetTempPath ends with a separator, so the folder lies directly in the temp
            // directory.
            string sTarget = Path.GetTempPath() + "EMemoryDump";
            try
            {
                // Errors, including those from an empty source after a failed lookup, only reach
                // the output.
                Base.Instance.CopyDirectoryWithIncludedFiles(m_sLogFileDirectory, sTarget);
                writeOutputToTextBox("Log files copied to " + sTarget);
            }
            catch (Exception ex)
            {
                writeOutputToTextBox("Exception: " + ex.Message);
            }
        }
    }
}
