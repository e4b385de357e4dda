/*
 * Implements a gate that checks for an unfinished offline-restore transaction before setup or
 * update may start, and holds a lock to keep one from starting while setup runs. Main takes a base
 * directory and asks RecoveryControl.Enter to canonicalize it, claim its recovery-control folder,
 * take the long-lived use lock and read the transaction phase. It answers with one JSON line on
 * standard output, then keeps the lock until standard input sends "release". SetupErrors turns
 * exceptions into stable reason codes and turns reason codes into user-facing messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

class SetupGate {
  /// <summary>
  /// Exit codes are 0 after a proper release, 1 on any error, 2 when stdin yields anything but
  /// "release" (including end of input), and 3 when a restore is still in progress.
  /// </summary>
  static int Main(string[] args) {
    var json = new JavaScriptSerializer();
    try {
      // The only accepted form is exactly "--hold <base>"; anything else is reported as
      // recovery_state_unreadable through the catch below.
      if (args.Length != 2 || args[0] != "--hold") throw new InvalidDataException();
      using (RecoveryControl control = RecoveryControl.Enter(args[1])) {
        if (!control.StartAllowed) {
          Console.WriteLine("{\"gateHeld\":false,\"reason\":\"restore_incomplete\"}");
          return 3;
        }
        Console.WriteLine("{\"gateHeld\":true}");
        // The flush makes the caller see the gate reply before this process blocks on ReadLine;
        // the use lock stays held the whole time.
        Console.Out.Flush();
        if (Console.ReadLine() != "release") return 2;
        return 0;
      }
    } catch (Exception error) {
      // The vault reason is passed through unchanged; every other InvalidDataException, including
      // each failed Need check, collapses to recovery_state_unreadable, and other exceptions are
      // classified by SetupErrors.Reason.
      string reason = error.Message == "vault_unreadable_do_not_reset" ? error.Message : error is InvalidDataException ? "recovery_state_unreadable" : SetupErrors.Reason(error);
      Console.WriteLine(json.Serialize(new { gateHeld = false, reason }));
      return 1;
    }
  }
}

static class SetupErrors {
  /// <summary>
  /// Returns a Win32 error code, or 0 if none can be recovered.
  /// </summary>
  internal static int WindowsCode(Exception error) {
    Win32Exception win32 = error as Win32Exception;
    if (win32 != null) return win32.NativeErrorCode;
    int hresult = Marshal.GetHRForException(error);
    // Only HRESULTs in the 0x8007xxxx family wrap a Win32 code, so 0x80070020 yields 32, while an
    // HRESULT such as 0x80131620 yields 0.
    return (hresult & unchecked((int)0xffff0000)) == unchecked((int)0x80070000) ? hresult & 0xffff : 0;
  }
  /// <summary>
  /// Checks run in order, so a Win32 code wins over the exception type. Sharing or lock violations
  /// (32, 33) come first, then disk-full (39, 112), then name-too-long (206), then access denied
  /// (5). Anything left that is an IOException falls to file_io_error.
  /// </summary>
  internal static string Reason(Exception error) {
    int code = WindowsCode(error);
    if (code == 32 || code == 33) return "files_in_use";
    if (code == 39 || code == 112) return "disk_full";
    if (code == 206 || error is PathTooLongException) return "path_too_long";
    if (code == 5 || error is UnauthorizedAccessException) return "file_access_denied";
    if (error is InvalidDataException) return "package_changed";
    if (error is IOException) return "file_io_error";
    return "installation_incomplete";
  }
  /// <summary>
  /// package_changed and source_changed share one text, as do both migration reasons; unknown
  /// reasons get the generic retry message.
  /// </summary>
  internal static string Message(string reason) {
    switch (reason) {
      case "package_changed": case "source_changed": return "安装文件缺失或校验未通过。请重新解压完整安装包，再点击重试。";
      case "files_in_use": return "文件被另一项操作占用。请关闭 PKhud、配套 H2N 和其他安装／恢复窗口，再点击重试。";
      case "close_companion_h2n_before_update": return "配套 H2N 尚未完全退出，或无法确认其状态。请正常关闭配套 H2N 后重试；仍失败时请复制诊断。";
      case "file_access_denied": return "Windows 拒绝了文件访问。请使用安装时的 Windows 账户，检查安装目录权限和系统拦截记录后重试。";
      case "file_permission_or_lock_error": return "文件暂时无法访问，可能是占用或权限限制。请关闭配套程序后重试；仍失败时请复制诊断。";
      case "disk_full": return "磁盘空间不足。请为解压目录和安装目录所在磁盘腾出空间，再点击重试。";
      case "path_too_long": return "文件路径过长。请把完整安装包解压到较短路径，再重新运行安装。";
      case "parent_missing": return "安装位置的上级目录不存在。请检查该位置是否可用后重试。";
      case "existing_installation_requires_migration": case "existing_data_requires_migration": return "安装位置已有未接管的数据。请保留此目录并联系维护人员完成迁移。";
      case "different_installation": return "此目录属于另一套安装配置。请保留已有数据并联系维护人员。";
      case "vault_unreadable_do_not_reset": return "无法读取授权保护数据。请使用原 Windows 账户运行，并保留已有目录。";
      case "restore_incomplete": return "上次恢复尚未完成。请先在备份与恢复工具中继续恢复或撤回，再运行安装。";
      case "recovery_state_unreadable": return "无法确认恢复状态。请保留已有目录并复制诊断交给维护人员。";
      case "file_io_error": return "读取或写入文件失败。请检查磁盘及目录是否可用，再点击重试。";
      default: return "安装未完成。请保留已有目录，点击重试；仍失败时请复制诊断交给维护人员。";
    }
  }
}

// Join the long-lived offline-restore transaction and block setup/update starts.
sealed class RecoveryControl : IDisposable {
  /// <summary>
  /// Written into both installation.json and the decrypted state, and must match exactly in each.
  /// </summary>
  const string Purpose = "PKhud offline restore transaction";
  /// <summary>
  /// Holds the byte lock on use.lock for as long as this object lives.
  /// </summary>
  readonly FileStream held;
  internal readonly string Phase;
  [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
  [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandle", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint length, uint flags);
  /// <summary>
  /// Only terminal phases permit a start; preparing, ready, applying, validating and reverting all
  /// block.
  /// </summary>
  internal bool StartAllowed { get { return Phase == "none" || Phase == "committed" || Phase == "rolled_back" || Phase == "cancelled"; } }
  RecoveryControl(FileStream stream, string phase) { held = stream; Phase = phase; }
  /// <summary>
  /// The reason becomes the exception message, which Main reports only for the vault case.
  /// </summary>
  static void Need(bool ok, string reason) { if (!ok) throw new InvalidDataException(reason); }
  /// <summary>
  /// Walks from the full path up to the root and rejects any existing component that is a reparse
  /// point. Components that do not exist yet are skipped, and the loop ends when GetDirectoryName
  /// returns null at the root.
  /// </summary>
  static void NoLinks(string path) {
    string full = Path.GetFullPath(path);
    for (string current = full; !String.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
      if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("recovery_linked_path");
  }
  /// <summary>
  /// Sharing stays open for reading and writing, so exclusion comes from the one-byte range lock.
  /// The stream is disposed if locking fails, so no handle leaks.
  /// </summary>
  static FileStream Lock(string path) {
    NoLinks(path); FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
    try { stream.Lock(0, 1); return stream; } catch { stream.Dispose(); throw; }
  }
  /// <summary>
  /// Reads the file whole and fails if it is over the limit, if it returns fewer bytes than its
  /// length, or if one more byte is readable afterwards, which catches a file that changed during
  /// the read.
  /// </summary>
  static byte[] Read(string path, int limit) {
    NoLinks(path);
    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
      Need(stream.Length <= limit, "recovery_file_large");
      byte[] data = new byte[(int)stream.Length]; int offset = 0, n;
      while (offset < data.Length && (n = stream.Read(data, offset, data.Length - offset)) > 0) offset += n;
      Need(offset == data.Length && stream.ReadByte() == -1, "recovery_file_changed");
      return data;
    }
  }
  /// <summary>
  /// Produces 64 lowercase hex characters, the same form the pointer's planSha256 must match.
  /// </summary>
  static string Hash(string path) {
    NoLinks(path);
    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
    using (SHA256 sha = SHA256.Create()) {
      Need(stream.Length <= 64 * 1024 * 1024, "recovery_plan_large");
      return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
  }
  static string Quote(string text) {
    StringBuilder builder = new StringBuilder("\"");
    foreach (char c in text) {
      if (c == '"' || c == '\\') builder.Append('\\').Append(c);
      else if (c == '\b') builder.Append("\\b");
      else if (c == '\f') builder.Append("\\f");
      else if (c == '\n') builder.Append("\\n");
      else if (c == '\r') builder.Append("\\r");
      else if (c == '\t') builder.Append("\\t");
      else if (c < 32 || c >= 127) builder.Append("\\u").Append(((int)c).ToString("x4"));
      else builder.Append(c);
    }
    return builder.Append('"').ToString();
  }
  /// <summary>
  /// The exact field count rejects both missing and extra keys.
  /// </summary>
  static Dictionary<string,object> Parse(string text, int fields) {
    JavaScriptSerializer json = new JavaScriptSerializer(); json.MaxJsonLength = 65536;
    Dictionary<string,object> value = json.Deserialize<Dictionary<string,object>>(text);
    Need(value != null && value.Count == fields, "recovery_state_invalid");
    return value;
  }
  /// <summary>
  /// Throws on invalid UTF-8 instead of silently substituting characters.
  /// </summary>
  static string Text(byte[] data) { return new UTF8Encoding(false, true).GetString(data); }
  static string Field(Dictionary<string,object> value, string name) { object item; Need(value.TryGetValue(name, out item) && item is string, "recovery_state_invalid"); return (string)item; }
  /// <summary>
  /// JavaScriptSerializer yields a small JSON integer as int, so 1.0 or "1" fails this check.
  /// </summary>
  static void Version(Dictionary<string,object> value) { object item; Need(value.TryGetValue("version", out item) && item is int && (int)item == 1, "recovery_version_invalid"); }
  /// <summary>
  /// With no pending.json there is no transaction, so the phase is "none". Otherwise the pointer
  /// names an operation folder whose DPAPI-encrypted state must agree with the pointer on id and
  /// plan digest, and whose plan.json must hash to that digest.
  /// </summary>
  static string State(string root) {
    string pointer = Path.Combine(root, "pending.json"); NoLinks(pointer);
    if (!File.Exists(pointer)) return "none";
    string pointerText = Text(Read(pointer, 4096));
    Dictionary<string,object> pending = Parse(pointerText, 3); Version(pending);
    string id = Field(pending, "id"), planDigest = Field(pending, "planSha256");
    Guid guid;
    // Round-tripping the GUID through "D" format demands lowercase, hyphenated text; an uppercase
    // id fails here.
    Need(Guid.TryParseExact(id, "D", out guid) && guid.ToString("D") == id && Regex.IsMatch(planDigest, "\\A[0-9a-f]{64}\\z"), "recovery_pointer_invalid");
    // The canonical pointer lists keys in the order id, planSha256, version with no whitespace, so
    // any re-serialized or hand-edited file is rejected.
    Need(pointerText == "{\"id\":" + Quote(id) + ",\"planSha256\":" + Quote(planDigest) + ",\"version\":1}", "recovery_pointer_noncanonical");
    string directory = Path.Combine(root, "operations", id); NoLinks(directory);
    byte[] plain;
    // Decryption needs the same Windows user; a CryptographicException becomes the reason Main
    // passes through unchanged.
    try { plain = ProtectedData.Unprotect(Read(Path.Combine(directory, "state.enc"), 65536), null, DataProtectionScope.CurrentUser); }
    catch (CryptographicException) { throw new InvalidDataException("vault_unreadable_do_not_reset"); }
    try {
      string stateText = Text(plain); Dictionary<string,object> state = Parse(stateText, 5); Version(state);
      string phase = Field(state, "phase");
      Need(Field(state, "purpose") == Purpose && Field(state, "id") == id && Field(state, "planSha256") == planDigest, "recovery_state_binding_changed");
      Need(phase == "preparing" || phase == "ready" || phase == "applying" || phase == "validating" || phase == "reverting" || phase == "committed" || phase == "rolled_back" || phase == "cancelled", "recovery_phase_unknown");
      // The state's canonical key order (version, purpose, id, planSha256, phase) differs from the
      // pointer's.
      Need(stateText == "{\"version\":1,\"purpose\":" + Quote(Purpose) + ",\"id\":" + Quote(id) + ",\"planSha256\":" + Quote(planDigest) + ",\"phase\":" + Quote(phase) + "}", "recovery_state_noncanonical");
      Need(Hash(Path.Combine(directory, "plan.json")) == planDigest, "recovery_plan_changed");
      return phase;
    } finally { Array.Clear(plain, 0, plain.Length); }
  }
  internal static string CanonicalDirectory(string path) {
    path = Path.GetFullPath(path); NoLinks(path); Need(Directory.Exists(path), "recovery_base_missing");
    const uint ShareAll = 7, OpenExisting = 3, BackupSemantics = 0x02000000;
    // Access 0 with sharing for read, write and delete only queries the path; backup semantics are
    // needed to open a directory handle.
    using (SafeFileHandle handle = CreateFile(path, 0, ShareAll, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero)) {
      if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
      const uint NameNormalized = 0; // VOLUME_NAME_DOS keeps the drive-letter path form.
      StringBuilder builder = new StringBuilder(32768);
      uint length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, NameNormalized);
      // A return at or above the capacity means the buffer was too small, not success.
      if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error()); Need(length < builder.Capacity, "recovery_path_too_long");
      string final = builder.ToString();
      // \\?\UNC\server\share becomes \\server\share and \\?\C:\Data becomes C:\Data; any other
      // prefix is rejected.
      if (final.StartsWith("\\\\?\\UNC\\", StringComparison.Ordinal)) final = "\\\\" + final.Substring(8);
      else if (final.StartsWith("\\\\?\\", StringComparison.Ordinal)) final = final.Substring(4);
      else throw new InvalidDataException("recovery_path_format_invalid");
      // The resolved path is re-checked, because it can differ from the path the caller supplied.
      final = Path.GetFullPath(final); NoLinks(final); Need(Directory.Exists(final), "recovery_base_missing");
      return final;
    }
  }
  internal static RecoveryControl Enter(string basePath) {
    // The links are checked before the init lock is taken, and the control folder is checked again
    // after it is created.
    string root = CanonicalDirectory(basePath); string control = Path.Combine(root, "recovery-control"); NoLinks(root); NoLinks(control);
    Need(Directory.Exists(root), "recovery_base_missing");
    string installation, desired;
    // The init lock serializes the first-time claim of recovery-control, so only one process can
    // create installation.json at a time.
    using (Lock(Path.Combine(root, "recovery-init.lock"))) {
      Directory.CreateDirectory(control); NoLinks(control);
      installation = Path.Combine(control, "installation.json"); NoLinks(installation);
      desired = "{\"base\":" + Quote(root) + ",\"purpose\":" + Quote(Purpose) + ",\"version\":1}";
      if (!File.Exists(installation)) {
        // A new signature is written only into an empty folder; leftover unknown contents are
        // refused rather than adopted.
        Need(Directory.GetFileSystemEntries(control).Length == 0, "recovery_control_unowned");
        using (FileStream signature = new FileStream(installation, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
          // Flush(true) forces the signature to disk before it is read back and compared.
          byte[] data = Encoding.ASCII.GetBytes(desired); signature.Write(data, 0, data.Length); signature.Flush(true);
        }
      }
      // Binds the control folder to this canonical base; a folder copied or moved from another
      // base fails here.
      Need(Text(Read(installation, 4096)) == desired, "recovery_control_unowned");
      NoLinks(Path.Combine(control, "operations")); Directory.CreateDirectory(Path.Combine(control, "operations"));
    }
    // The use lock is taken after the init lock is released and is kept by the returned object;
    // the phase is read while it is held, and the lock is released if reading fails.
    FileStream useLock = Lock(Path.Combine(control, "use.lock"));
    try { return new RecoveryControl(useLock, State(control)); }
    catch { useLock.Dispose(); throw; }
  }
  public void Dispose() { held.Dispose(); }
}
