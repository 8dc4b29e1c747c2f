/*
 * Loads BrareLor.exe from the test output folder and calls its non-public static Main with the
 * console redirected, then checks the printed messages and the CSV file. createDatabase builds a
 * SQLite log.eldb in a per-instance temp folder. Its TSchemeVersion table has one row per scheme,
 * giving the session table, the message table, the CSV header and a query. The queries name
 * TSysMsg and TSysSession, and the expected error text "SELECT Id FROM M2" shows these names
 * replaced by the scheme's own tables before running. Dispose deletes the folder with every
 * database and CSV.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs BrareLor's Main as the program runs it, on small databases made here.
    /// </summary>
    public class BrareLorTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets a folder
        /// of its own.
        /// </summary>
        private readonly string m_sFolder = Path.Combine(Path.GetTempPath(), "BrareLorTests_" + Guid.NewGuid().ToString("N"));

        public BrareLorTests()
        {
            Directory.CreateDirectory(m_sFolder);
        }

        public void Dispose()
        {
            Directory.Delete(m_sFolder, true);
        }

        private static string runBrareLor(params string[] args)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrareLor.exe"));
            // Main is looked up as static and non-public, since a Main without a public modifier
            // is not found with public binding flags.
            MethodInfo main = assembly.GetType("BrareLor.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            TextWriter previousOut = Console.Out;
            StringWriter output = new StringWriter();
            // Console.Out is swapped for a StringWriter and restored in finally, so an exception
            // from Main, which Invoke wraps in TargetInvocationException, does not leave later
            // tests writing into this buffer.
            Console.SetOut(output);
            try
            {
                main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(previousOut);
            }
            return output.ToString();
        }

        /// <summary>
        /// Creates the database with the given statements, then one TSchemeVersion row a scheme.
        /// </summary>
        private string createDatabase(string[] aStatements, params object[][] aSchemes)
        {
            string sPath = Path.Combine(m_sFolder, "log.eldb");
            // Opening the connection creates the file when it does not exist yet.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source='" + sPath + "'"))
            {
                connection.Open();
                foreach (string sStatement in aStatements)
                {
                    using (SQLiteCommand command = new SQLiteCommand(sStatement, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                foreach (object[] aScheme in aSchemes)
                {
                    // Parameters @p0 to @p4 fill the five columns of SchemeTable by position.
                    using (SQLiteCommand command = new SQLiteCommand("INSERT INTO TSchemeVersion VALUES (@p0, @p1, @p2, @p3, @p4)", connection))
                    {
                        for (int i = 0; i < aScheme.Length; i++)
                        {
                            // A null in a scheme array becomes SQL NULL, as for the missing
                            // session table and query of schemes 3 and 4.
                            command.Parameters.AddWithValue("@p" + i, aScheme[i] ?? DBNull.Value);
                        }
                        command.ExecuteNonQuery();
                    }
                }
            }
            return sPath;
        }

        private const string SchemeTable = "CREATE TABLE TSchemeVersion (SchemeVersion INTEGER, SysSessionTable TEXT, SysMsgTable TEXT, SysMsgCsvHeader TEXT, SysMsgCsvQuery TEXT)";

        [Fact]
        public void Convert_MergesHeadersOfAllSchemesIntoOneCsv()
        {
            // Only S1, M1 and M2 exist; schemes 3 and 4 name absent tables or no query and must
            // add nothing, not even their header names.
            string sSource = createDatabase(new[]
            {
                SchemeTable,
                "CREATE TABLE S1 (Id INTEGER, Host TEXT)",
                "CREATE TABLE M1 (Id INTEGER, Text TEXT)",
                "CREATE TABLE M2 (Id INTEGER, Level TEXT)",
                "INSERT INTO S1 VALUES (1, 'hostA')",
                "INSERT INTO M1 VALUES (1, 'a;b')",
                "INSERT INTO M1 VALUES (2, NULL)",
                "INSERT INTO M2 VALUES (7, 'warn')",
            },
                new object[] { 1, "S1", "M1", "Id;Host;Text", "SELECT m.Id, s.Host, m.Text FROM TSysMsg m LEFT JOIN TSysSession s ON s.Id = m.Id" },
                new object[] { 2, "S2", "M2", "Id;Level", "SELECT Id, Level FROM TSysMsg" },
                new object[] { 3, null, "M3", "Id;NoTables", "SELECT 1 FROM Missing" },
                new object[] { 4, "S4", "M4", "Id;NoQuery", null });
            string sTarget = Path.Combine(m_sFolder, "out.csv");

            string sOutput = runBrareLor("/q", sSource, sTarget);

            Assert.Contains("Converting '" + sSource + "' to '" + sTarget + "' finished.", sOutput);
            // Headers merge in order of first appearance: Id;Host;Text, then Level from scheme 2.
            // Rows keep that layout: "a;b" is quoted for its separator, the NULL text and
            // unmatched join give "2;;;", and scheme 2's row puts warn in the fourth column.
            Assert.Equal(new[] { "Id;Host;Text;Level", "1;hostA;\"a;b\";", "2;;;", "7;;;warn" }, File.ReadAllLines(sTarget));
        }

        [Fact]
        public void Target_DefaultsToSourceNameWithTimeStamp()
        {
            // A scheme table without rows and no target argument still writes a CSV.
            string sSource = createDatabase(new[] { SchemeTable });

            runBrareLor("/q", sSource);

            string[] aFiles = Directory.GetFiles(m_sFolder, "*.csv");
            Assert.Single(aFiles);
            // The default target is the source name without .eldb, then an underscore, eight
            // digits, an underscore, six digits and .csv.
            Assert.Matches(@"^log_\d{8}_\d{6}\.csv$", Path.GetFileName(aFiles[0]));

            // A source without ".eldb" keeps its database too.
            string sOther = Path.Combine(m_sFolder, "other.db");
            File.Move(sSource, sOther);
            runBrareLor("/q", sOther);

            // The first 15 bytes are the standard SQLite file header, so the renamed source is
            // still an intact database after the run.
            Assert.Equal("SQLite format 3", File.ReadAllText(sOther).Substring(0, 15));
            Assert.Single(Directory.GetFiles(m_sFolder, "other_*.csv"));
        }

        [Fact]
        public void Errors_NoArgumentsOrNoSchemeTable()
        {
            // Without arguments only the syntax line is printed.
            Assert.StartsWith("Syntax:\tBrareLor [/q] <DataSource> [DataTarget]", runBrareLor());

            string sSource = createDatabase(new[] { "CREATE TABLE Other (Id INTEGER)" });
            string sTarget = Path.Combine(m_sFolder, "out.csv");
            // Without TSchemeVersion the first statement fails, and the error names it.
            Assert.Contains("Error executing statement 'SELECT SchemeVersion", runBrareLor("/q", sSource, sTarget));
            // The target file is not created when the scheme query fails.
            Assert.False(File.Exists(sTarget));
        }

        [Fact]
        public void Messages_WithoutIdAreSkippedAndLineBreaksQuoted()
        {
            // The first message has a NULL Id and is skipped with a message; the second holds a
            // line feed inside its text.
            string sSource = createDatabase(new[]
            {
                SchemeTable,
                "CREATE TABLE M1 (Id INTEGER, Text TEXT)",
                "INSERT INTO M1 VALUES (NULL, 'lost')",
                "INSERT INTO M1 VALUES (1, 'two' || char(10) || 'lines')",
            },
                new object[] { 1, "S1", "M1", "Id;Text", "SELECT Id, Text FROM TSysMsg" });
            string sTarget = Path.Combine(m_sFolder, "out.csv");

            string sOutput = runBrareLor("/q", sSource, sTarget);

            Assert.Contains("Error selecting message without id. Skipping message.", sOutput);
            // The line feed stays inside quotes. A leading byte order mark is trimmed, and the
            // expected line ends are mapped to Environment.NewLine, so the check works on both
            // platforms.
            Assert.Equal("Id;Text\r\n1;\"two\nlines\"\r\n".Replace("\r\n", Environment.NewLine), File.ReadAllText(sTarget).TrimStart('\uFEFF'));
        }

        [Fact]
        public void FailingQueryOfLaterScheme_KeepsEarlierRows()
        {
            // Scheme 2 names M2, which is never created, so its query fails after scheme 1 has
            // written its row.
            string sSource = createDatabase(new[]
            {
                SchemeTable,
                "CREATE TABLE M1 (Id INTEGER)",
                "INSERT INTO M1 VALUES (5)",
            },
                new object[] { 1, "S1", "M1", "Id", "SELECT Id FROM TSysMsg" },
                new object[] { 2, "S2", "M2", "Id", "SELECT Id FROM TSysMsg" });
            string sTarget = Path.Combine(m_sFolder, "out.csv");

            string sOutput = runBrareLor("/q", sSource, sTarget);

            Assert.Contains("Error executing statement 'SELECT Id FROM M2'", sOutput);
            // The missing finish message shows that the run stops at the failing scheme, yet the
            // CSV keeps the header and the earlier row.
            Assert.DoesNotContain("Selecting messages finished.", sOutput);
            Assert.Equal(new[] { "Id", "5" }, File.ReadAllLines(sTarget));
        }
    }
}
