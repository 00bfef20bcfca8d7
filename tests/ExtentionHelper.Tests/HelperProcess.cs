using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtentionHelper.Tests
{
    /// <summary>
    /// Starts the built ExtentionHelper.exe under mono as the browser does, and writes the registry
    /// state the installer would. The machine hive lives in a folder of the tests' own
    /// (MONO_REGISTRY_PATH); the user hive is the user's, of which only the product's keys are reset.
    /// </summary>
    public sealed class HelperProcess : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ExtentionHelper.Tests");
        public static readonly string ConfigHome = Path.Combine(Root, "config");
        public static readonly string Manifest = Path.Combine(ConfigHome, "DalleTia_Corp", "Valroza_Chrome", "call.json");
        static readonly string MachineRegistry = Path.Combine(Root, "registry");
        static readonly string Corp = Path.Combine(MachineRegistry, "LocalMachine", "software", "dalletia_corp");
        const string UserKey = @"Software\DalleTia_Corp\XProV16\Chrome";

        static HelperProcess()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", MachineRegistry);
        }

        /// <summary>Empties both hives' product keys and the application-data folder.</summary>
        public static void Reset()
        {
            foreach (string folder in new[] { ConfigHome, Path.Combine(Root, "install") })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            if (Directory.Exists(Corp))
            {
                foreach (string key in Directory.GetDirectories(Corp))
                {
                    if (Path.GetFileName(key) != Path.GetFileName(key).ToLowerInvariant()) File.Delete(key);
                }
            }
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DalleTia_Corp", false);
            Registry.CurrentUser.DeleteSubKeyTree(UserKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Google\Chrome\NativeMessagingHosts\jp.co.dalletia.trans.pro", false);
        }

        /// <summary>
        /// Writes SOFTWARE\DalleTia_Corp\key\ProductInfo with an install folder holding the
        /// manifest template, and returns that folder. Mono keeps key names in lower case on disk,
        /// so a link with the installer's spelling lets GetSubKeyNames report it as on Windows.
        /// </summary>
        public static string Install(string key, string productName)
        {
            string folder = Path.Combine(Root, "install", key);
            Directory.CreateDirectory(Path.Combine(folder, "Chrome"));
            File.WriteAllText(Path.Combine(folder, "Chrome", "call.json"), "{ \"name\": \"x\", \"path\": \"x.exe\", \"type\": \"stdio\", \"allowed_origins\": [ \"chrome-extension://x/\" ] }");
            using (RegistryKey rKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DalleTia_Corp\" + key + @"\ProductInfo"))
            {
                rKey.SetValue("ProductName", productName);
                rKey.SetValue("InstallFolder", folder);
            }
            if (key != key.ToLowerInvariant()) Process.Start("ln", "-s " + key.ToLowerInvariant() + " " + Path.Combine(Corp, key)).WaitForExit();
            return folder;
        }

        readonly Process fProcess;
        readonly StringBuilder fError = new StringBuilder();

        public HelperProcess(params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExtentionHelper.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = MachineRegistry;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigHome;
            fProcess = Process.Start(info);
            fProcess.ErrorDataReceived += (s, e) => { lock (fError) fError.AppendLine(e.Data); };
            fProcess.BeginErrorReadLine();
        }

        /// <summary>What the stand-ins wrote to standard error.</summary>
        public string Error { get { lock (fError) return fError.ToString(); } }

        public bool WaitForExit(int ms) { return fProcess.WaitForExit(ms); }

        public void Send(string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            Stream stdin = fProcess.StandardInput.BaseStream;
            stdin.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stdin.Write(bytes, 0, bytes.Length);
            stdin.Flush();
        }

        /// <summary>One framed reply, or null when none comes within the wait.</summary>
        public string Receive(int ms = 20000)
        {
            Stream stdout = fProcess.StandardOutput.BaseStream;
            Task<string> read = Task.Run(() =>
            {
                byte[] length = ReadExactly(stdout, 4);
                return length == null ? null : Encoding.UTF8.GetString(ReadExactly(stdout, BitConverter.ToInt32(length, 0)) ?? new byte[0]);
            });
            return read.Wait(ms) ? read.Result : null;
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int n = 0, r; n < count; n += r)
            {
                if ((r = stream.Read(buffer, n, count - n)) <= 0) return null;
            }
            return buffer;
        }

        /// <summary>One request to a new helper process, as the browser sends each message.</summary>
        public static string Request(string json, params string[] args)
        {
            using (var helper = new HelperProcess(args))
            {
                helper.Send(json);
                return helper.Receive();
            }
        }

        public static XElement Parse(string json)
        {
            return XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max));
        }

        /// <summary>Runs an X tool of the Xvfb display and returns what it printed.</summary>
        public static string X(string tool, string args)
        {
            var info = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process x = Process.Start(info))
            {
                var output = new MemoryStream();
                x.StandardOutput.BaseStream.CopyTo(output);
                x.WaitForExit();
                return Encoding.GetEncoding("ISO-8859-1").GetString(output.ToArray());
            }
        }

        /// <summary>Waits for the named window and returns xwininfo's lines of it.</summary>
        public static string Window(string name)
        {
            string info = "";
            for (int i = 0; i < 100 && !info.Contains("IsViewable"); i++, Thread.Sleep(100))
            {
                info = X("xwininfo", "-name " + name);
            }
            return info;
        }

        /// <summary>Counts the dark pixels of a window, from xwd's dump of it (32 bits a pixel).</summary>
        public static int DarkPixels(string name)
        {
            byte[] dump = Encoding.GetEncoding("ISO-8859-1").GetBytes(X("xwd", "-silent -name " + name));
            Func<int, int> field = at => (dump[at] << 24) | (dump[at + 1] << 16) | (dump[at + 2] << 8) | dump[at + 3];
            int dark = 0;
            for (int at = field(0) + field(76) * 12; at + 3 < dump.Length; at += 4)
            {
                if (dump[at] < 0x60 && dump[at + 1] < 0x60 && dump[at + 2] < 0x60) dark++;
            }
            return dark;
        }

        public void Dispose()
        {
            if (!fProcess.HasExited) fProcess.Kill();
            fProcess.WaitForExit(5000);
        }
    }
}
