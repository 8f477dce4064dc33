/*
 * Gathers a crash report folder, tags it with machine and dxdiag details, compresses it and hands
 * it to injected senders, as a small WinForms dialog. The constructor stores the settings, opens
 * static log and crash-list writers, parses the report date from the folder name and runs dxdiag
 * to write crash_tags.txt. Load builds the controls. A Send click, or a 5 second one-shot timer in
 * auto-report mode, runs ProcessFiles on a non-UI thread, and that thread reaches the controls
 * only through Invoke. ProcessFiles runs each step only while the earlier ones succeed, then
 * cleans up and exits or re-enables the dialog for a retry.
 */
using System;
using System.Collections.Generic;
using CrashUploader.Base.UI;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Timers;
using Ionic.Zip;
using System.Globalization;
using System.Runtime.InteropServices;

namespace CrashUploader.Base.UI
{
    /// <summary>
    /// The form passes itself to both senders' Initialize, so through ICrashUploader they can read
    /// the report folder, dump server path, executable folder and report date, and can log and show
    /// messages.
    /// </summary>
    public class Uploader : Form, ICrashUploader
    {
        /// <summary>
        /// The constructor calls Initialize on this sender without a null check, so it must be
        /// supplied, although ProcessFiles checks it for null before sending.
        /// </summary>
        IDumpSender _dumpSender;
        /// <summary>
        /// Optional: the constructor and ProcessFiles both skip it when it is null.
        /// </summary>
        ISymbolSender _symbolSender;

        /// <summary>
        /// Used only as a lock target, which takes a Monitor lock on the object rather than waiting
        /// on the Mutex. Because it is static, every instance in the process shares it.
        /// </summary>
        static Mutex LogMutex = new Mutex();
        /// <summary>
        /// Null until the constructor opens it; LogInfo and LogError drop messages while it is
        /// null.
        /// </summary>
        static StreamWriter LogFile = null;
        /// <summary>
        /// Records the zip name of each successful upload and is shared by every process that
        /// appends to it.
        /// </summary>
        static StreamWriter CrashListFile = null;

        static System.Timers.Timer AutoSendTimer = null;
        /// <summary>
        /// Static, so the default description text is cleared on the first focus only, once per
        /// process.
        /// </summary>
        static bool reportBox_FirstTimeFocus = false;

        /// <summary>
        /// When true, no message boxes are shown, the send starts by itself, and the report is
        /// cleaned up even if the upload fails.
        /// </summary>
        public bool autoReport { get; set; }
        public bool commitSymbols { get; set; }
        public String reportFolder { get; set; }
        public String executableFolder { get; set; }
        public String dumpServerPath { get; set; }

        /// <summary>
        /// At the exit of process clean logging data structures.
        /// </summary>
        private void FormCloseEventHandler(object sender, FormClosedEventArgs e)
        {
            // Takes the same lock as the log writers so a write from the worker thread cannot
            // interleave with closing. The fields are not reset to null afterwards.
            lock (LogMutex)
            {
                if (LogFile != null)
                {
                    // The separator marks the end of this run in the log, which is opened in
                    // append mode.
                    LogFile.WriteLine("---------------------------------------------");
                    LogFile.Flush();
                    LogFile.Close();
                    LogFile.Dispose();
                }
                if (CrashListFile != null)
                {
                    CrashListFile.Flush();
                    CrashListFile.Close();
                    CrashListFile.Dispose();
                }
            }
        }
        public TextBox titleTextBox = new TextBox();
        public Label titleLabel = new Label();
        public TextBox reportBox = new TextBox();
        public Label reportLabel = new Label();
        public Button sendButton = new Button();
        public ListBox attachBox = new ListBox();
        public Label attachLabel = new Label();

