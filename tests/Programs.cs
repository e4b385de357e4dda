/*
 * Runs the built programs and reads back what they produced. Run finds the solution root once by
 * walking up from the test base directory until a folder holds Suite.sln. It maps a part and
 * program name to that part's bin executable and starts it under mono, with quoted arguments and
 * an optional preloaded library. It then writes any input, closes stdin and collects stdout,
 * stderr and the exit code. Folder gives each caller a fresh temp directory and a lowercase hex
 * SHA-256 of a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

/// <summary>Starts a built program with mono, as a user here does, and keeps what it printed.</summary>
sealed class Run {
    public int Exit; public string Out, Error;
    public static readonly string Root = FindRoot();

    static string FindRoot() {
        // Trimming a trailing slash makes each pass climb one level: /a/b/ becomes /a/b, whose
        // parent is /a, where GetDirectoryName("/a/b/") alone would return /a/b.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Suite.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }

    public static string Exe(string part, string name) { return Path.Combine(Root, part, "bin", name + ".exe"); }

    public static Process Start(string exe, string preload, params string[] args) {
        var info = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Each argument is wrapped in double quotes so a path containing spaces stays one
        // argument.
        info.Arguments = "\"" + exe + "\"";
        foreach (string arg in args) info.Arguments += " \"" + arg + "\"";
        // LD_PRELOAD is set only in this child's environment; null leaves the inherited
        // environment as it is.
        if (preload != null) info.EnvironmentVariables["LD_PRELOAD"] = preload;
        return Process.Start(info);
    }

    public static Run Of(Process process, string input) {
        // Stdin is closed even when there is no input, so a program reading to end sees end of
        // file instead of waiting.
        if (input != null) process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Stderr drains in the background while stdout is read to end, so a child that fills the
        // stderr pipe cannot stall the parent.
        var error = process.StandardError.ReadToEndAsync();
        // A leading byte order mark is removed so text and JSON comparisons start at the first
        // real character.
        var run = new Run { Out = process.StandardOutput.ReadToEnd().TrimStart('\uFEFF'), Error = error.Result };
        process.WaitForExit(); run.Exit = process.ExitCode;
        return run;
    }

    public static Run Program(string exe, string input, params string[] args) { return Of(Start(exe, null, args), input); }

    /// <summary>
    /// Parses stdout as one JSON object; JSON booleans come back as bool, which is why tests
    /// compare against false directly.
    /// </summary>
    public Dictionary<string, object> Json() { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Out); }
}

static class Folder {
    public static string Make() {
        // Every call creates a new GUID-named folder under suite-tests, so no two tests share
        // files.
        string path = Path.Combine(Path.GetTempPath(), "suite-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Sha256(string file) {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
    }
}
