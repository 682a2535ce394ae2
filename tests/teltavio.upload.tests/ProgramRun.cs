using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

namespace teltavio.upload.tests
{
    /// <summary>
    /// One run of the built program, as a user starts it, in a temporary folder of its own beside
    /// the upload API stand-in from stubs/.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        // CodeBase, not Location: the test runner may run a shadow copy of this assembly.
        static readonly string buildDir = Path.GetDirectoryName(new Uri(typeof(ProgramRun).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// Four levels up from the build folder: for root/tests/X/bin/Debug this goes Debug to bin,
        /// to X, to tests, to root.
        /// </summary>
        static readonly string root = Path.GetFullPath(Path.Combine(buildDir, "..", "..", "..", ".."));
        static readonly string configuration = Path.GetFileName(buildDir);

        /// <summary>
        /// A new GUID per instance, so runs never share files even when tests run in parallel.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "teltavio-test-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        /// <summary>
        /// Both stay null until started; Dispose skips nulls, so a run that never starts one of
        /// them is still disposed without error.
        /// </summary>
        Process stub;
        Process program;

        /// <summary>
        /// Starts the stand-in with apiKey, or none when apiKey is null.
        /// </summary>
        public ProgramRun(string apiKey)
        {
            CopyFolder(Path.Combine(root, "teltavio.upload", "bin", configuration), Path.Combine(Dir, "program"));
            if (apiKey == null) return;
            stub = Launch("mono", Quote(Path.Combine(root, "stubs", "UploadApiStub", "bin", configuration, "UploadApiStub.exe")) +
                                  " " + Port + " " + apiKey + " " + Quote(FullPath(@"received")), Dir);
            if (!WaitFor(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } }))
                throw new InvalidOperationException("the stand-in API did not start");
        }

        public string FullPath(string relative)
        {
            return Path.Combine(Dir, relative);
        }