        /// <summary>
        /// Stays MinValue when the folder name cannot be parsed, and Run opens no dialog in that
        /// case.
        /// </summary>
        public DateTime ReportDate = DateTime.MinValue;
        /// <summary>
        /// Stays Guid.Empty unless PopulateCrashTags gets as far as hashing the hardware IDs, and
        /// it is used as given in the zip and crash names.
        /// </summary>
        public Guid MachineId = Guid.Empty;

        /// <summary>
        /// ProcessFiles compares the description against this exact text to tell whether the user
        /// wrote anything.
        /// </summary>
        string reportBoxDefaultText = "Please write what were you doing at the time of crash. " +
                                            "Including the steps to reproduce this crash is much appreciated...";

        public Uploader(string TheReportFolder, 
                        string TheDumpServer,
                        bool TheAutoReport,
                        bool TheCommitSymbols,
                        ISymbolSender symbolSender,
                        IDumpSender dumpSender)
        {
            _symbolSender = symbolSender;
            _dumpSender = dumpSender;

            // Runs before the size assignments below, so the fixed 435x420 size replaces the
            // designer's ClientSize.
            InitializeComponent();

            this.FormClosed += new FormClosedEventHandler(FormCloseEventHandler);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            this.Width = 435;
            this.Height = 420;


            reportFolder = TheReportFolder;
            dumpServerPath = TheDumpServer;
            autoReport = TheAutoReport;
            commitSymbols = TheCommitSymbols;

            DirectoryInfo ReportFolderInfo = new DirectoryInfo(reportFolder);

            // The executable folder is two levels above the report folder, so the report folder
            // must sit at least two levels below a drive root.
            executableFolder = ReportFolderInfo.Parent.Parent.FullName;

            if (_symbolSender != null)
                _symbolSender.Initialize(this);

            // On the first instance the log writers are still null here, so anything a sender logs
            // during Initialize is lost.
            _dumpSender.Initialize(this);

            lock (LogMutex)
            {
                // Each process gets its own log, named with its process id, for example
                // CrashUploader.4242.txt, and opened for append.
                string MyProcess = Process.GetCurrentProcess().Id.ToString();
                string LogsFolder = Path.Combine(executableFolder, "logs");
                Directory.CreateDirectory(LogsFolder);
                string LogPath = Path.Combine(LogsFolder, "CrashUploader." + MyProcess + ".txt");
                LogFile = new StreamWriter(LogPath, true);
                LogFile.AutoFlush = true;
                LogInfo("Uploader log file = " + LogPath);
                // Unlike the per-process log, crashlist.txt has one fixed name and collects
                // entries from every run.
                string CrashListPath = Path.Combine(LogsFolder, "crashlist.txt");
                LogInfo("Uploader crash list file = " + CrashListPath);
                CrashListFile = new StreamWriter(CrashListPath, true);
                CrashListFile.AutoFlush = true;
            }

            // LogInfo writes only once LogFile is open, so the settings are logged from here on.
            LogInfo("ReportFolder: " + TheReportFolder);
            LogInfo("DumpServer: " + TheDumpServer);
            LogInfo("AutoReport: " + TheAutoReport.ToString());
            LogInfo("CommitSymbols: " + TheCommitSymbols.ToString());

            string WorkingDir = Directory.GetCurrentDirectory();
            LogInfo("WorkingDir = " + WorkingDir);
            LogInfo("Executable folder = " + executableFolder);

            // parse date from crash folder name
            string[] CrashFolderItems = ReportFolderInfo.Name.Split('_');

            try
            {
                // Expects a folder name of the form yyyy-MM-dd_HH.mm.ss with optional further
                // parts. A name without an underscore throws IndexOutOfRangeException here, and
                // the catch below handles it just like a bad date.
                string Date = CrashFolderItems[0];
                // The dots in the time part become colons, so "HH.mm.ss" matches the "HH:mm:ss"
                // part of the exact format below.
                string Time = CrashFolderItems[1].Replace('.', ':');
                string DateAndTime = Date + " " + Time;
                CultureInfo culture = CultureInfo.InvariantCulture;
                ReportDate = DateTime.ParseExact(DateAndTime, "yyyy-MM-dd HH:mm:ss", culture);
            }
            catch (Exception ex)
            {
                // ReportDate keeps MinValue, so Run later skips the dialog; the error is only
                // logged when auto-report is on.
                ShowError("Cannot parse date time from file name." + ex.Message);
            }

            // Runs synchronously inside the constructor and may block for up to the 30 second
            // dxdiag timeout.
            PopulateCrashTags();
        }

