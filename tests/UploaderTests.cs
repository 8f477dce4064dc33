/*
 * Runs the program end to end in Game folders and checks what it shows and leaves behind: the
 * dialog, the crash tags, the zip in the dump server, the crash list and the rows in the symbols
 * database. Each test starts the program with options, then closes the dialog, presses Send, or
 * lets --autoreport send. Only after WaitForEnd are the log, crash list and files read, because
 * the program writes them until it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CrashUploader.Base.Local;
using Ionic.Zip;
using MySql.Data.MySqlClient;
using Xunit;

namespace CrashUploader.Tests
{
    public class UploaderTests
    {
        /// <summary>
        /// The crash folder's name, an underscore and a 32-hex-digit Machine ID; the zip test
        /// checks that this ID is the one in the zip's crash tags.
        /// </summary>
        const string ZipName = "2026-12-01_10.20.30_00000000000000000000000000000000.zip";

        [Fact]
        public void StartOpensTheDialogOnTheCrashFilesAndLogsTheSettings()
        {
            using (var game = new Game())
            {
                // A file in a subfolder, so the attach list must show its path relative to the
                // crash folder.
                Directory.CreateDirectory(Path.Combine(game.Crash, "minidumps"));
                File.WriteAllText(Path.Combine(game.Crash, "minidumps", "thread.dmp"), "dump");
                game.Start("--dumpserver=" + game.Server);

                // The values are copied on the dialog's thread into an anonymous object, and the
                // dialog is then closed, so the program ends without sending.
                var dialog = game.OnDialog(form =>
                {
                    var shown = new
                    {
                        HasIcon = form.Icon != null,
                        Files = form.attachBox.Items.Cast<string>().ToList(),
                        form.attachLabel.Text,
                        Description = form.reportBox.Text,
                        Button = form.sendButton.Text,
                    };
                    form.Close();
                    return shown;
                });
                game.WaitForEnd();

                Assert.True(dialog.HasIcon);
                Assert.Equal("Report Files: ", dialog.Text);
                // crash_tags.txt is not written by Game, so the program has created it by the time
                // the dialog lists the files.
                Assert.Equal(new[] { "crash.dmp", "crash_tags.txt", "game.log", Path.Combine("minidumps", "thread.dmp") }, dialog.Files);
                Assert.StartsWith("Please write what were you doing at the time of crash.", dialog.Description);
                Assert.Equal("Send", dialog.Button);
                // Each setting is logged as "Name: value", with booleans written as False or True.
                Assert.Contains("[INFO]: ReportFolder: " + game.Crash, game.Log);
                Assert.Contains("[INFO]: DumpServer: " + game.Server, game.Log);
                Assert.Contains("[INFO]: AutoReport: False", game.Log);
                Assert.Contains("[INFO]: CommitSymbols: False", game.Log);
            }
        }

        [Fact]
        public void StartTagsTheCrashFromDxDiag()
        {
            using (var game = new Game())
            {
                // With no options there is no dump server, and the dialog is only closed; the tags
                // are written either way.
                game.Start();
                game.OnDialog(form => { form.Close(); return true; });
                game.WaitForEnd();

                string[] tags = File.ReadAllLines(Path.Combine(game.Crash, "crash_tags.txt"));
                // The first tag line is "[section index][tag][value]" and holds the Machine ID as
                // 32 lower-case hex digits.
                Assert.Matches(@"^\[System Information 0\]\[Machine ID\]\[[0-9a-f]{32}\]$", tags[0]);
                Assert.Contains(tags, tag => tag.StartsWith("[System Information 0][Operating System]["));
                Assert.Contains(tags, tag => tag.StartsWith("[System Information 0][Processor]["));
                // The diagnostic output file is not left in the crash folder, so it is not sent.
                Assert.False(File.Exists(Path.Combine(game.Crash, "dxdiag.txt")));
            }
        }

        [Fact]
        public void SendZipsTheReportIntoTheDumpServerAndRemovesIt()
        {
            using (var game = new Game())
            {
                game.Start("--dumpserver=" + game.Server);
                // Send types the description and sets autoReport, so no message box waits for a
                // click.
                game.Send("Crashed while loading level 3");

                string zip = Path.Combine(game.Server, ZipName);
                using (ZipFile sent = ZipFile.Read(zip))
                {
                    // Extracts one entry into memory and decodes it as UTF-8.
                    string Text(string entry)
                    {
                        var content = new MemoryStream();
                        sent[entry].Extract(content);
                        return System.Text.Encoding.UTF8.GetString(content.ToArray());
                    }

                    // Ordinal order puts capitals first: "D" (0x44) sorts before "c" (0x63), so
                    // Description.txt leads. The entries are flat, with no folder part.
                    Assert.Equal(new[] { "Description.txt", "crash.dmp", "crash_tags.txt", "game.log" }, sent.EntryFileNames.OrderBy(name => name, StringComparer.Ordinal));
                    Assert.StartsWith("Crashed while loading level 3", Text("Description.txt"));
                    // The zip is named by the Machine ID in its crash tags.
                    string machineId = Regex.Match(Text("crash_tags.txt"), @"\[Machine ID\]\[([0-9a-f]{32})\]").Groups[1].Value;
                    Assert.Equal(ZipName, "2026-12-01_10.20.30_" + machineId + ".zip");
                }
                // The crash list's last line names the zip that was sent.
                Assert.EndsWith("[INFO]: " + ZipName, game.CrashList.Trim());
                // The crash folder is removed, and the zip is not left beside it in crashes/.
                Assert.False(Directory.Exists(game.Crash));
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(game.Crash), ZipName)));
            }
        }

        [Fact]
        public void AutoReportSendsUnattendedWithoutTheDescriptionPlaceholder()
        {
            using (var game = new Game())
            {
                game.Start("--dumpserver=" + game.Server, "--autoreport");
                // Ready once every control is disabled, which must come before the send starts.
                string button = game.OnDialog(form => form.sendButton.Text, form => form.Controls.Cast<System.Windows.Forms.Control>().All(control => !control.Enabled));
                // While the auto report runs, the button shows this text in place of "Send".
                Assert.Equal("Auto Report Enabled...", button);
                game.WaitForEnd();

                using (ZipFile sent = ZipFile.Read(Path.Combine(game.Server, ZipName)))
                    Assert.DoesNotContain("Description.txt", sent.EntryFileNames);
                Assert.EndsWith("[INFO]: " + ZipName, game.CrashList.Trim());
                Assert.False(Directory.Exists(game.Crash));
            }
        }

        [Fact]
        public void CommitSymbolsInsertsOnlyUnknownModulesAndTheirSymbols()
        {
            using (var game = new Game())
            {
                // A module whose debug directory names its PDB, and that PDB found by name in the
                // executable folder, as the PDB's own recorded path is not this game's.
                string builtModule = typeof(SymbolSender).Assembly.Location;
                // Copied under mods/ so that the module's path differs from the path recorded in
                // its debug directory.
                string module = Path.Combine(game.Folder, "mods", "symtest.dll");
                // The PDB name is lower-cased, as the stored name is compared with it.
                string pdbName = Path.GetFileNameWithoutExtension(builtModule).ToLowerInvariant() + ".pdb";
                Directory.CreateDirectory(Path.GetDirectoryName(module));
                File.Copy(builtModule, module);
                File.Copy(Path.ChangeExtension(builtModule, ".pdb"), Path.Combine(game.Folder, pdbName));
                // module_list.txt lists full module paths, one per line.
                File.WriteAllText(Path.Combine(game.Crash, "module_list.txt"), module + Environment.NewLine);
                // Rows left by earlier runs are deleted, so the counts below start from zero.
                Query("DELETE FROM symbols.waiting_commit WHERE name IN (@module, @pdb)", pdbName);

                game.Start("--commitsymbols");
                game.Send();

                var rows = Query("SELECT name, data, commit_date, is_system, is_module FROM symbols.waiting_commit WHERE name IN (@module, @pdb) ORDER BY name", pdbName);
                // One row for the module and one for the PDB its debug directory names.
                Assert.Equal(2, rows.Count);
                // Rows come in name order; the PDB's row is flagged as system and not module, it
                // holds the PDB's bytes, and commit_date is the time in the crash folder's name.
                Assert.Equal(new object[] { pdbName, File.ReadAllBytes(Path.Combine(game.Folder, pdbName)), new DateTime(2026, 12, 1, 10, 20, 30), true, false }, rows[0]);
                Assert.Equal(new object[] { "symtest.dll", File.ReadAllBytes(module), new DateTime(2026, 12, 1, 10, 20, 30), false, true }, rows[1]);

                // A second crash with the same module, and a listed file that is no module.
                using (var again = new Game("2026-12-02_08.00.00"))
                {
                    // game.log has no PE headers, so reading its hash fails.
                    File.WriteAllText(Path.Combine(again.Crash, "module_list.txt"), module + Environment.NewLine + Path.Combine(again.Crash, "game.log"));
                    again.Start("--commitsymbols");
                    again.Send();

                    // Still two rows: a module already in the table is not inserted again, and
                    // neither is its PDB.
                    Assert.Equal(2, Query("SELECT name FROM symbols.waiting_commit WHERE name IN (@module, @pdb)", pdbName).Count);
                    Assert.Contains("[ERROR]: Cannot get symbol hash information of : " + Path.Combine(again.Crash, "game.log"), again.Log);
                    // The failed entry is logged, yet the send still completes and is recorded.
                    Assert.EndsWith("[INFO]: 2026-12-02_08.00.00_00000000000000000000000000000000.zip", again.CrashList.Trim());
                }
            }
        }

        static List<object[]> Query(string sql, string pdbName)
        {
            using (var connection = new MySqlConnection(SymbolSender.databaseConnectionStr))
            {
                connection.Open();
                var command = new MySqlCommand(sql, connection);
                command.Parameters.AddWithValue("@module", "symtest.dll");
                command.Parameters.AddWithValue("@pdb", pdbName);
                var rows = new List<object[]>();
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        // GetValues fills the array with the row's values, as many as FieldCount.
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
                return rows;
            }
        }

        [Fact]
        public void DumpSendWithoutDumpServerIsSkippedAndTheSendCompletes()
        {
            using (var game = new Game())
            {
                // With no --dumpserver, DumpServer keeps its empty default.
                game.Start();
                game.Send();

                // The empty value is followed directly by the line break.
                Assert.Contains("[INFO]: DumpServer: " + Environment.NewLine, game.Log);
                // The dump send is skipped rather than failed, yet the zip is still recorded and
                // the crash folder removed.
                Assert.DoesNotContain("Sending crash files.", game.Log);
                Assert.EndsWith("[INFO]: " + ZipName, game.CrashList.Trim());
                Assert.False(Directory.Exists(game.Crash));
            }
        }
    }
}