        public string Log
        {
            get
            {
                string log = FullPath(@"program/teltavio.upload.log");
                // Gives an empty string before the log exists, so WaitFor conditions on the log
                // can poll from the start.
                if (!File.Exists(log)) return "";
                // FileShare.ReadWrite lets the log be read while the running program still holds
                // it open for writing.
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
        }

        public Process Program { get { return program; } }

        /// <summary>
        /// Writes a file under the run's folder; its default content is over ten bytes long.
        /// </summary>
        public void AddFile(string relative, string content = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FullPath(relative)));
            // For example, "in1/a.pdf" gives "content of in1/a.pdf", 20 bytes, which is above both
            // the default minimumFileSize of 5 and the 10 that one test sets.
            File.WriteAllText(FullPath(relative), content ?? "content of " + relative);
        }

        /// <summary>
        /// The numbered settings of slot n, with its folders named in{tag}, ok{tag} and fail{tag};
        /// each extra "name=value" is set as uploadadapter{n}.name.
        /// </summary>
        public Dictionary<string, string> Slot(int n, string tag, params string[] extra)
        {
            string prefix = "uploadadapter" + n + ".";
            var settings = new Dictionary<string, string>
            {
                { prefix + "filepath.readytoupload", FullPath("in" + tag) },
                { prefix + "filepath.successupload", FullPath("ok" + tag) },
                { prefix + "filepath.faildupload", FullPath("fail" + tag) },
                { prefix + "fileoption.removeafterupload", "0" },
                { prefix + "fileoption.allSubDirectories", "0" },
                { prefix + "fileoption.fileExtensionList", "*" },
                { prefix + "file.formname", "" },
            };
            foreach (string pair in extra)
            {
                // The split is made at the first '=' only, so a value may itself contain '='. A
                // pair without any '=' throws IndexOutOfRangeException on the next line.
                string[] nameValue = pair.Split(new[] { '=' }, 2);
                // Indexing rather than Add lets an extra pair replace one of the defaults above,
                // as "fileoption.allSubDirectories=1" does.
                settings[prefix + nameValue[0]] = nameValue[1];
            }
            return settings;
        }

        public static Tuple<string, string, Dictionary<string, string>[]> Module(string name, string type, params Dictionary<string, string>[] settings)
        {
            return Tuple.Create(name, type, settings);
        }

        /// <summary>
        /// Writes teltavio.upload.exe.config from the shipped one: the given app settings over the
        /// test's defaults, and one uploadModule per (name, type, settings).
        /// </summary>
        public void WriteConfig(string token, Dictionary<string, string> appSettings, params Tuple<string, string, Dictionary<string, string>[]>[] modules)
        {
            // The defaults are written for every run. The endpoint points at this instance's Port,
            // and minimumFileSize 5 lets the default AddFile content through.
            var values = new Dictionary<string, string>
            {
                { "intervalToCheckForFilesToUpload", "60000" },
                { "token", token },
                { "endpoint", "http://127.0.0.1:" + Port + "/" },
                { "paramFile", "file" },
                { "form", "globalform" },
                { "minimumFileSize", "5" },
                { "maximumFileSize", "0" },
            };
            // A null argument keeps the defaults; a key given by the caller overwrites the default
            // of the same name.
            foreach (var pair in appSettings ?? new Dictionary<string, string>()) values[pair.Key] = pair.Value;

            string configFile = FullPath(@"program/teltavio.upload.exe.config");
            // Loads the shipped config copied into Dir/program, so its other sections stay as they
            // are. The root must have appSettings and uploadModules elements, or the calls below
            // throw NullReferenceException.
            XDocument config = XDocument.Load(configFile);
            XElement appSettingsElement = config.Root.Element("appSettings");
            appSettingsElement.RemoveNodes();
            foreach (var pair in values)
                appSettingsElement.Add(new XElement("add", new XAttribute("key", pair.Key), new XAttribute("value", pair.Value)));
            // Every dictionary of a module is flattened in order into its setting elements. A
            // module-level dictionary such as max.length.file.fullname is therefore written the
            // same way as slot settings.
            config.Root.Element("uploadModules").ReplaceNodes(modules.Select(module =>
                new XElement("uploadModule", new XAttribute("name", module.Item1), new XAttribute("type", module.Item2),
                    module.Item3.SelectMany(slot => slot).Select(setting =>
                        new XElement("setting", new XAttribute("name", setting.Key), new XAttribute("value", setting.Value))))));
            config.Save(configFile);
        }

        /// <summary>
        /// Starts the program in console mode (/d), or under mono-service as a service.
        /// </summary>
        public void Start(bool asService = false)
        {
            // The lock file under Dir keeps each service run's mono-service lock apart from other
            // runs. Both modes run with the program folder as working directory.
            program = asService
                ? Launch("mono-service", "--debug -l:" + Quote(FullPath("service.lock")) + " teltavio.upload.exe", FullPath("program"))
                : Launch("mono", "teltavio.upload.exe /d", FullPath("program"));
        }

        public void Terminate()
        {
            // Sends SIGTERM and waits only for the kill command; tests wait on Program themselves
            // to see the program stop.
            Process.Start("kill", "-TERM " + program.Id).WaitForExit();
        }

        public string[] Files(string folder)
        {
            // Lists files recursively and gives an empty array for a folder the program never
            // created, so emptiness checks need no existence check.
            return Directory.Exists(FullPath(folder)) ? Directory.GetFiles(FullPath(folder), "*", SearchOption.AllDirectories) : new string[0];
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is tested every 100 ms; once the deadline has passed and the condition
            // is still false, the result is false, and callers assert on that result.
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            // Both processes are killed before waiting on either, so their shutdowns overlap.
            foreach (Process process in new[] { program, stub })
                if (process != null && !process.HasExited) process.Kill();
            foreach (Process process in new[] { program, stub })
                if (process != null) process.WaitForExit(10000);
            // An IOException, for example from a file still held open, leaves the folder behind
            // instead of failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        static Process Launch(string command, string arguments, string workingDirectory)
        {
            var start = new ProcessStartInfo(command, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all makes Mono map path separators and letter case when resolving paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { };
            process.ErrorDataReceived += (sender, e) => { };
            // Output and errors are redirected and read asynchronously into empty handlers, so the
            // children's pipes are drained and a full pipe never blocks them.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Copies the top level of the folder only; subfolders of the build output are not copied.
        /// </summary>
        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            // A log left by an earlier run of the build output stays behind.
            foreach (string file in Directory.GetFiles(from).Where(file => !file.EndsWith(".log")))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string Quote(string path)
        {
            // Wraps the path in double quotes so paths with spaces survive as one argument; quotes
            // inside the path are not escaped.
            return "\"" + path + "\"";
        }
    }
}
