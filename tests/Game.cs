using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CrashUploader.Base.UI;
using Xunit;

// The dialogs share Application's state, and Application.Exit closes every open form.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrashUploader.Tests
{
    /// <summary>
    /// A game folder of its own, laid out as a game leaves it: the crash folder in crashes/, the
    /// logs in logs/, and the dump server folder in server/. It lies two levels below the root, as
    /// a game in C:\Games\MyGame does. Its paths are lower-case, as SymbolSender lower-cases module
    /// paths and Mono's paths are case-sensitive.
    /// </summary>
    sealed class Game : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public string Server { get { return Path.Combine(Folder, "server"); } }
        public readonly string Crash;
        Thread program;
        Exception programError;

        public Game(string crashName = "2026-12-01_10.20.30")
        {
            Crash = Path.Combine(Folder, "crashes", crashName);
            Directory.CreateDirectory(Crash);
            Directory.CreateDirectory(Server);
            File.WriteAllText(Path.Combine(Crash, "crash.dmp"), "dump");
            File.WriteAllText(Path.Combine(Crash, "game.log"), "log");
        }

        /// <summary>
        /// Starts the program's own entry point on a thread of its own, as a game starts it.
        /// </summary>
        public void Start(params string[] options)
        {
            string[] args = new[] { "--reportfolder=" + Crash }.Concat(options).ToArray();
            program = new Thread(() =>
            {
                try { Assembly.Load("CrashUploader").EntryPoint.Invoke(null, new object[] { args }); }
                catch (Exception e) { programError = e; }
            });
            program.SetApartmentState(ApartmentState.STA);
            program.Start();
        }

        public void WaitForEnd()
        {
            Assert.True(program.Join(TimeSpan.FromSeconds(90)), "The program did not end.");
            Assert.Null(programError);
        }

        /// <summary>
        /// Runs a call on the dialog's thread once the dialog has loaded its controls, as Mono runs
        /// such calls even before the dialog loads, and is ready: by default once Send can be
        /// clicked.
        /// </summary>
        public T OnDialog<T>(Func<Uploader, T> call, Func<Uploader, bool> ready = null)
        {
            ready = ready ?? (form => form.sendButton.CanSelect);
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                Uploader dialog = Application.OpenForms.OfType<Uploader>().FirstOrDefault(form => form.reportFolder == Crash);
                if (dialog != null && dialog.IsHandleCreated)
                {
                    var result = (Tuple<bool, T>)dialog.Invoke(new Func<Tuple<bool, T>>(() =>
                        dialog.Controls.Contains(dialog.sendButton) && ready(dialog) ? Tuple.Create(true, call(dialog)) : Tuple.Create(false, default(T))));
                    if (result.Item1)
                        return result.Item2;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("The dialog did not get ready.");
        }

        /// <summary>
        /// Presses Send after typing the description, if any. The send runs unattended, as a
        /// message box would otherwise wait for a click.
        /// </summary>
        public void Send(string description = null)
        {
            OnDialog(dialog =>
            {
                if (description != null)
                    dialog.reportBox.Text = description;
                dialog.autoReport = true;
                dialog.sendButton.PerformClick();
                return true;
            });
            WaitForEnd();
        }

        public string Log { get { return Read(Path.Combine(Folder, "logs", "CrashUploader." + Process.GetCurrentProcess().Id + ".txt")); } }
        public string CrashList { get { return Read(Path.Combine(Folder, "logs", "crashlist.txt")); } }

        /// <summary>
        /// Reads a file that the program may still hold open for writing.
        /// </summary>
        static string Read(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
