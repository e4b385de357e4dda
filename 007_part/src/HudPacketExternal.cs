/*
 * Reads one JSON request from standard input, checks it against strict rules for its kind, and
 * fills a message object from an integration assembly that has passed a hash check. It then
 * encodes the message with protobuf-net, decodes it again and prints a JSON result with the base64
 * packet and the decoded field values. Each assembly is loaded from memory only after its SHA-256
 * digest matches the Approved table, and the AssemblyResolve hook sends the library's own
 * dependencies through the same check. Validate runs before any value is copied, so Set and the
 * round-trip only see input already limited in shape and range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal class HudPacketExternal {
  /// <summary>
  /// Made absolute in Main; LoadChecked combines file names with it, so it must be set before the
  /// resolve hook is added.
  /// </summary>
  static string folder; // Hand2Note folder, canonical No-link path.
  /// <summary>
  /// Keys are file names matched without regard to case, and values are lowercase hex SHA-256
  /// digests; LoadChecked refuses any name that is absent here.
  /// </summary>
  static readonly Dictionary<string, string> Approved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
    {"Common.dll","77c2d9e00918c118fd414b99133b6d3673252be8ab58ee7d1f39e54a0f92ccb8"},{"CommonServiceLocator.dll","be8ab79b6962aff15e98b29fc8175500ff88b591d238fcf893d185ba0063d60c"},{"Gurock.SmartInspect.dll","e88085dca047f42c47af4872ef841ba72f43ccaa917a053107fe91e545277afe"},{"h2ncoreNet.dll","aef492fe7dd8768fdc178df5bba6165ad829c7329b2db11803590fc64b792c5e"},{"h2npokerNet.dll","fabd8b5492e03607545af5c8b957f4d7c813d567294bae5b6db55161e101f8e1"},{"h2nServer.Client.dll","476e82af6523cb0ead37cdd1e138f208a14175c547a90e1c4c3540d0248ced5b"},{"h2nServer.Common.dll","c0259f0ea2e1c4a2802f496c449657c127c294927bbe3e1e0de23b965f91a633"},{"Hand2NoteCore.dll","f07e03e04dc2e7b89b156f2ef553393c225401b1be000443df6fcfeb55072cee"},{"H2NLicenseGate.dll","3f158ec536d3dfb36bdc3698633ae7ed16258314320a209a1e753f46bd4ffb2d"},{"Hand2NoteLive.dll","59d9282c19fccc1a4ecd34a09df202b9729524e57071670e642366c5682bbb1d"},{"HudBase.dll","b4f40d27e61ba248b772f18af042b8066387540ce47b34b08769ca915c580abe"},{"KellermanSoftware.Compare-NET-Objects.dll","0204c54acf683b3f414e42de2b06ed3763c06e36bda7085bb8a6430e3c4369f1"},{"liblzma.dll","874c8c3540fd12ffb7d8448437eab2869e898a857f0a755861b0124d86b06d5f"},{"liblzma64.dll","6b6e20c31db979fbb0a796e8f9953efb07ef9084984108539f215eadc41691f1"},{"MaterialGglDesign.dll","f35507c33854332b240f237ea640f59db8c4a63c47da98687b90c915e527c7ab"},{"Microsoft.ApplicationInsights.dll","8419cbaa420963feff23b82faf5ca50300b68352602d3bbe95d8d156a63c45fe"},{"Microsoft.Practices.Prism.dll","3e4ef152246eb9d1ebf58c2bb93ea038232afa0c1df03b6d3a9e398620938759"},{"Moq.dll","947c0357036fe2c0af70bb9cbc263bd9fd7a32fff76fdf7660f9d2583abc98e7"},{"NCalc.dll","49c354d23416a658b329e3f8668de34c029a7ff8c24f05fac498a572ca215d25"},{"Newtonsoft.Json.dll","f58c374ffcaae4e36d740d90fbf7fe70d0abb7328cd9af3a0a7b70803e994ba4"},{"Npgsql.dll","5a11b5d04fe277dc4dae6d0c448523a34c2807d636822308d62a361e6db67725"},{"Ookii.Dialogs.Wpf.dll","160ec23f8bfb0705ff2844a263c49da0b7c8606fa83aa6acffe15f7296f06368"},{"protobuf-net.dll","0b178e1f2422953cc983084155febe2e774be2f669bd4fc1ceab4b60298d5e1c"},{"System.Buffers.dll","9444b5a41a816b193c033bec199d74cdfc8298ed8300a3c39a4e953dec137494"},{"System.Collections.Immutable.dll","2f05a2c489c2d30a6cca346d4ce184323d70eb4f5afa6bed34d5800274444e57"},{"System.Memory.dll","41b5e1a4c59abdb1ce1467f58c3d9fd06d39dff4fc61d500a2410fece8037f4b"},{"System.Numerics.Vectors.dll","a044d77edb6e8db4053bf67cc671e7687c226c1b9b0963a81ebe359ce79dfdf7"},{"System.Runtime.CompilerServices.Unsafe.dll","1ad2dd7225d5162a0fd3a3b337a1949448520e3130a4bc8e010ec02f76097500"},{"System.Threading.Tasks.Extensions.dll","2804e53913a5f6b8663f27a902ee8e939559c0991ce02399ff10595392f2340a"},{"UpToYou.Client.Wpf.dll","fbf42ad722250ebea8cbe61b64340a34487df4187851cab544f1aef863d3dda6"},{"Xceed.Wpf.Toolkit.dll","0f5435bd67246a3537911a6151be38c1785891b0043b7c9602e77ea0a07e3ab0"}};
  /// <summary>
  /// Caches each approved file after its first successful load, so later requests for that name
  /// skip hashing and get the same Assembly.
  /// </summary>
  static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Walks from the path up through each parent until GetDirectoryName returns null at the root,
  /// and throws if any step has the reparse-point attribute (symbolic link or junction).
  /// </summary>
  static void NoLinks(string path) {
    for (string d = path; !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d)) if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) throw new Exception("target_link_rejected");
  }
  /// <summary>
  /// Checks the cache first; otherwise it reads the whole file into memory, compares its digest and
  /// loads from that same byte array, so the bytes that were hashed are exactly the bytes that get
  /// loaded.
  /// </summary>
  static Assembly LoadChecked(string name) {
    Assembly existing;
    if (Loaded.TryGetValue(name, out existing)) return existing;
    string expected;
    if (!Approved.TryGetValue(name, out expected)) throw new Exception("dependency_rejected");
    string path = Path.Combine(folder, name);
    NoLinks(path);
    byte[] bytes;
    using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
    using (MemoryStream copy = new MemoryStream()) { source.CopyTo(copy); bytes = copy.ToArray(); }
    using (SHA256 hash = SHA256.Create()) {
      // BitConverter yields "AB-CD-…"; removing the dashes and lowering the case produces the form
      // stored in Approved.
      if (BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != expected) throw new Exception("dependency_changed");
    }
    Assembly value = Assembly.Load(bytes);
    // Caching happens only after the hash matches, so a rejected file is checked again, and fails
    // again, on any later request.
    Loaded.Add(name, value);
    return value;
  }
  /// <summary>
  /// Reduces a display name such as "Common, Version=…, Culture=neutral" to "Common.dll"; version
  /// and key token are ignored, and unknown names return null so the runtime's normal lookup
  /// failure follows.
  /// </summary>
  static Assembly Resolve(object sender, ResolveEventArgs e) {
    string name = new AssemblyName(e.Name).Name + ".dll";
    return Approved.ContainsKey(name) ? LoadChecked(name) : null;
  }
  /// <summary>
  /// Uses a public field if one exists, otherwise a public property of the same name.
  /// </summary>
  static object Get(object x, string name) {
    FieldInfo f = x.GetType().GetField(name);
    return f != null ? f.GetValue(x) : x.GetType().GetProperty(name).GetValue(x, null);
  }
  /// <summary>
  /// Nullable member types are unwrapped first. Dates keep the kind stated in the text, so a
  /// trailing "Z" gives UTC. Enum.Parse is case-sensitive and also accepts numeric strings such as
  /// "7", which IsDefined then rejects when no member has that value. Everything else is converted
  /// with the invariant culture.
  /// </summary>
  static void Set(object x, string name, object value) {
    FieldInfo f = x.GetType().GetField(name);
    PropertyInfo p = x.GetType().GetProperty(name);
    Type type = f != null ? f.FieldType : p.PropertyType;
    Type underlying = Nullable.GetUnderlyingType(type) ?? type;
    object parsed;
    if (underlying == typeof(DateTime)) parsed = DateTime.Parse((string)value, null, DateTimeStyles.RoundtripKind);
    else if (underlying.IsEnum) { parsed = Enum.Parse(underlying, Convert.ToString(value), false); if (!Enum.IsDefined(underlying, parsed)) throw new Exception("enum_rejected"); }
    else parsed = Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
    if (f != null) f.SetValue(x, parsed); else p.SetValue(x, parsed, null);
  }
  /// <summary>
  /// Sorts both sides before comparing, so key order is free, but any missing or extra key is
  /// rejected.
  /// </summary>
  static void Keys(Dictionary<string, object> d, string expected) {
    var keys = d.Keys.OrderBy(x => x);
    if (!keys.SequenceEqual(expected.Split(' ').OrderBy(x => x))) throw new Exception("fields_rejected");
  }
  /// <summary>
  /// Accepts JSON integers or digit strings within an inclusive range; a value with a decimal
  /// point, such as 3.0, fails long.TryParse. Booleans are excluded explicitly.
  /// </summary>
  static long Integer(object value, long min, long max) {
    long n;
    if (value is bool || !long.TryParse(Convert.ToString(value), out n) || n < min || n > max) throw new Exception("integer_rejected");
    return n;
  }
  /// <summary>
  /// Amounts must arrive as JSON strings. AllowDecimalPoint permits no sign, spaces, exponent or
  /// group separators, so "-1" and "1e3" fail. The range is 0 to 10^14, and Round(n, 2) != n
  /// rejects "12.345" while "12.340" passes.
  /// </summary>
  static decimal Money(object value) {
    decimal n;
    if (!(value is string) || !decimal.TryParse((string)value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out n) || n < 0 || n > 100000000000000m || decimal.Round(n, 2) != n) throw new Exception("money_rejected");
    return n;
  }
  /// <summary>
  /// Only a real JSON boolean passes; the string "true" is rejected.
  /// </summary>
  static void Flag(object value) { if (!(value is bool)) throw new Exception("boolean_rejected"); }
  /// <summary>
  /// The close kind carries no GameNumber; every other kind checks it before checking its own keys.
  /// </summary>
  static void Validate(string kind, Dictionary<string, object> f) {
    if (kind == "close") {
      Keys(f, "Command WindowHandle Room"); if (!new[] { "WePoker", "PokerMaster", "OnePS" }.Contains((string)f["Room"]) || (string)f["Command"] != "TableClosed") throw new Exception("close_rejected"); Integer(f["WindowHandle"], 1, int.MaxValue); return;
    }
    Integer(f["GameNumber"], 1, long.MaxValue);
    if (kind == "action") {
      // SeatNmb is capped at 9 here because action messages carry no table size.
      Keys(f, "GameNumber SeatNmb Type IsAllin Amount Pot"); Integer(f["SeatNmb"], 0, 9); Flag(f["IsAllin"]); Money(f["Pot"]); decimal amount = Money(f["Amount"]);
      // Check and Fold must carry a zero amount; Call, Bet and Raise take any valid amount.
      if (!new[] { "Fold", "Check", "Call", "Bet", "Raise" }.Contains((string)f["Type"]) || ((string)f["Type"] == "Check" || (string)f["Type"] == "Fold") && amount != 0) throw new Exception("action_rejected");
    } else if (kind == "deal") {
      Keys(f, "GameNumber Street Board Pot");
      Money(f["Pot"]);
      string street = (string)f["Street"];
      // Each card takes two characters, so a flop of 3 cards is 6 characters, a turn 8 and a river
      // 10; any other street maps to 0 and is rejected.
      int count = street == "Flop" ? 6 : street == "Turn" ? 8 : street == "River" ? 10 : 0;
      string board = (string)f["Board"];
      // Example: "AsKd2c" has length 6, matches the rank-then-suit pattern and splits into 3
      // distinct cards, so it passes; "AsAs2c" gives only 2 distinct cards and fails.
      if (count == 0 || board.Length != count || !Regex.IsMatch(board, "^(?:[2-9TJQKA][shcd])+$") || Enumerable.Range(0, count / 2).Select(i => board.Substring(i * 2, 2)).Distinct().Count() != count / 2) throw new Exception("board_rejected");
    } else {
      // Covers both start and history, which share this field set and differ only in the
      // forced-seat rules at the end.
      Keys(f, "Room GameNumber Date TableHwnd TableName TableSize Currency BBAmount SBAmount Ante Straddle Seats");
      bool pokerMaster = (string)f["Room"] == "PokerMaster", dpzx = (string)f["Room"] == "OnePS";
      // Values outside 2–10 fail inside Integer; values in range other than 9 fail here.
      if (dpzx && Integer(f["TableSize"], 2, 10) != 9) throw new Exception("dpzx_table_size");
      // Each pattern requires a numeric suffix of 1 to 19 digits without a leading zero, and \z
      // anchors at the very end, so a trailing newline is rejected where $ would allow it.
      if ((!pokerMaster && !dpzx && (string)f["Room"] != "WePoker") || (string)f["Currency"] != "Yuan" || !Regex.IsMatch((string)f["TableName"], dpzx ? "^ONEP_PK_[1-9][0-9]{0,18}\\z" : pokerMaster ? "^PMS_AA_[1-9][0-9]{0,18}\\z" : "^WPK_[1-9][0-9]{0,18}\\z")) throw new Exception("opening_rejected");
      // Requires a positive small blind, a big blind at least that large and a zero straddle; the
      // ante only has to be a valid amount.
      Integer(f["TableHwnd"], 1, int.MaxValue); long tableSize = Integer(f["TableSize"], 2, 10); Money(f["Ante"]); if (Money(f["SBAmount"]) <= 0 || Money(f["BBAmount"]) < Money(f["SBAmount"]) || Money(f["Straddle"]) != 0) throw new Exception("blinds_rejected");
      ArrayList seats = (ArrayList)f["Seats"]; HashSet<long> numbers = new HashSet<long>(); HashSet<string> ids = new HashSet<string>(); int sb = 0, bb = 0, dealer = 0;
      // A table of size 6 accepts 2 to 6 seats.
      if (seats.Count < 2 || seats.Count > tableSize) throw new Exception("seats_rejected");
      foreach (Dictionary<string, object> s in seats) {
        // Seat numbers run from 0 to tableSize - 1 and must be unique; with size 6 that is 0–5.
        Keys(s, "SeatNmb Nickname PlayerID Stacksize IsDealer PocketCards PostedSmallBlind PostedBigBlind IsHero IsSittingOut"); if (!numbers.Add(Integer(s["SeatNmb"], 0, tableSize - 1))) throw new Exception("duplicate_seat");
        // The nickname must equal the ID, IDs must be unique across seats, and pocket cards must
        // be an empty string.
        string id = (string)s["PlayerID"]; if (!Regex.IsMatch(id, dpzx ? "^DPZX_[1-9][0-9]{0,18}\\z" : pokerMaster ? "^AA_[1-9][0-9]{0,18}\\z" : "^P[1-9][0-9]{0,18}\\z") || (string)s["Nickname"] != id || !ids.Add(id) || (string)s["PocketCards"] != "") throw new Exception("seat_identity_rejected"); Money(s["Stacksize"]);
        foreach (string key in new[] { "IsDealer", "PostedSmallBlind", "PostedBigBlind", "IsHero", "IsSittingOut" }) Flag(s[key]);
        if ((bool)s["PostedSmallBlind"]) sb++; if ((bool)s["PostedBigBlind"]) bb++; if ((bool)s["IsDealer"]) dealer++; if ((bool)s["PostedSmallBlind"] && (bool)s["PostedBigBlind"]) throw new Exception("same_blind_seat");
      }
      // The ternary's condition is the whole && chain: history for the remaining room with 3 or
      // more seats allows at most one dealer (zero is fine), and every other case needs exactly
      // one. History then forbids posted blinds and any ante, while start needs exactly one small
      // and one big blind.
      if (kind == "history" && !pokerMaster && !dpzx && seats.Count >= 3 ? dealer > 1 : dealer != 1) throw new Exception("forced_seats_rejected"); if (kind == "history" ? sb != 0 || bb != 0 || Money(f["Ante"]) != 0 : sb != 1 || bb != 1) throw new Exception("forced_seats_rejected");
    }
  }
  /// <summary>
  /// Produces the same lowercase hex form as Approved, over the whole file.
  /// </summary>
  static string Hash(string p) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(p))).Replace("-", "").ToLowerInvariant(); }
  static int Main(string[] args) {
    Console.InputEncoding = Encoding.UTF8; Console.OutputEncoding = Encoding.UTF8;
    // Reflection calls wrap failures in TargetInvocationException; the catch unwraps to the
    // innermost exception and prints ok false with its type and message, returning 1.
    try {
      if (args.Length != 1) throw new Exception("folder_required");
      folder = Path.GetFullPath(args[0]);
      // The core file is checked for links and compared against the same digest that Approved
      // holds for it before any assembly is loaded or the hook is installed.
      NoLinks(Path.Combine(folder, "Hand2NoteCore.dll"));
      if (Hash(Path.Combine(folder, "Hand2NoteCore.dll")) != "f07e03e04dc2e7b89b156f2ef553393c225401b1be000443df6fcfeb55072cee") throw new Exception("core_changed");
      // The hook is added before the core is loaded so that its references resolve through
      // LoadChecked.
      AppDomain.CurrentDomain.AssemblyResolve += Resolve;
      Assembly core = LoadChecked("Hand2NoteCore.dll");
      Assembly protobuf = LoadChecked("protobuf-net.dll");
      var serializer = new JavaScriptSerializer { MaxJsonLength = 32768 };
      // The buffer is one character larger than the limit: reading stops when it is full or input
      // ends, and 32769 characters mean the request is too large, without reading the rest.
      char[] input = new char[32769]; int total = 0, read;
      while (total < input.Length && (read = Console.In.Read(input, total, input.Length - total)) > 0) total += read;
      if (total > 32768) throw new Exception("request_too_large");
      // Nested objects come back as Dictionary<string, object> and arrays as ArrayList, which is
      // what Validate and the seat loop cast to.
      var request = serializer.Deserialize<Dictionary<string, object>>(new string(input, 0, total));
      string kind = (string)request["kind"];
      // Schema requests must contain only "kind" and return the member names of the start
      // message's Currency enum.
      if (kind == "schema") { Keys(request, "kind"); Type currency = core.GetType("Hand2NoteCore.Integration.IntegratedHandStartMsg", true).GetProperty("Currency").PropertyType; Console.WriteLine(serializer.Serialize(new { currencies = Enum.GetNames(currency) })); return 0; }
      Keys(request, "kind fields"); if (kind != "start" && kind != "history" && kind != "close" && kind != "action" && kind != "deal") throw new Exception("kind_rejected");
      // Start and history map to the same message type.
      Type type = core.GetType("Hand2NoteCore.Integration." + (kind == "start" || kind == "history" ? "IntegratedHandStartMsg" : kind == "action" ? "IntegratedActionMsg" : kind == "deal" ? "IntegratedDealMsg" : "TableCommandIntegratedMessage"), true);
      object message = Activator.CreateInstance(type);
      var fields = (Dictionary<string, object>)request["fields"];
      Validate(kind, fields);
      var output = new Dictionary<string, object>();
      // Seats are skipped here because they need a typed list built below.
      foreach (KeyValuePair<string, object> kv in fields) if (kv.Key != "Seats") Set(message, kv.Key, kv.Value);
      if (kind == "start" || kind == "history") {
        Type seatType = core.GetType("Hand2NoteCore.Integration.IntegratedPlayerSeatInfo", true);
        // The list type is built with MakeGenericType because the seat type is known only at run
        // time.
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(seatType));
        foreach (var item in (ArrayList)fields["Seats"]) {
          var d = (Dictionary<string, object>)item; object seat = Activator.CreateInstance(seatType);
          foreach (KeyValuePair<string, object> kv in d) Set(seat, kv.Key, kv.Value);
          list.Add(seat);
        }
        type.GetField("Seats").SetValue(message, list);
      }
      Type messageType = core.GetType("Hand2NoteCore.Integration.IntegrationMessage", true);
      // Single throws unless exactly one generic Serialize(Stream, T) overload and one generic
      // Deserialize(Stream) overload exist.
      MethodInfo serializeMethod = protobuf.GetType("ProtoBuf.Serializer", true).GetMethods().Single(x => x.Name == "Serialize" && x.IsGenericMethodDefinition && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == typeof(Stream));
      MethodInfo deserializeMethod = protobuf.GetType("ProtoBuf.Serializer", true).GetMethods().Single(x => x.Name == "Deserialize" && x.IsGenericMethodDefinition && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType == typeof(Stream));
      byte[] bytes;
      // Both calls use the base IntegrationMessage type argument; the check after decoding
      // requires the object to come back as the concrete type chosen from the kind.
      using (var stream = new MemoryStream()) { serializeMethod.MakeGenericMethod(messageType).Invoke(null, new object[] { stream, message }); bytes = stream.ToArray(); }
      object decoded;
      using (var stream = new MemoryStream(bytes)) decoded = deserializeMethod.MakeGenericMethod(messageType).Invoke(null, new object[] { stream });
      if (decoded.GetType() != type) throw new Exception("type_roundtrip_failed");
      foreach (KeyValuePair<string, object> kv in fields) if (kv.Key != "Seats") {
        object actual = Get(decoded, kv.Key);
        // object.Equals compares the decoded value with the value set before encoding, so any
        // change in a date's ticks or kind, or in a numeric value, fails.
        if (!object.Equals(actual, Get(message, kv.Key))) throw new Exception("field_roundtrip_failed");
        // Dates are written in round-trip "o" format and enums as member names; other values pass
        // through unchanged.
        output[kv.Key] = actual is DateTime ? ((DateTime)actual).ToString("o") : actual.GetType().IsEnum ? actual.ToString() : actual;
      }
      if (kind == "start" || kind == "history") {
        var seats = new List<object>();
        MethodInfo visual = core.GetType("Hand2NoteCore.Hud.Helpers.VisualSeatNmbHelper", true).GetMethod("GetVisualSeatNmb");
        IList original = (IList)Get(message, "Seats");
        // Seats are compared by index, so their order as well as their count must survive the
        // round-trip.
        if (original.Count != ((IList)Get(decoded, "Seats")).Count) throw new Exception("seats_roundtrip_failed");
        int index = 0;
        foreach (object seat in (IList)Get(decoded, "Seats")) {
          var snapshot = new Dictionary<string, object>();
          // Every public field of each decoded seat must equal the matching field of the original
          // seat.
          foreach (FieldInfo field in seat.GetType().GetFields()) { if (!object.Equals(field.GetValue(original[index]), field.GetValue(seat))) throw new Exception("seat_roundtrip_failed"); snapshot[field.Name] = field.GetValue(seat); }
          index++;
          snapshot["BestId"] = Get(seat, "BestId");
          // The helper receives a 1-based seat number, so SeatNmb 0 is passed as 1, along with the
          // decoded table size and room.
          snapshot["VisualSeat"] = visual.Invoke(null, new object[] { (int)Get(seat, "SeatNmb") + 1, Get(decoded, "TableSize"), Get(decoded, "Room") }); seats.Add(snapshot);
        }
        output["Seats"] = seats;
      }
      // The packet is the base64 of the encoded bytes, and updated and warning are always false.
      Console.WriteLine(serializer.Serialize(new { ok = true, kind = kind, packet = Convert.ToBase64String(bytes), fields = output, updated = false, warning = false })); return 0;
    } catch (Exception e) { while (e.InnerException != null) e = e.InnerException; Console.WriteLine(new JavaScriptSerializer().Serialize(new { ok = false, type = e.GetType().Name, message = e.Message })); return 1; }
  }
}
