/*
 * Uploads the debug symbols and binaries of the modules listed in the report folder's
 * module_list.txt into a MySQL waiting_commit table, skipping any hash that is already known.
 * SendSymbols splits the list into ranges that are processed in parallel. For each module that
 * exists on disk, it runs DebugInfoReader.exe and parses the "file:… hash:…" lines it prints. It
 * then checks three symbol tables for each hash and inserts the missing entries with their file
 * bytes and flags. Initialize must run first, because every step reports through the uploader.
 */
using System;
using System.IO;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Configuration;

namespace CrashUploader.Base.Local
{
    public class SymbolSender : ISymbolSender
    {
        /// <summary>
        /// This is read once, when the type is first used. Each database call opens its own
        /// connection from this string, so the parallel workers never share a connection object.
        /// </summary>
        public static string databaseConnectionStr = ConfigurationManager.ConnectionStrings["SymbolsDatabase"].ConnectionString;

        ICrashUploader _crashUploader;

        public SymbolSender() { }

		void ISymbolSender.Initialize(ICrashUploader crashUploader)
		{
            _crashUploader = crashUploader;
		}

		bool ISymbolSender.SendSymbols()
        {
            _crashUploader.LogInfo("Sending symbol files.");
            bool ErrorOccurred = false;
            List<SymbolInfo> Symbols = new List<SymbolInfo>();

            String[] ModuleArray = File.ReadAllLines(_crashUploader.GetReportFolder() + "\\module_list.txt");

            // Each worker receives a half-open range of line indices, start inclusive and end
            // exclusive, and processes those modules one after another.
            Parallel.ForEach(Partitioner.Create(0L, ModuleArray.Length), range =>
            {
                bool ErrorOccurredAtModule = true;
                for (long i = range.Item1; i < range.Item2; ++i)
                {
                    // Asterisks are stripped from each listed path before it is checked on disk.
                    // Listed modules that are missing locally are skipped without logging.
                    string CurModule = ModuleArray[i].Replace("*", "");

                    if (!File.Exists(CurModule))
                        continue;

                    // get module info
                    var result = ReadSymbolHashes(CurModule);
                    // A non-zero exit code, or output shorter than ten characters, counts as no
                    // hash information. The module is logged and skipped without setting
                    // ErrorOccurred.
                    if (result.Item1 != 0 || result.Item2.Length < 10)
                    {
                        _crashUploader.LogError("Cannot get symbol hash information of : " + CurModule + " " + result.Item2);
                        continue;
                    }

                    // parse module info and commit to database every module as possible as we can.
                    try
                    {
                        List<ModuleRawInfo> modules = ParseModuleInfo(CurModule, result.Item2);

                        foreach (ModuleRawInfo module in modules)
                        {
                            string ModuleName = Path.GetFileName(module.FilePath);

                            // Only hashes absent from all three tables are committed. If the
                            // lookup fails, it returns false, so the symbol is inserted anyway.
                            if (!CheckSymbolExistsInDatabase(ModuleName, module.FileHash))
                            {
                                byte[] Data = null;
                                bool IsModule = CheckIsModuleFile(module.FilePath);
                                // modules.Count > 1 is passed as HavePdbFile, so when the reader
                                // printed a single line, that entry is flagged as system.
                                bool IsSystem = CheckIsSystemFile(module.FilePath, modules.Count > 1);
                                if (File.Exists(module.FilePath))
                                {
                                    Data = File.ReadAllBytes(module.FilePath);
                                }
                                else
                                {
                                    // When the path reported by the reader does not exist, the
                                    // file name is looked up in the executable folder instead. The
                                    // entry is marked system either way, and Data stays null when
                                    // neither file exists.
                                    string filePath = Path.Combine(_crashUploader.GetExecutableFolder(), ModuleName);
                                    if (File.Exists(filePath))
                                    {
                                        Data = File.ReadAllBytes(filePath);
                                    }
                                    IsSystem = true;
                                }
                                var info = new SymbolInfo { Name = ModuleName, Hash = module.FileHash, Data = Data, IsSystem = IsSystem, IsModule = IsModule };
                                CommitSymbol(ref info);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _crashUploader.LogError("Cannot process module file: " + CurModule + Environment.NewLine +
                                    e.Message + Environment.NewLine + e.ToString());
                        // Only exceptions from parsing or reading files reach this point. Database
                        // failures are caught and logged inside the helpers, so they never make
                        // SendSymbols return false.
                        ErrorOccurred |= ErrorOccurredAtModule;
                    }
                }
            });

            if (ErrorOccurred)
            {
                _crashUploader.ShowError("Cannot commit some symbol or binary file to server. Dump file may be impossible to debug !!!");
            }

            return !ErrorOccurred;
        }
        
        /// <summary>
        /// Returns the reader's exit code and its captured output. The path is wrapped in quotes so
        /// that paths with spaces reach the tool as one argument.
        /// </summary>
        Tuple<int, string> ReadSymbolHashes(string Module)
        {
            return Utils.RunProcessAndGetOutput(new RunParameters
            {
                workingDirectory = "",
                fileName = "DebugInfoReader.exe",
                arguments = "\"" + Module + "\"",											
                sleepAfter = 100,
                timeOut = 35000,
            });
        }

        /// <summary>
        /// Returns true when there is no PDB, or when the path begins with c:\windows\. The
        /// comparison is case-sensitive, so it depends on ParseModuleInfo having lowercased the
        /// path.
        /// </summary>
        bool CheckIsSystemFile(string SymFile, bool HavePdbFile)
        {
            if (!HavePdbFile)
                return true;

            return SymFile.StartsWith(@"c:\windows\");
        }

        /// <summary>
        /// This is a case-sensitive suffix check that also relies on lowercased paths; for example,
        /// a .pdb entry gives false.
        /// </summary>
        bool CheckIsModuleFile(string SymFile)
        {
            return SymFile.EndsWith(@".dll") || SymFile.EndsWith(@".exe");
        }

        bool CheckSymbolExistsInDatabase(string Name, string Hash)
        {
            bool result = false;
            using (MySqlConnection databaseConnection = new MySqlConnection(databaseConnectionStr))
            {
                try
                {
                    databaseConnection.Open();
                    // The query returns one integer row that is non-zero when the hash appears in
                    // waiting_commit, system or game. The name is used only in the error message.
                    var command = new MySqlCommand("SELECT	EXISTS(SELECT 1 FROM symbols.waiting_commit WHERE hash=@hash) OR " +
                                                                "EXISTS(SELECT 1 FROM symbols.system WHERE hash=@hash) OR " +
                                                                    "EXISTS(SELECT 1 FROM symbols.game WHERE hash=@hash)", databaseConnection);
                    command.Parameters.AddWithValue("@hash", Hash);
                    var reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        result = reader.GetInt64(0) != 0;
                    }
                }
                catch (Exception e)
                {
                    _crashUploader.LogError("Cannot check database for existence of symbol: " + Name + " " + e.Message);
                }
                finally
                {
                    databaseConnection.Close();
                }
            }
            return result;
        }

        void CommitSymbol(ref SymbolInfo Info)
        {
            using (MySqlConnection databaseConnection = new MySqlConnection(databaseConnectionStr))
            {
                try
                {
                    databaseConnection.Open();
                    string sqlTempQuery = "INSERT INTO symbols.waiting_commit (hash, name, commit_date, data, is_system, is_module) " + "values (@hash, @name, @commit_date, @data, @is_system, @is_module)";
                    MySqlCommand commandTemp = new MySqlCommand(sqlTempQuery, databaseConnection);
                    commandTemp.Parameters.AddWithValue("@hash", Info.Hash);
                    commandTemp.Parameters.AddWithValue("@name", Info.Name);
                    commandTemp.Parameters.AddWithValue("@data", Info.Data);
                    commandTemp.Parameters.AddWithValue("@is_system", Info.IsSystem);
                    commandTemp.Parameters.AddWithValue("@is_module", Info.IsModule);
                    // The stored date is the report's date in yyyy-MM-dd HH:mm:ss form, not the
                    // insertion time, so every symbol from one report shares it.
                    commandTemp.Parameters.AddWithValue("@commit_date", _crashUploader.GetReportDate().ToString("yyyy-MM-dd HH:mm:ss"));
                    commandTemp.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    _crashUploader.LogError("Cannot commit symbol to waiting table: " + Info.Name + " " + e.Message);
                }
                finally
                {
                    databaseConnection.Close();
                }
            }
        }

        List<ModuleRawInfo> ParseModuleInfo(string ModuleName, string RawModuleStr)
        {
            List<ModuleRawInfo> modules = new List<ModuleRawInfo>();
            using (StringReader reader = new StringReader(RawModuleStr))
            {
                string line;
                // Parsing stops at the first empty line or at the end of the text. Each line must
                // split on spaces into exactly two fields; for example, "file:C:\App\game.pdb
                // hash:ABC12" gives the path c:\app\game.pdb and the hash abc12. A path containing
                // a space fails this check, and that line is logged and skipped.
                while ((line = reader.ReadLine()) != null && line.Length > 0)
                {
                    string[] splitString = line.Split(' ');
                    if (splitString.Length != 2 || !splitString[0].StartsWith("file:") || !splitString[1].StartsWith("hash:"))
                    {
                        _crashUploader.LogError("Wrong format. Cannot parse hash info from: " + ModuleName + Environment.NewLine);
                        continue;
                    }

                    // Replace removes every occurrence of the prefix, not only the leading one,
                    // and both path and hash are lowercased for the later suffix, prefix and hash
                    // comparisons.
                    string filePath = (splitString[0].Replace("file:", "")).ToLower();
                    string fileHash = (splitString[1].Replace("hash:", "")).ToLower();
                    ModuleRawInfo info = new ModuleRawInfo { FilePath = filePath, FileHash = fileHash };
                    modules.Add(info);
                }
            }
            return modules;
        }
    }
}
