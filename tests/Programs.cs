using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The stand-ins share port 8878 and Root, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the built programs in bin/ as a user does, under Mono with MONO_IOMAP=all.
/// </summary>
internal static class Programs
{
    public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin"));
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrireZoDyeController");
    public const string ReleaseOrigin = "http://127.0.0.1:18431/dye-controller/downloads/";

    public sealed class Result
    {
        public int Code;
        public string Output, Error;
    }

    public static string Quote(string path) { return "\"" + path + "\""; }

    public static Process Start(string program, string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        start.EnvironmentVariables["PRIREZO_UPDATE_ORIGIN"] = ReleaseOrigin;
        return Process.Start(start);
    }

    /// <summary>
    /// Runs a program to its end; one still running after a minute is killed and fails the test.
    /// </summary>
    public static Result Run(string program, string arguments)
    {
        using (Process process = Start(program, arguments))
        {
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(60000)) { process.Kill(); Assert.Fail(program + " " + arguments + " did not end"); }
            return new Result { Code = process.ExitCode, Output = output.Result, Error = error.Result };
        }
    }

    /// <summary>
    /// The mono arguments that run a program from bin/.
    /// </summary>
    public static string InBin(string name, string arguments)
    {
        return Quote(Path.Combine(Bin, name)) + " " + arguments;
    }

    public static Result Exe(string name, string arguments)
    {
        return Run("mono", InBin(name, arguments));
    }

    public static string Folder()
    {
        string path = Path.Combine(Path.GetTempPath(), "prirezo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A stand-in server from bin/, started for one test and stopped by Dispose. Printed holds
    /// what it has printed so far.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public Server(string name, string arguments)
        {
            process = Start("mono", InBin(name, arguments));
            process.OutputDataReceived += (sender, e) => { lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // The first line says that it listens.
            for (int i = 0; i < 200 && Printed == ""; i++) Thread.Sleep(50);
            Assert.NotEqual("", Printed);
        }

        public string Printed { get { lock (lines) return string.Join("\n", lines); } }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }
}
