/*
 * Converts an SQLite database into one semicolon-separated CSV file. Main turns the arguments into
 * a source path, a target path and whether to open the result. It then reads TSchemeVersion, where
 * each row gives a version, its session and message table names, a CSV header and a query. All the
 * headers are merged into one column list, and each scheme's query is run with its rows written
 * under that merged header, matching cells by header name. The schemes, the per-version header
 * positions and the merged columns are held in local dictionaries that both passes share.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BrareLor
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Out.WriteLine("Syntax:\tBrareLor [/q] <DataSource> [DataTarget]");
                return;
            }

            // Echoes each raw argument with its index before parsing.
            for (int i = 0; i < args.Length; i++)
            {
                Console.Out.WriteLine(i + " " + args[i]);
            }

            string timeStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            string source = "";
            string target = "";
            bool openTarget = true;

            if (args.Length > 0)
            {
                // The quiet switch is recognised only as the exact, case-sensitive first argument,
                // and it shifts source and target one position to the right.
                if (args[0].Equals("/q"))
                {
                    openTarget = false;

                    // When "/q" is given alone, source stays empty and the check at 58 stops the
                    // run.
                    source = args.Length > 1 ? args[1] : "";
                    // The default target is the source with its extension, such as ".eldb",
                    // replaced by a timestamped ".csv" name, so it never equals the source.
                    target = Path.ChangeExtension(source, null) + "_" + timeStamp + ".csv";
                    if (args.Length > 2)
                    {
                        target = args[2];
                    }
                }
                else
                {
                    source = args[0];
                    target = Path.ChangeExtension(source, null) + "_" + timeStamp + ".csv";
                    if (args.Length > 1)
                    {
                        target = args[1];
                    }
                }
            }

            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target))
            {
                Console.Out.WriteLine("Syntax (with open):\tBrareLor [DataSource] ([Datatarget])");
                Console.Out.WriteLine("Syntax (without open):\tBrareLor /q [DataSource] ([Datatarget])");
                return;
            }

            Console.Out.WriteLine("Converting '" + source + "' to '" + target + "' ...");

            Console.Out.WriteLine("Connecting to '" + source + "' ...");
            SQLiteConnection connection = new SQLiteConnection();
            // A source beginning with a backslash, such as a UNC path, gets one more leading
            // backslash. The path is wrapped in single quotes inside the connection string.
            connection.ConnectionString = source.StartsWith("\\") ? "Data Source='\\" + source + "'" : "Data Source='" + source + "'";
            try
            {
                connection.Open();
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("Error connection to database '" + source + "': " + ex.Message);
                return;
            }
            Console.Out.WriteLine("Connecting to '" + source + "' finished.");

            Console.Out.WriteLine("Selecting schemes ...");
            Dictionary<int, Tuple<string, string>> schemes = new Dictionary<int, Tuple<string, string>>();
            SQLiteCommand commandSchemes = new SQLiteCommand(connection);
            // Columns are read by position: 0 version, 1 session table, 2 message table, 3 CSV
            // header, 4 message query.
            commandSchemes.CommandText = "SELECT SchemeVersion, SysSessionTable, SysMsgTable, SysMsgCsvHeader, SysMsgCsvQuery FROM TSchemeVersion";
            SQLiteDataReader readerSchemes = null;
            try
            {
                readerSchemes = commandSchemes.ExecuteReader();
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("Error executing statement '" + commandSchemes.CommandText + "': " + ex.Message);
                return;
            }
            while (readerSchemes.Read())
            {
                // A row without a version cannot be keyed in schemes, so it is skipped.
                if (readerSchemes.IsDBNull(0))
                {
                    Console.Out.WriteLine("Error selecting schemes without id. Skipping scheme.");
                    continue;
                }

                int version = 0;
                string csvHeader = "";
                string sqlQuery = "";
                try
                {
                    version = readerSchemes.GetInt32(0);
                    string sessionTable = readerSchemes.IsDBNull(1) ? "" : readerSchemes.GetString(1);
                    string messageTable = readerSchemes.IsDBNull(2) ? "" : readerSchemes.GetString(2);
                    // Rows missing a table name, a header or a query are skipped with no message,
                    // so that version is never exported.
                    if (sessionTable.Length == 0 || messageTable.Length == 0)
                    {
                        continue;
                    }
                    csvHeader = readerSchemes.IsDBNull(3) ? "" : readerSchemes.GetString(3);
                    sqlQuery = readerSchemes.IsDBNull(4) ? "" : readerSchemes.GetString(4);
                    if (csvHeader.Length == 0 || sqlQuery.Length == 0)
                    {
                        continue;
                    }
                    // The stored query names the placeholder tables TSysSession and TSysMsg. These
                    // are swapped for this scheme's real tables, so one query text can serve
                    // versions whose tables differ.
                    sqlQuery = sqlQuery.Replace("TSysSession", sessionTable);
                    sqlQuery = sqlQuery.Replace("TSysMsg", messageTable);
                }
                catch (Exception ex)
                {
                    // There is no continue here, so the row is still stored at 129 with whatever
                    // was read before the failure. If GetInt32 failed, that is version 0 with an
                    // empty header and query.
                    Console.Out.WriteLine("Error selecting scheme version '" + version + "': " + ex.Message);
                }

                // A repeated version overwrites the earlier entry, so the last row read for it
                // wins.
                schemes[version] = new Tuple<string, string>(csvHeader, sqlQuery);
            }
            readerSchemes.Close();
            readerSchemes.Dispose();
            commandSchemes.Dispose();

            string headerAll = "";
            Dictionary<int, string> columns = new Dictionary<int, string>();
            Dictionary<int, Dictionary<int, string>> header = new Dictionary<int, Dictionary<int, string>>();
            int columnCount = 0;
            foreach (int version in schemes.Keys)
            {
                Dictionary<int, string> headerScheme = new Dictionary<int, string>();
                int i = 0;
                // Splitting on ';' keeps empty entries, so "Id;;Text" gives an empty column name
                // at position 1.
                foreach (string h in schemes[version].Item1.Split(';'))
                {
                    // Merges every scheme's header into one column list in first-seen order, so a
                    // name shared by several versions becomes a single output column. For example,
                    // "Id;Time" then "Id;Text" gives "Id;Time;Text" with columnCount = 3.
                    if (!columns.ContainsValue(h))
                    {
                        columns[columnCount] = h;
                        if (columnCount > 0)
                        {
                            headerAll += ";" + h;
                        }
                        else
                        {
                            headerAll += h;
                        }
                        columnCount++;
                    }
                    // The position index is per scheme, unlike columnCount, which counts distinct
                    // names across all schemes.
                    headerScheme[i] = h;
                    i++;
                }
                header[version] = headerScheme;
            }
            Console.Out.WriteLine("Selecting schemes finished.");

            Console.Out.WriteLine("Selecting messages ...");
            try
            {
                // Truncates or creates the target first, so the appends below never add to an
                // older file's content.
                File.WriteAllText(target, "");

                using (StreamWriter writer = new StreamWriter(target, true, Encoding.UTF8))
                {
                    writer.WriteLine(headerAll);
                    writer.Flush();
                }
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("Error creating file '" + target + "': " + ex.Message);
                return;
            }
            // Second pass over the same schemes. Each query runs separately, and its rows are
            // appended after the header.
            foreach (int version in schemes.Keys)
            {
                Console.Out.WriteLine("Processing messages for scheme " + version + ".");
                SQLiteCommand commandMessages = new SQLiteCommand(connection);
                commandMessages.CommandText = schemes[version].Item2;
                SQLiteDataReader readerMessages = null;
                try
                {
                    readerMessages = commandMessages.ExecuteReader();
                }
                catch (Exception ex)
                {
                    Console.Out.WriteLine("Error executing statement '" + commandMessages.CommandText + "': " + ex.Message);
                    // A failing query ends the run. The file keeps the header and the rows of any
                    // schemes already written.
                    return;
                }

                List<string> allMessages = new List<string>();
                while (readerMessages.Read())
                {
                    // The first query column is treated as the message id, and rows where it is
                    // null are dropped.
                    if (readerMessages.IsDBNull(0))
                    {
                        Console.Out.WriteLine("Error selecting message without id. Skipping message.");
                        continue;
                    }
                    Dictionary<string, string> currentMessage = new Dictionary<string, string>();
                    // The query's columns must line up by position with the scheme's header
                    // entries. A query returning more fields than header names makes the lookup at
                    // 216 throw, and nothing here catches it. Null cells are left out, so they
                    // become empty cells below.
                    for (int i = 0; i < readerMessages.FieldCount; i++)
                    {
                        if (!readerMessages.IsDBNull(i))
                        {
                            // Converts the value with its ToString, so numbers and dates follow
                            // the current culture's formatting.
                            string value = readerMessages[i].ToString();
                            string h = header[version][i];
                            currentMessage[h] = value;
                        }
                    }
                    string line = "";
                    // Every row has exactly columnCount cells in the merged header order, whatever
                    // scheme produced it.
                    for (int i = 0; i < columnCount; i++)
                    {
                        string h = columns[i];
                        string v = "";
                        if (currentMessage.ContainsKey(h))
                        {
                            v = currentMessage[h];
                        }
                        // Values containing a separator or line break are wrapped in quotes;
                        // embedded quote characters are then doubled.
                        if (v.Contains(";") || v.Contains("\n"))
                        {
                            v = "\"" + v.Replace("\"", "\"\"") + "\"";
                        }
                        if (i > 0)
                        {
                            line += ";" + v;
                        }
                        else
                        {
                            line += v;
                        }
                    }
                    // A scheme's rows are buffered in memory and written only after its reader is
                    // closed.
                    allMessages.Add(line);
                }
                readerMessages.Close();
                readerMessages.Dispose();
                commandMessages.Dispose();

                // Opens in append mode, so each scheme's rows follow the header and the rows of
                // the schemes before it.
                using (StreamWriter writer = new StreamWriter(target, true, Encoding.UTF8))
                {
                    foreach (var line in allMessages)
                    {
                        writer.WriteLine(line);
                        writer.Flush();
                    }
                }
                Console.Out.WriteLine("Processing messages for scheme " + version + " finished.");
            }
            Console.Out.WriteLine("Selecting messages finished.");

            Console.Out.WriteLine("Converting '" + source + "' to '" + target + "' finished.");

            // Without /q, the finished CSV path is passed to Process.Start so it is opened after
            // the conversion.
            if (openTarget)
            {
                Console.Out.WriteLine("Opening '" + target + "' ...");
                Process.Start(target);
                Console.Out.WriteLine("Opening '" + target + "' finished.");
            }
        }
    }
}