        /// <summary>
        /// Writes the machine ID line to crash_tags.txt, then copies chosen tags from a dxdiag text
        /// report into the same file and deletes that report.
        /// </summary>
        public void PopulateCrashTags()
        {
            // dxdiag runs in the report folder, and "/t dxdiag.txt" makes it write its text report
            // there, where the parser below reads it.
            var processResult = Utils.RunProcessAndGetOutput(new RunParameters()
            {
                workingDirectory = reportFolder,
                fileName = "dxdiag.exe",
                arguments = "/whql:off /t dxdiag.txt",
                sleepAfter = 100,
                timeOut = 30 * 1000
            });

            // A nonzero first item of the result ends the method before crash_tags.txt is opened,
            // so no tags and no machine ID are written.
            if (processResult.Item1 != 0)
            {
                //failed, most likely because we timed out
                return;
            }

            using (StreamWriter streamWriter = new StreamWriter(reportFolder + "\\crash_tags.txt", true))
            {
                //Write out the Machine Identifier.
                string MachineIDString = "";
                // Built in the order motherboard, CPU, disk. Each getter returns whatever it
                // gathered, even an empty string on failure, so the ID comes from whatever
                // hardware data could be read.
                MachineIDString += GetMotherboardIdentifier();
                MachineIDString += GetCpuIdentifier();
                MachineIDString += GetDiskIdentifier();

                Byte[] MachineIDData = Encoding.ASCII.GetBytes(MachineIDString);

                Byte[] MachineIDHash = new MurmurHash3().ComputeHash(MachineIDData);

                // The Guid(byte[]) constructor needs exactly 16 bytes, so the hash must produce a
                // 128-bit result.
                MachineId = new Guid(MachineIDHash);

                // Format "N" gives 32 hex digits with no hyphens, the same form used in the zip
                // and crash names.
                streamWriter.WriteLine("[System Information 0][Machine ID][" + MachineId.ToString("N") + "]");

                //Parse the output of dxdiag.exe
                Dictionary<string, List<string>> CrashTagsDic = new Dictionary<string, List<string>>();

                //System Information info
                CrashTagsDic.Add("System Information", new List<string>());
                CrashTagsDic["System Information"].Add("Operating System");
                CrashTagsDic["System Information"].Add("Language");
                CrashTagsDic["System Information"].Add("System Manufacturer");
                CrashTagsDic["System Information"].Add("System Model");
                CrashTagsDic["System Information"].Add("Processor");
                CrashTagsDic["System Information"].Add("Memory");
                CrashTagsDic["System Information"].Add("Page File");
                CrashTagsDic["System Information"].Add("DirectX Version");
                CrashTagsDic["System Information"].Add("User DPI Setting");
                CrashTagsDic["System Information"].Add("System DPI Setting");
                CrashTagsDic["System Information"].Add("DWM DPI Scaling");

                CrashTagsDic.Add("Display Devices", new List<string>());
                CrashTagsDic["Display Devices"].Add("Card name");
                CrashTagsDic["Display Devices"].Add("Manufacturer");
                CrashTagsDic["Display Devices"].Add("Vendor ID");
                CrashTagsDic["Display Devices"].Add("Device ID");
                CrashTagsDic["Display Devices"].Add("SubSys ID");
                CrashTagsDic["Display Devices"].Add("Revision ID");
                CrashTagsDic["Display Devices"].Add("DAC type");
                CrashTagsDic["Display Devices"].Add("Display Memory");
                CrashTagsDic["Display Devices"].Add("Dedicated Memory");
                CrashTagsDic["Display Devices"].Add("Shared Memory");
                CrashTagsDic["Display Devices"].Add("Current Mode");
                CrashTagsDic["Display Devices"].Add("HDR Support");
                CrashTagsDic["Display Devices"].Add("Display Topology");
                CrashTagsDic["Display Devices"].Add("Monitor Name");
                CrashTagsDic["Display Devices"].Add("Monitor Model");
                CrashTagsDic["Display Devices"].Add("Native Mode");
                CrashTagsDic["Display Devices"].Add("Output Type");
                CrashTagsDic["Display Devices"].Add("Driver Version");
                CrashTagsDic["Display Devices"].Add("DDI Version");
                CrashTagsDic["Display Devices"].Add("Feature Levels");
                CrashTagsDic["Display Devices"].Add("Driver Model");
                CrashTagsDic["Display Devices"].Add("Driver Attributes");
                CrashTagsDic["Display Devices"].Add("Driver Date/Size");
                
                //Sound Devices info
                CrashTagsDic.Add("Sound Devices", new List<string>());
                CrashTagsDic["Sound Devices"].Add("Description");
                CrashTagsDic["Sound Devices"].Add("Default Sound Playback");
                CrashTagsDic["Sound Devices"].Add("Default Voice Playback");
                CrashTagsDic["Sound Devices"].Add("Type");
                CrashTagsDic["Sound Devices"].Add("Driver Provider");
                CrashTagsDic["Sound Devices"].Add("Driver Version");
                CrashTagsDic["Sound Devices"].Add("Date and Size");

                //DirectInput Devices info
                CrashTagsDic.Add("DirectInput Devices", new List<string>());
                CrashTagsDic["DirectInput Devices"].Add("Device Name");
                CrashTagsDic["DirectInput Devices"].Add("Attached");

                //Lets parse dxdiag output
                string[] lines = null;
                if (File.Exists(reportFolder + "\\dxdiag.txt"))
                {
                    lines = File.ReadAllLines(reportFolder + "\\dxdiag.txt");
                }

                // Returning here still closes the writer through using, so crash_tags.txt keeps
                // the machine ID line, and dxdiag.txt, if it exists but is empty, is not deleted.
                if (lines == null || lines.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim(' ');

                    if (CrashTagsDic.Keys.Contains(line))
                    {
                        string ParentCategory = line;
                        List<string> TagNames = CrashTagsDic[ParentCategory];
                        // Skips the line just under the heading; because the loop below increments
                        // before reading, the first line examined is two lines after the heading.
                        i++;
                        line = lines[i].Trim(' ');
                        int DeviceCounter = 0;
                        while (true)
                        {
                            i++;
                            line = lines[i].Trim(' ');
                            // A line of dashes ends the section, and i stays on it so the outer
                            // loop carries on from the next line.
                            if (line.Contains("----"))
                            {
                                break;
                            }
                            
                            // Each blank line moves to the next device index, so two display cards
                            // give tags labelled "[Display Devices 0]" and "[Display Devices 1]".
                            // Several blank lines in a row each add one.
                            if (line.Length == 0)
                            {
                                DeviceCounter++;
                                continue;
                            }

                            int FirstColon = line.IndexOf(":");
                            // For "Card name: Foo" the first colon is at index 9, so TagName is
                            // "Card name". A colon at index 0 or none at all gives an empty name,
                            // which never matches.
                            string TagName = FirstColon > 0 ? line.Substring(0, FirstColon) : "";
                            
                            // The length test keeps Substring(FirstColon + 2) in range, and the
                            // value may be empty when the line ends in ": ".
                            if ((FirstColon > 0) && (line.Length >= FirstColon + 2) )
                            {
                                if (TagNames.Contains(TagName) )
                                {
                                    // Skips the colon and the space after it, so "Card name: Foo"
                                    // yields "Foo".
                                    string TagValue = line.Substring(FirstColon + 2);
                                    streamWriter.WriteLine("["+ParentCategory+" "+ DeviceCounter +"][" + TagName + "][" + TagValue + "]");
                                }
                            }
                        }
                    }
                }

                // dxdiag.txt is removed within the constructor, before Load lists the folder, so
                // it never shows among the report files or goes into the zip.
                if (File.Exists(reportFolder + "\\dxdiag.txt"))
                {
                    File.Delete(reportFolder + "\\dxdiag.txt");
                }

                streamWriter.Flush();
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Requires 2 GiB (2147483648 bytes) free on the drive of the current directory, not of the
        /// report folder. Auto mode fails at once; interactive mode shows a blocking error box and
        /// checks again after each dismissal until space is found.
        /// </summary>
        private bool WaitForDiskSpace()
        {
            long minSpace = 2048L * 1024L * 1024L;
            string drivePath = Path.GetPathRoot(Environment.CurrentDirectory);

            bool diskSpaceValue = Utils.IsDiskSpaceAvailable(drivePath, minSpace);
            if (!diskSpaceValue)
            {
                if (autoReport)
                {
                    ShowError("Dont have enough disk space. Wont be able to compress report.");
                    return false;
                }

                while (true)
                {
                    ShowError("Dont have enough disk space ( >=2gb ). Please make some space before you continue.");
                    diskSpaceValue = Utils.IsDiskSpaceAvailable(drivePath, minSpace);
                    if (diskSpaceValue)
                    {
                        break;
                    }
                }
            }

            return true;
        }

        private void reportBox_ClearText(object sender, EventArgs e)
        {
            if (!reportBox_FirstTimeFocus)
            {
                reportBox.Text = "";
                reportBox_FirstTimeFocus = true;
            }
        }

        /// <summary>
        /// Lays out the controls at fixed pixel positions and lists the report folder contents
        /// through Utils.GetFolderContent.
        /// </summary>
        private void BugReport_Load(object sender, EventArgs e)
        {
            attachLabel.Text = "Report Files: ";
            attachLabel.Location = new Point(10,10);
            attachLabel.Size = new Size(100, 20);
                
            attachBox.Location = new Point(10, 30);
            attachBox.Size = new Size(400, 150);
            attachBox.HorizontalScrollbar = true;
            attachBox.ScrollAlwaysVisible = false;

			IList<string> Files = Utils.GetFolderContent(reportFolder);
			foreach(string File in Files)
			{
                attachBox.Items.Add(File);
			}

			reportLabel.Text = "Crash Description:";
			reportLabel.Location = new Point(10, 190);
			reportLabel.Size = new Size(400, 20);

			reportBox.Text = reportBoxDefaultText;
			reportBox.Location = new Point(10, 210);
            reportBox.Size = new Size(400, 100);
            reportBox.Multiline = true;
            reportBox.ScrollBars = ScrollBars.Vertical;
            reportBox.GotFocus += new EventHandler(reportBox_ClearText);

			sendButton.Text = "Send";
			sendButton.Location = new Point(10, 320);
			sendButton.Size = new Size(400, 50);
			sendButton.Click += new EventHandler(onSendClicked);

			this.Controls.Add(attachLabel);
			this.Controls.Add(attachBox);
			this.Controls.Add(titleLabel);
			this.Controls.Add(titleTextBox);
			this.Controls.Add(reportLabel);
			this.Controls.Add(reportBox);
			this.Controls.Add(sendButton);

			// Auto mode disables all controls and arms a 5000 ms timer. AutoReset false makes it
			// fire only once, and its Elapsed event runs on a thread-pool thread, so ProcessFiles
			// runs off the UI thread here too.
			if(autoReport)
			{
				UpdateStatus("Auto Report Enabled...");
				SetControlStatus(false);
				AutoSendTimer = new System.Timers.Timer(5000);
				AutoSendTimer.Elapsed += new ElapsedEventHandler(onTimerTick);
				AutoSendTimer.Enabled = true;
				AutoSendTimer.AutoReset = false;
			}
        }

		private void onTimerTick(object sender, ElapsedEventArgs e)
		{
			AutoSendTimer.Stop();
			ProcessFiles();
		}

        /// <summary>
        /// These getters make up the ICrashUploader surface that the senders read after Initialize.
        /// </summary>
        public string GetReportFolder()
        {
            return reportFolder;
        }

        public string GetDumpServerPath()
        {
            return dumpServerPath;
        }

        public string GetExecutableFolder()
        {
            return executableFolder;
        }

        public DateTime GetReportDate()
        {
            return ReportDate;
        }

		/// <summary>
		/// Message boxes appear only in interactive mode, but every message is logged either way.
		/// </summary>
		public void ShowInfo(String Str)
		{
			if(!autoReport)
			{
                MessageBox.Show(Str, "Info");
			}
			LogInfo(Str);
		}
		public void ShowError(String ErrorStr)
		{
			if (!autoReport)
			{
                MessageBox.Show(ErrorStr, "Error");
			}
			LogError(ErrorStr);
		}
		/// <summary>
		/// Timestamps use DateTime.Now with the current culture's default format.
		/// </summary>
		public void LogInfo(String InfoStr)
        {
            lock (LogMutex)
            {
                if (LogFile != null)
                {
                    var FormattedLog = "[" + DateTime.Now.ToString() + "][INFO]: " + InfoStr;
                    LogFile.WriteLine(FormattedLog);
                }
            }
		}
		/// <summary>
		/// Uses the same lock as the log but writes to crashlist.txt.
		/// </summary>
		public void LogCrashName(String CrashStr)
		{
			lock (LogMutex)
			{
				if (CrashListFile != null)
				{
					var FormattedCrash = "[" + DateTime.Now.ToString() + "][INFO]: " + CrashStr;
					CrashListFile.WriteLine(FormattedCrash);
				}
			}
		}
		public void LogError(String ErrorStr)
        {
            lock (LogMutex)
            {
                if (LogFile != null)
                {
                    var FormattedLog = "[" + DateTime.Now.ToString() + "][ERROR]: " + ErrorStr;
                    LogFile.WriteLine(FormattedLog);
                }
            }
		}

        /// <summary>
        /// Must run before the Uploader is constructed, since SetCompatibleTextRenderingDefault has
        /// to be called before the first window object in the application is created.
        /// </summary>
        public static void PreRun()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        /// <summary>
        /// Application.Run blocks the calling thread until Application.Exit, which CloseMainForm
        /// raises after a successful or automatic send.
        /// </summary>
        public void Run()
        {
            // Without a date from the crash folder's name the error has been shown and the dialog
            // does not open, so the program ends.
            if (ReportDate != DateTime.MinValue)
                Application.Run(this);
        }

        /// <summary>
        /// Joins the ProcessorId of every win32_processor instance with hyphens removed. Any
        /// exception, including a null ProcessorId reaching Trim, is logged, and the text gathered
        /// up to that point is returned.
        /// </summary>
        public string GetCpuIdentifier()
        {
            string ret = "";
            try
            {
                ManagementClass MThisClass;

                MThisClass = new ManagementClass("win32_processor");

                foreach (ManagementObject MCurrentObject in MThisClass.GetInstances())
                {
                    string tmp = (MCurrentObject.Properties["ProcessorId"].Value as string).Trim(' ');
                    ret += tmp.Replace("-", "");
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Only drives whose InterfaceType equals "IDE" (ignoring case) add their serial, so on
        /// machines without such drives this returns an empty string.
        /// </summary>
        public string GetDiskIdentifier()
        {
            string ret = "";
            try
            {
                ManagementClass MThisClass;

                MThisClass = new ManagementClass("win32_diskdrive");

                foreach (ManagementObject currentMObject in MThisClass.GetInstances())
                {
                    if (String.Compare(currentMObject["InterfaceType"] as string, "IDE", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        string tmp = (currentMObject["SerialNumber"] as string).Trim(' ');
                        ret += tmp.Replace("-", "");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Same pattern as the CPU getter, using the win32_baseboard SerialNumber.
        /// </summary>
        public string GetMotherboardIdentifier()
        {
            string ret = "";
            try
            {
                ManagementClass MThisClass;

                MThisClass = new ManagementClass("win32_baseboard");

                foreach (ManagementObject MCurrentObject in MThisClass.GetInstances())
                {
                    string tmp = (MCurrentObject.Properties["SerialNumber"].Value as string).Trim(' ');
                    ret += tmp.Replace("-", "");
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Runs on a worker thread. The status flag chains the steps: size check, disk space,
        /// optional symbols, compression, dump upload and crash-list entry, and each runs only
        /// while the earlier ones succeeded.
        /// </summary>
        private void ProcessFiles()
        {
            SetControlStatus(false);
            
            if (!System.IO.Directory.Exists(reportFolder))
            {
                ShowError("Report folder not found.");
                // Exits without cleanup, since there is nothing left to compress.
                Application.Exit();
                return;
            }

            LogInfo("Writing report description.");
            string userDescription = reportBox.Text;
            
            // Description.txt is written into the report folder and overwritten, so the zip
            // includes it; unchanged or empty text writes nothing.
            if(userDescription != reportBoxDefaultText && userDescription.Length > 0)
            {
                using (StreamWriter streamWriter = new StreamWriter(reportFolder + "\\Description.txt", false))
			    {
                    streamWriter.WriteLine(userDescription + Environment.NewLine);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }

            DirectoryInfo ReportFolderInfo = new DirectoryInfo(reportFolder);
            string BasePath = ReportFolderInfo.Parent.FullName;

            string baseName = ReportFolderInfo.Name;
            string sourcePath = ReportFolderInfo.FullName;
            // The zip is placed next to the report folder, in its parent, and named after the
            // folder plus the 32-digit machine ID, for example <folder>_<id>.zip.
            string compressedOutputName = System.IO.Path.Combine(BasePath, baseName + "_"+ MachineId.ToString("N") + ".zip");

            bool status = true;

            if(status)
            {
                status &= Utils.CheckReportSize(reportFolder);
                if(!status)
                {
                    ShowError("Report folder too big to send.");
                }
            }

            if(status)
            {
                status &= WaitForDiskSpace();
            }

			if(status)
			{
				// The symbol upload's outcome is not checked, so it never changes status.
				if(commitSymbols && _symbolSender != null)
				{
					UpdateStatus("Sending Symbols...");
					_symbolSender.SendSymbols();
				}
			}

			if(status)
			{
				UpdateStatus("Compressing...");
				status &= CompressReport(reportFolder, compressedOutputName);
			}

            if (status && _dumpSender != null)
            {
                UpdateStatus("Sending Dump...");
                status &= _dumpSender.SendDump(compressedOutputName);
            }

			if(status)
			{
				// Only uploads that reached this point with status true are recorded in the crash
				// list.
				LogCrashName(baseName + "_" + MachineId.ToString("N") + ".zip");
			}

			// The non-short-circuit & evaluates both operands but gives the same result as &&:
			// only an interactive success shows the summary.
			if(!autoReport & status)
			{
				string CrashName = baseName + "_" + MachineId.ToString("N");
				string SummaryMessage = "Thank you for your help. Upload completed successfully." + Environment.NewLine +
					"You can use the following identifier if you prefer to seek help in person: " + CrashName + " (Copied to clipboard)";
				CopyToClipboard(CrashName);
				ShowInfo(SummaryMessage);
			}

			// Auto mode deletes the report and exits even after a failure; an interactive failure
			// falls through and re-enables the controls for a retry.
			if(autoReport | status)
			{
				Cleanup(compressedOutputName, sourcePath);
				CloseMainForm();
				return;
			}

			UpdateStatus("Failed Try Sending Again!");
            SetControlStatus(true);
        }

        public void onSendClicked(object sender, EventArgs e)
		{ // asynch so UI does not freez
            // A background thread does not keep the process alive once the UI loop has exited.
            Thread Submit = new Thread(new ThreadStart(ProcessFiles));
			Submit.IsBackground = true;
			Submit.Start();
		}

		void CopyToClipboard(String Text)
		{
			// Clipboard calls need an STA thread, so the call is marshalled onto the UI thread
			// instead of running on the worker.
			this.Invoke((MethodInvoker)delegate { Clipboard.SetText(Text); });
		}
		void CloseMainForm()
		{
			this.Invoke((MethodInvoker)delegate { Application.Exit(); });
		}
		/// <summary>
		/// Each control is updated through its own Invoke, which blocks the worker until the UI
		/// thread applies the change.
		/// </summary>
		void SetControlStatus(bool Status)
		{
			foreach (Control Cont in this.Controls)
			{
				Cont.Invoke((MethodInvoker)delegate { Cont.Enabled = Status; });
			}
		}
		public void UpdateStatus(String Status)
		{
			// Null or empty status text is ignored. Otherwise the button ends disabled and shows
			// the status as its caption.
			if (Status != null && Status.Length > 0)
			{
				this.sendButton.Invoke((MethodInvoker)delegate 
                { 
                        this.sendButton.Enabled = true;
                        this.sendButton.Text = Status;
                        this.sendButton.Enabled = false;
                });
			}
		}

        /// <summary>
        /// Deletes any earlier zip of the same name first, then writes the whole report folder with
        /// Zip64 always on. Each failure shows an error and returns false instead of throwing.
        /// </summary>
        private bool CompressReport(string reportFolder, string OutZipName)
        {
            LogInfo("Compressing crash files.");

            try
            {
                if (System.IO.File.Exists(OutZipName))
                {
                    System.IO.File.Delete(OutZipName);
                }
            }
            catch (Exception Ex)
            {
                ShowError("Cannot delete existing compressed report. Message: " + Ex.Message);
                return false;
            }

            try
            {
                using (ZipFile Zip = new ZipFile())
                {
                    Zip.UseZip64WhenSaving = Zip64Option.Always;
                    Zip.AddDirectory(reportFolder);
                    Zip.Save(OutZipName);
                }
            }
            catch (Exception Ex)
            {
                ShowError("Cannot compress report files. Message: " + Ex.Message);
                return false;
            }

            return true;
        }

        private void Cleanup(string CompressedFile, string SourceFolder)
        {
            LogInfo("Cleaning up left overs.");

            try
            {
                UpdateStatus("Cleaning up...");
                // The 5 second pause keeps "Cleaning up..." visible before the zip and then the
                // whole report folder are deleted.
                Thread.Sleep(5000);
                System.IO.File.Delete(CompressedFile);
                System.IO.Directory.Delete(SourceFolder, true);
            }
            catch (Exception e)
            {
                // A failure is reported and logged but not rethrown, so the form still closes
                // afterwards.
                ShowError("Cannot cleanup crash report.");
                LogError(e.ToString());
            }
        }

        #region Windows Form Designer generated code
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Sets the icon, font scaling and the Load handler that builds the controls; its
        /// ClientSize is replaced by the constructor's fixed Width and Height.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Uploader));
            this.SuspendLayout();
            // 
            // DalneNex
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(585, 448);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(5);
            this.Name = "DalneNex";
            this.Text = "DalneNex";
            this.Load += new System.EventHandler(this.BugReport_Load);
            this.ResumeLayout(false);

        }
    }
}
