// Stand-in for dxdiag.exe, the DirectX diagnostic tool of Windows, which can't be had here.
// "dxdiag /t <file>" writes this machine's own facts to <file> in dxdiag's text layout: each
// section's title between two dashed lines, then "Tag: value" lines, and a dashed line after the
// last section. Facts this machine does not tell are left out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DxDiag
{
    static class Program
    {
        static int Main(string[] args)
        {
            int t = Array.FindIndex(args, arg => arg.Equals("/t", StringComparison.OrdinalIgnoreCase));
            if (t < 0 || t + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: dxdiag [/whql:off] /t <file>");
                return 1;
            }

            string[] cpuInfo = ReadLines("/proc/cpuinfo");
            string[] memInfo = ReadLines("/proc/meminfo");
            long swapFree = Megabytes(memInfo, "SwapFree");
            var tags = new List<KeyValuePair<string, string>>
            {
                Tag("Time of this report", DateTime.Now.ToString(CultureInfo.InvariantCulture)),
                Tag("Machine name", Environment.MachineName),
                Tag("Operating System", Value(ReadLines("/etc/os-release"), "PRETTY_NAME", '=')?.Trim('"') ?? Environment.OSVersion.ToString()),
                Tag("Language", CultureInfo.CurrentUICulture.EnglishName + " (Regional Setting: " + CultureInfo.CurrentCulture.EnglishName + ")"),
                Tag("System Manufacturer", ReadLines("/sys/class/dmi/id/sys_vendor").FirstOrDefault()),
                Tag("System Model", ReadLines("/sys/class/dmi/id/product_name").FirstOrDefault()),
                Tag("Processor", (Value(cpuInfo, "model name", ':') ?? "Unknown") + " (" + Environment.ProcessorCount + " CPUs)"),
                Tag("Memory", Megabytes(memInfo, "MemTotal") + "MB RAM"),
                Tag("Page File", (Megabytes(memInfo, "SwapTotal") - swapFree) + "MB used, " + swapFree + "MB available"),
            };

            using (var writer = new StreamWriter(args[t + 1]))
            {
                writer.WriteLine("------------------");
                writer.WriteLine("System Information");
                writer.WriteLine("------------------");
                foreach (var tag in tags.Where(tag => !string.IsNullOrEmpty(tag.Value)))
                {
                    writer.WriteLine(tag.Key.PadLeft(25) + ": " + tag.Value);
                }
                writer.WriteLine("------------------");
            }
            return 0;
        }

        static KeyValuePair<string, string> Tag(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        static string[] ReadLines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>
        /// The value of the first "name<separator>value" line.
        /// </summary>
        static string Value(string[] lines, string name, char separator)
        {
            string line = lines.FirstOrDefault(l => l.Split(separator)[0].Trim() == name);
            return line?.Substring(line.IndexOf(separator) + 1).Trim();
        }

        /// <summary>
        /// A /proc/meminfo entry, which is in kB, in MB.
        /// </summary>
        static long Megabytes(string[] memInfo, string name)
        {
            long kilobytes;
            return long.TryParse(Value(memInfo, name, ':')?.Split(' ')[0], out kilobytes) ? kilobytes / 1024 : 0;
        }
    }
}
