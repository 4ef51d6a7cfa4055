using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Launcher.Data;
using Launcher.Utils;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// A CDN folder and a launcher install folder in a temporary directory, and runs of the built player
    /// under stubs/cdn.py, the way a user starts it.
    /// </summary>
    public sealed class LauncherSetup : IDisposable
    {
        public const string Prod = "cdn.vendor-launcher.example/data-prod/";
        public const string LauncherFiles = Prod + "garrilia/launcher/standalone/win/";

        private readonly string root = Directory.CreateTempSubdirectory("launcher-test-").FullName;

        public LauncherSetup()
        {
            Directory.CreateDirectory(InstallFolder);
        }

        public string Cdn => Path.Combine(root, "cdn");
        public string InstallFolder => Path.Combine(root, "launcher");
        public string ModulesFile => Path.Combine(InstallFolder, "Launcher_Data", "modules");
        private string StartedFile => Path.Combine(root, "started.txt");

        public void Serve(string path, string text)
        {
            var file = Path.Combine(Cdn, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        /// <summary>
        /// The module's Versions.xml and zip; the zip's Sim.exe writes its source, version and arguments to
        /// the started file. A filler of that many random bytes makes the download take time.
        /// </summary>
        public void ServeModule(string version, string baseUrl = Prod, string key = "c1/m1", int filler = 0)
        {
            var files = baseUrl + key + "/standalone/win/";
            Serve(files + "Versions.xml", $"<Versions><Version Type=\"standalone\">{version}</Version></Versions>");
            ServeZip(files + $"versions/{version}.zip", $"{baseUrl}{key} {version}", filler);
        }

        public void ServeZip(string path, string simName, int filler = 0)
        {
            var content = Directory.CreateTempSubdirectory("zip-").FullName;
            WriteSim(content, simName);
            File.WriteAllBytes(Path.Combine(content, "filler.bin"), RandomNumberGenerator.GetBytes(filler));
            var zip = Path.Combine(Cdn, path);
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            using var process = Process.Start(new ProcessStartInfo("zip", $"-q -r \"{zip}\" .") { WorkingDirectory = content });
            process.WaitForExit();
            Directory.Delete(content, true);
        }

        /// <summary>
        /// An executable Sim.exe that appends "name arguments" to the started file.
        /// </summary>
        public string WriteSim(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            var sim = Path.Combine(folder, "Sim.exe");
            File.WriteAllText(sim, $"#!/bin/sh\necho \"{name} $*\" >> '{StartedFile}'\n");
            File.SetUnixFileMode(sim, (UnixFileMode) Convert.ToInt32("755", 8));
            return sim;
        }

        /// <summary>
        /// Installs the modules as the launcher would: a Sim.exe in each install folder and the modules file.
        /// The Sim.exe writes "installed key version arguments".
        /// </summary>
        public void Install(params Module[] modules)
        {
            foreach (var module in modules)
            {
                var folder = Path.Combine(InstallFolder, "PersistentData", module.Company, module.Name);
                module.LocalPath = WriteSim(folder, $"installed {module.Key} {module.VersionString}");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ModulesFile));
            File.WriteAllText(ModulesFile, XmlConverter.Serialize(new List<Module>(modules)));
        }

        public List<Module> ReadModules() => XmlConverter.Deserialize<List<Module>>(File.ReadAllText(ModulesFile));

        /// <summary>
        /// The started file's lines. A run ends when the module it started has ended too, since the module
        /// keeps the launcher's standard output open.
        /// </summary>
        public string[] Started()
        {
            return File.Exists(StartedFile) ? File.ReadAllLines(StartedFile) : new string[0];
        }

        /// <summary>
        /// Runs the launcher until it quits by itself; its standard output.
        /// </summary>
        public string Run(params string[] args)
        {
            using var run = Start(args);
            return run.WaitForExit();
        }

        public Run Start(params string[] args) => new Run(this, args, null, null);

        public void Dispose()
        {
            Directory.Delete(root, true);
        }
    }

    public sealed class Run : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Run(LauncherSetup setup, string[] args, string rate, string language)
        {
            var start = new ProcessStartInfo("python3")
            {
                WorkingDirectory = setup.InstallFolder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var repository = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repository, "stubs", "cdn.py")))
                repository = Path.GetDirectoryName(repository);
            start.ArgumentList.Add(Path.Combine(repository, "stubs", "cdn.py"));
            start.ArgumentList.Add(setup.Cdn);
            if (rate != null)
            {
                start.ArgumentList.Add("--rate");
                start.ArgumentList.Add(rate);
            }
            foreach (var arg in new[] { "--", "dotnet", Path.Combine(AppContext.BaseDirectory, "Player.dll") })
                start.ArgumentList.Add(arg);
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            if (language != null)
            {
                start.Environment["LANG"] = language;
                start.Environment.Remove("LC_ALL");
            }

            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => Append(e.Data);
            process.ErrorDataReceived += (_, e) => Append(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output
        {
            get
            {
                lock (output)
                    return output.ToString();
            }
        }

        public int ExitCode => process.ExitCode;

        public void WaitFor(string text)
        {
            for (var i = 0; i < 300 && !Output.Contains(text) && !process.HasExited; i++)
                Thread.Sleep(100);
            Assert.Contains(text, Output);
        }

        /// <summary>
        /// A line on standard input; an empty one presses the exit button.
        /// </summary>
        public void Type(string line = "")
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        public string WaitForExit()
        {
            Assert.True(process.WaitForExit(60000), "The launcher did not quit:\n" + Output);
            process.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill(true);
            process.Dispose();
        }

        private void Append(string line)
        {
            lock (output)
                output.AppendLine(line);
        }
    }
}
