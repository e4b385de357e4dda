/*
 * Launches a bundled Python application, but only after the active release on disk matches hashes
 * that are either pinned in code or carried in a signature-checked descriptor. Main accepts a
 * fixed set of flags, can relaunch elevated under the same Windows account, and takes a one-byte
 * file lock. It then lets Recover settle any unfinished update, and VerifyPointer checks the
 * release folder against its package index before pythonw starts. The static fields home, phase
 * and Version are set along the way and read by Report and by the failure diagnostic. Every check
 * fails through Need.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class PortableEntry {
    const string Builtin = "1.6-wpk181-1106";
    static string Version = Builtin;
    /// <summary>
    /// phase stays "verify-package" until verification passes and becomes "start" afterwards, so a
    /// diagnostic shows which stage failed.
    /// </summary>
    static string home, phase = "verify-package";
    /// <summary>
    /// The code travels only as the exception message, but Report and the diagnostic file record
    /// just the exception type name.
    /// </summary>
    static void Need(bool ok, string code) { if (!ok) throw new InvalidDataException(code); }
    /// <summary>
    /// Lowercase hex without dashes, the form every pinned and manifest hash is compared in.
    /// </summary>
    static string Hash(string p) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream f = File.OpenRead(p)) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Walks from the full path up to the drive root and rejects any existing component that is a
    /// reparse point. Components that do not exist yet are skipped, so it can run before a file is
    /// created.
    /// </summary>
    static void Safe(string p) {
        string full = Path.GetFullPath(p);
        while (!string.IsNullOrEmpty(full)) {
            if (File.Exists(full) || Directory.Exists(full)) Need((File.GetAttributes(full) & FileAttributes.ReparsePoint) == 0, "linked_path");
            full = Path.GetDirectoryName(full);
        }
    }
    static Dictionary<string, object> Read(string p) {
        // The 2097152-byte cap matches the serializer's MaxJsonLength.
        Safe(p); Need(new FileInfo(p).Length < 2097152, "metadata_size");
        return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(p, Encoding.UTF8));
    }
    static void Atomic(string p, object v) {
        Safe(p);
        // CreateNew with a random name makes sure the temp file is new; the final swap means
        // readers see either the old content or the new content.
        string t = p + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (FileStream s = new FileStream(t, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            byte[] o = Encoding.UTF8.GetBytes(Json.Serialize(v)); s.Write(o, 0, o.Length); s.Flush(true);
        }
        if (File.Exists(p)) File.Replace(t, p, null); else File.Move(t, p);
    }
    /// <summary>
    /// Arguments are wrapped in double quotes on the command line, so an embedded quote would
    /// change how they split.
    /// </summary>
    static string Quote(string s) { Need(!s.Contains("\""), "invalid_argument"); return "\"" + s + "\""; }
    /// <summary>
    /// Pointers count as equal on version and indexSha256 alone; any other keys are ignored.
    /// </summary>
    static bool Same(Dictionary<string, object> a, Dictionary<string, object> b) {
        return (string)a["version"] == (string)b["version"] && (string)a["indexSha256"] == (string)b["indexSha256"];
    }
    /// <summary>
    /// A pointer is accepted if it is the built-in release pinned by PortablePins.Index, or if a
    /// signed descriptor for its version vouches for it.
    /// </summary>
    static void Trust(Dictionary<string, object> pointer) {
        string v = (string)pointer["version"], idx = (string)pointer["indexSha256"];
        // These patterns also keep v free of separators and "..", which matters because v becomes
        // a file name on the next line.
        Need(Regex.IsMatch(v, @"\A[a-z0-9][a-z0-9._-]{0,63}\z") && Regex.IsMatch(idx, @"\A[0-9a-f]{64}\z"), "pointer_invalid");
        if (v == Builtin) { Need(idx == PortablePins.Index, "builtin_changed"); return; }
        Dictionary<string, object> envelope = Read(Path.Combine(home, "program/online-descriptors", v + ".json"));
        // The envelope must hold exactly two keys, payload and signature.
        Need(envelope.Count == 2, "signature_invalid");
        byte[] payload = Convert.FromBase64String((string)envelope["payload"]), sig = Convert.FromBase64String((string)envelope["signature"]);
        // VerifyData with an OID string uses PKCS#1 v1.5 padding over a SHA-256 digest.
        Need(payload.Length <= 8192 && sig.Length == 384, "signature_invalid");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            // Keeps the imported public key from being stored in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(UpdateTrust.PublicKey);
            Need(rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig), "signature_invalid");
        }
        // The payload is parsed only after its signature verifies.
        Dictionary<string, object> descriptor = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
        Need(Convert.ToInt32(descriptor["format"]) == 2 && (string)descriptor["product"] == "lorrilix-online" && (string)descriptor["channel"] == "stable" && Convert.ToInt32(descriptor["bootstrap"]) == 1, "descriptor_invalid");
        // The descriptor must name the same version and hash as the pointer and the pinned config
        // hash, and its sequence must exceed a fixed floor.
        Need(Convert.ToInt32(descriptor["sequence"]) > 1100007 && (string)descriptor["runtime"] == v && (string)descriptor["runtimeSha256"] == idx && (string)descriptor["configSha256"] == PortablePins.Config, "descriptor_mismatch");
    }
    /// <summary>
    /// Sets the static Version before any release check, so a failure diagnostic reports the
    /// version that was attempted.
    /// </summary>
    static string VerifyPointer(Dictionary<string, object> pointer) {
        Trust(pointer); Version = (string)pointer["version"]; string idx = (string)pointer["indexSha256"];
        string root = Path.GetFullPath(Path.Combine(home, "program", "releases", Version)); Safe(root);
        // package.json is hashed before it is parsed, so the content read is exactly what the
        // pointer pins.
        Need(Hash(Path.Combine(root, "package.json")) == idx && Hash(Path.Combine(home, "public-config.json")) == PortablePins.Config, "package_index_changed");
        Dictionary<string, object> receipt = Read(Path.Combine(root, "install-receipt.json"));
        Need((string)receipt["version"] == Version && (string)receipt["indexSha256"] == idx && (bool)receipt["committed"], "receipt_changed");
        Dictionary<string, object> package = Read(Path.Combine(root, "package.json"));
        Need((string)package["version"] == Version && (string)package["product"] == "PKhud", "package_invalid");
        // The two metadata files are seeded because they are not listed under files. A false
        // result from Add rejects duplicate paths, compared case-insensitively.
        HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase); expected.Add("package.json"); expected.Add("install-receipt.json");
        foreach (Dictionary<string, object> f in (System.Collections.IEnumerable)package["files"]) {
            // Paths must be relative and use forward slashes: "bin/a.dll" passes, while "../x",
            // "C:x" and "a\\b" fail.
            string rel = (string)f["path"]; Need(!Path.IsPathRooted(rel) && !rel.Contains("\\") && !rel.Contains(":") && !rel.Contains("..") && expected.Add(rel), "package_path_invalid");
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling folder such as "1.6x" from passing as a child
            // of "1.6".
            Need(full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "package_path_invalid"); Safe(full);
            Need(File.Exists(full) && new FileInfo(full).Length == Convert.ToInt64(f["size"]) && Hash(full) == (string)f["sha256"], "package_file_changed");
        }
        // A depth-first walk requires every file under root to be expected. The count must then
        // equal expected.Count, so each listed file exists exactly once. Empty directories are
        // allowed.
        Stack<string> pending = new Stack<string>(); pending.Push(root); int count = 0;
        while (pending.Count > 0) { string d = pending.Pop(); Safe(d);
            foreach (string c in Directory.GetDirectories(d)) { Safe(c); pending.Push(c); }
            // Strips root and its separator, then converts to manifest form, for example
            // "python\\x.dll" becomes "python/x.dll".
            foreach (string f in Directory.GetFiles(d)) { Safe(f); Need(expected.Contains(f.Substring(root.Length + 1).Replace('\\', '/')), "extra_runtime_file"); count++; }
        }
        Need(count == expected.Count, "package_inventory_changed"); return root;
    }
    /// <summary>
    /// If there is no update record, or it is confirmed or rolled back, nothing changes. Otherwise
    /// the active pointer must equal before or after.
    /// </summary>
    static void Recover(string attempt) {
        string updatePath = Path.Combine(home, "program/online-update.json"), activePath = Path.Combine(home, "program/active.json");
        if (!File.Exists(updatePath)) return;
        Dictionary<string, object> update = Read(updatePath); string state = (string)update["state"];
        if (state == "confirmed" || state == "rolled_back") return;
        Dictionary<string, object> before = (Dictionary<string, object>)update["before"], after = (Dictionary<string, object>)update["after"];
        Dictionary<string, object> current = Read(activePath);
        Need(Same(current, before) || Same(current, after), "update_pointer_conflict");
        // Only the matching attempt in the pending state, with active already on after, advances
        // to booting. Any other case rolls back: for example, a later run without an attempt id
        // finds "booting".
        if (Same(current, after) && state == "pending" && attempt == (string)update["attempt"]) { update["state"] = "booting"; Atomic(updatePath, update); return; }
        // before is verified before it is restored. The pointer is written before the state, so a
        // crash between the two writes leaves the record open and Recover repeats next launch.
        VerifyPointer(before); Atomic(activePath, before); update["state"] = "rolled_back"; Atomic(updatePath, update);
    }
    static void Report(bool ok, string code) { Console.WriteLine(Json.Serialize(new { ok, code, phase, version = Version, restoreRequired = false })); }
    [STAThread] static int Main(string[] args) {
        // Computed outside try so the catch can choose JSON output.
        bool check = Array.IndexOf(args, "--check-only") >= 0; string attempt = null;
        try {
            home = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar); Safe(home);
            Need(!home.StartsWith(@"\\"), "local_folder_required");
            bool restore = Array.IndexOf(args, "--restore") >= 0, elevated = Array.IndexOf(args, "--elevated-user") >= 0;
            int updateStart = Array.IndexOf(args, "--update-start");
            if (updateStart >= 0) { Need(updateStart + 1 < args.Length && Regex.IsMatch(args[updateStart+1], @"\A[0-9a-f]{32}\z"), "invalid_attempt"); attempt = args[updateStart+1]; }
            // Flags that take a value count for two tokens. Comparing the total to args.Length
            // rejects unknown or repeated tokens: "--update-start <id> --restore" gives 2+1=3.
            int known = (check ? 1 : 0) + (restore ? 1 : 0) + (elevated ? 2 : 0) + (attempt != null ? 2 : 0);
            Need(known == args.Length && (!check || (!restore && !elevated && attempt == null)), "unsupported_argument");
            // Check mode only verifies; it skips elevation, locking and recovery.
            if (check) { VerifyPointer(Read(Path.Combine(home, "program/active.json"))); Report(true, "verified"); return 0; }
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            try {
                string sid = identity.User.Value;
                bool admin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                // The elevated run must be an administrator and must belong to the account whose
                // SID the non-elevated parent passed.
                if (elevated) { int i = Array.IndexOf(args, "--elevated-user"); Need(i + 1 < args.Length && admin && args[i+1] == sid, "same_windows_account_required"); }
                if (!admin) {
                    ProcessStartInfo info = new ProcessStartInfo(Path.Combine(home, "nordarex.exe"));
                    info.UseShellExecute = true; info.Verb = "runas"; info.WorkingDirectory = home;
                    // Forwards the same flags so the elevated run behaves like this one; this
                    // process returns the child's exit code.
                    info.Arguments = "--elevated-user " + sid + (restore ? " --restore" : "") + (attempt != null ? " --update-start " + attempt : "");
                    Process child = Process.Start(info);
                    try { child.WaitForExit(); return child.ExitCode; } finally { child.Dispose(); }
                }
            } finally { identity.Dispose(); }
            string dataDir = Path.Combine(home, "data"), lockPath = Path.Combine(home, "program/use.lock");
            Safe(dataDir); Safe(lockPath);
            using (FileStream useLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)) {
                // The byte stays locked while the application runs, so a second launch exits with
                // 2 and shows a message only when it is not an update start.
                try { useLock.Lock(0, 1); } catch (IOException) { if (attempt == null) MessageBox.Show("弈界已经打开，请先关闭当前窗口。", "lorlatra online"); return 2; }
                // Recovery runs under the lock, so concurrent launches cannot both rewrite the
                // pointers.
                Recover(attempt);
                string root = VerifyPointer(Read(Path.Combine(home, "program/active.json")));
                phase = "start";
                string shell = Path.Combine(home, "nordarex.exe"), startupId = Guid.NewGuid().ToString("N");
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "python/pythonw.exe"));
                info.WorkingDirectory = root; info.UseShellExecute = false; info.CreateNoWindow = true;
                // -I runs Python in isolated mode and -B suppresses bytecode files; the launcher's
                // own path and current hash are passed along.
                info.Arguments = "-I -B " + Quote(Path.Combine(root, "portable_entry.py")) + " --config " + Quote(Path.Combine(home, "public-config.json")) + " --data-dir " + Quote(dataDir) + " --startup-id " + startupId + " --shell-entry " + Quote(shell) + " --shell-entry-sha256 " + Hash(shell) + (restore ? " --restore-authorization" : "");
                // A nonzero exit becomes a failure in the "application-exit" phase.
                using (Process child = Process.Start(info)) { child.WaitForExit(); if (child.ExitCode != 0) { phase = "application-exit"; throw new InvalidOperationException("application_start_failed"); } }
            }
            return 0;
        } catch (Exception ex) {
            if (check) { Report(false, ex.GetType().Name); return 1; }
            // Best effort: any error writing the UTF-8 (no BOM) diagnostic is swallowed, so exit
            // code 1 still stands.
            try { if (home != null) { Safe(home); File.WriteAllText(Path.Combine(home, "启动诊断.json"), Json.Serialize(new { time = DateTime.UtcNow.ToString("o"), phase = phase, error = ex.GetType().Name, hresult = ex.HResult, version = Version }), new UTF8Encoding(false)); } } catch { }
            // Update-start runs fail without a dialog.
            if (attempt == null) MessageBox.Show("启动未完成。请保留当前目录及原授权资料，将启动诊断发给弈界客服核对。", "lorlatra online", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return 1;
        }
    }
    static JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
}
