using System;
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>
    /// A test installation in a folder of the root named in upper case, since
    /// determineEplLogFileDirectory upper-cases its path; removed on Dispose. Sets PUBLIC for the
    /// time of the test.
    /// </summary>
    public class Installation : IDisposable
    {
        public readonly string Root = "/ELOGTEST" + Guid.NewGuid().ToString("N").ToUpper();
        private readonly string m_sPublic = Environment.GetEnvironmentVariable("PUBLIC");

        public Installation()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("PUBLIC", Root + "/PUBLIC");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PUBLIC", m_sPublic);
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Writes a file below Root, creating its folders.
        /// </summary>
        public string writeFile(string sRelativePath, string sContent)
        {
            string sFile = Root + "/" + sRelativePath;
            Directory.CreateDirectory(Path.GetDirectoryName(sFile));
            File.WriteAllText(sFile, sContent);
            return sFile;
        }

        /// <summary>
        /// Writes a settings file, as install.xml, in which each setting "A.B.C=value" stands in
        /// elements named A, B and C, nested, holding the value in a Val element.
        /// </summary>
        public string writeSettings(string sRelativePath, params string[] aSettings)
        {
            StringBuilder xml = new StringBuilder("<Settings>");
            foreach (string sSetting in aSettings)
            {
                int nEquals = sSetting.IndexOf('=');
                string[] aNames = sSetting.Substring(0, nEquals).Split('.');
                foreach (string sName in aNames)
                {
                    xml.Append("<S name=\"" + sName + "\">");
                }
                xml.Append("<Val>" + sSetting.Substring(nEquals + 1) + "</Val>");
                xml.Insert(xml.Length, "</S>", aNames.Length);
            }
            return writeFile(sRelativePath, xml.Append("</Settings>").ToString());
        }
    }
}
