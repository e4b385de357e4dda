/*
 * Reads one JSON request from standard input and checks it against strict rules for its kind. It
 * then builds the matching message object from a core assembly loaded from the folder named by the
 * only argument, and proves that the object survives a protobuf serialize and deserialize round
 * trip. Main runs Validate, which throws through Keys, Integer, Money and Flag on any rejected
 * field, before Set copies the fields onto the message by reflection. Main sets the static folder
 * before it attaches Resolve. Output is one JSON line: on success, the base64 bytes and decoded
 * values; on failure, the innermost exception's type name and message with exit code 1.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
class HudPacket
{
    /// <summary>
    /// Full path of the assembly folder. Main must set it before Resolve can run.
    /// </summary>
    static string folder;
    /// <summary>
    /// Maps a requested assembly's simple name to "&lt;name&gt;.dll" in folder, so a request for
    /// "protobuf-net, Version=..." looks for protobuf-net.dll. It returns null when that file is
    /// absent, so the runtime reports the load failure.
    /// </summary>
    static Assembly Resolve(object sender, ResolveEventArgs e)
    {
        var file = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
        return File.Exists(file) ? Assembly.LoadFrom(file) : null;
    }
    /// <summary>
    /// Reads a public instance field by name and falls back to a property. If neither exists,
    /// GetProperty returns null and the call throws, which Main reports as an error.
    /// </summary>
    static object Get(object x, string name)
    {
        FieldInfo f = x.GetType().GetField(name);
        return f != null ? f.GetValue(x) : x.GetType().GetProperty(name).GetValue(x, null);
    }
    /// <summary>
    /// Converts the JSON value to the member's type before assigning it. Nullable types are
    /// unwrapped first. DateTime strings are parsed with RoundtripKind, so a trailing Z or offset
    /// keeps its kind. Enums parse by name or numeric string, case-sensitively. Everything else
    /// goes through invariant-culture ChangeType.
    /// </summary>
    static void Set(object x, string name, object value)
    {
        FieldInfo f = x.GetType().GetField(name);
        PropertyInfo p = x.GetType().GetProperty(name);
        Type type = f != null ? f.FieldType : p.PropertyType;
        Type underlying = Nullable.GetUnderlyingType(type) ?? type;
        object typed = underlying == typeof(DateTime)
            ? DateTime.Parse((string)value, null, DateTimeStyles.RoundtripKind)
            : underlying.IsEnum ? Enum.Parse(underlying, Convert.ToString(value), false)
            : Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
        // Enum.Parse accepts a numeric string such as "99" even when no member has that value, so
        // defined-ness is checked separately.
        if (underlying.IsEnum && !Enum.IsDefined(underlying, typed)) throw new Exception("enum_rejected");
        if (f != null) f.SetValue(x, typed); else p.SetValue(x, typed, null);
    }
    /// <summary>
    /// The dictionary's keys must equal the space-separated list exactly, in any order; one missing
    /// or extra key fails.
    /// </summary>
    static void Keys(Dictionary<string, object> d, string expected)
    {
        if (!d.Keys.OrderBy(x => x).SequenceEqual(expected.Split(' ').OrderBy(x => x))) throw new Exception("fields_rejected");
    }
    /// <summary>
    /// Accepts a JSON integer or a numeric string within the inclusive bounds, so both 12 and "12"
    /// pass; booleans are rejected.
    /// </summary>
    static long Integer(object value, long min, long max)
    {
        long n;
        if (value is bool || !long.TryParse(Convert.ToString(value), out n) || n < min || n > max) throw new Exception("integer_rejected");
        return n;
    }
    /// <summary>
    /// Money must be a string between 0 and 10^14 with at most two decimals. AllowDecimalPoint
    /// refuses signs, exponents and separators, so "12.50" passes while "12.505", "-1" and the
    /// number 12.5 fail.
    /// </summary>
    static decimal Money(object value)
    {
        decimal m;
        if (!(value is string) || !decimal.TryParse((string)value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out m) || m < 0 || m > 100000000000000m || decimal.Round(m, 2) != m) throw new Exception("money_rejected");
        return m;
    }
    /// <summary>
    /// Only a real JSON boolean passes; the string "true" fails.
    /// </summary>
    static void Flag(object value)
    {
        if (!(value is bool)) throw new Exception("boolean_rejected");
    }
    /// <summary>
    /// Close is checked first because it alone has no GameNumber, which every other kind must carry
    /// as at least 1. Start and history both fall through to the opening-hand checks at the end.
    /// </summary>
    static void Validate(string kind, Dictionary<string, object> f)
    {
        if (kind == "close")
        {
            Keys(f, "Command WindowHandle Room");
            if (!new[] { "WePoker", "PokerMaster", "OnePS" }.Contains((string)f["Room"]) || (string)f["Command"] != "TableClosed") throw new Exception("close_rejected");
            Integer(f["WindowHandle"], 1, int.MaxValue);
            return;
        }
        Integer(f["GameNumber"], 1, long.MaxValue);
        if (kind == "action")
        {
            Keys(f, "GameNumber SeatNmb Type IsAllin Amount Pot");
            Integer(f["SeatNmb"], 0, 9);
            Flag(f["IsAllin"]); Money(f["Pot"]);
            decimal amount = Money(f["Amount"]);
            // Fold and Check must carry a zero amount; the other types may carry any valid money
            // amount, zero included.
            if (!new[] { "Fold", "Check", "Call", "Bet", "Raise" }.Contains((string)f["Type"]) || (((string)f["Type"] == "Check" || (string)f["Type"] == "Fold") && amount != 0)) throw new Exception("action_rejected");
            return;
        }
        if (kind == "deal")
        {
            Keys(f, "GameNumber Street Board Pot");
            Money(f["Pot"]);
            var street = (string)f["Street"];
            // Each card takes two characters, so a flop of 3 cards needs 6, a turn 8 and a river
            // 10; any other street gives 0 and is rejected.
            var cards = street == "Flop" ? 6 : street == "Turn" ? 8 : street == "River" ? 10 : 0;
            var board = (string)f["Board"];
            // After the rank-suit pattern, the board is cut into two-character cards and counted
            // distinct, so "AsAsKd" fails as a repeated card.
            if (cards == 0 || board.Length != cards || !Regex.IsMatch(board, "^(?:[2-9TJQKA][shcd])+$") || Enumerable.Range(0, cards / 2).Select(i => board.Substring(i * 2, 2)).Distinct().Count() != cards / 2) throw new Exception("board_rejected");
            return;
        }
        Keys(f, "Room GameNumber Date TableHwnd TableName TableSize Currency BBAmount SBAmount Ante Straddle Seats");
        // The room selects the TableName and PlayerID patterns: a fixed prefix, then a positive
        // integer with no leading zero and at most 19 digits. The \z anchor refuses a trailing
        // newline.
        var pokerMaster = (string)f["Room"] == "PokerMaster";
        var dpzx = (string)f["Room"] == "OnePS";
        // When dpzx is set, the table size must be exactly 9; the general 2 to 10 range is checked
        // again below for every room.
        if (dpzx && Integer(f["TableSize"], 2, 10) != 9) throw new Exception("dpzx_table_size");
        if ((!pokerMaster && !dpzx && (string)f["Room"] != "WePoker") || (string)f["Currency"] != "Yuan" || !Regex.IsMatch((string)f["TableName"], dpzx ? "^ONEP_PK_[1-9][0-9]{0,18}\\z" : pokerMaster ? "^PMS_AA_[1-9][0-9]{0,18}\\z" : "^WPK_[1-9][0-9]{0,18}\\z")) throw new Exception("opening_rejected");
        Integer(f["TableHwnd"], 1, int.MaxValue);
        var size = Integer(f["TableSize"], 2, 10);
        Money(f["Ante"]);
        // Small blind must be positive, big blind at least the small blind, and straddle exactly
        // zero; each call also rechecks the money format.
        if (Money(f["SBAmount"]) <= 0 || Money(f["BBAmount"]) < Money(f["SBAmount"]) || Money(f["Straddle"]) != 0) throw new Exception("blinds_rejected");
        var seats = (ArrayList)f["Seats"];
        var seen = new HashSet<long>();
        var players = new HashSet<string>();
        int sb = 0, bb = 0, dealer = 0;
        // A table needs at least two seats and no more than TableSize. Seat numbers are zero-based
        // and must be below size, and each seat number and player ID may appear only once.
        if (seats.Count < 2 || seats.Count > size) throw new Exception("seats_rejected");
        foreach (Dictionary<string, object> s in seats)
        {
            Keys(s, "SeatNmb Nickname PlayerID Stacksize IsDealer PocketCards PostedSmallBlind PostedBigBlind IsHero IsSittingOut");
            if (!seen.Add(Integer(s["SeatNmb"], 0, size - 1))) throw new Exception("duplicate_seat");
            var id = (string)s["PlayerID"];
            // Nickname must equal PlayerID, and PocketCards must be empty.
            if (!Regex.IsMatch(id, dpzx ? "^DPZX_[1-9][0-9]{0,18}\\z" : pokerMaster ? "^AA_[1-9][0-9]{0,18}\\z" : "^P[1-9][0-9]{0,18}\\z") || (string)s["Nickname"] != id || !players.Add(id) || (string)s["PocketCards"] != "") throw new Exception("seat_identity_rejected");
            Money(s["Stacksize"]);
            foreach (var name in new[] { "IsDealer", "PostedSmallBlind", "PostedBigBlind", "IsHero", "IsSittingOut" }) Flag(s[name]);
            // Counts blind posters and dealers for the checks after the loop; one seat posting
            // both blinds is rejected at once.
            if ((bool)s["PostedSmallBlind"]) sb++;
            if ((bool)s["PostedBigBlind"]) bb++;
            if ((bool)s["IsDealer"]) dealer++;
            if ((bool)s["PostedSmallBlind"] && (bool)s["PostedBigBlind"]) throw new Exception("same_blind_seat");
        }
        // The whole && chain is the ternary's condition. For a history with neither pokerMaster
        // nor dpzx set and three or more seats, zero or one dealer is allowed; every other case
        // needs exactly one.
        if (kind == "history" && !pokerMaster && !dpzx && seats.Count >= 3 ? dealer > 1 : dealer != 1) throw new Exception("forced_seats_rejected");
        // A history needs no blind posters and a zero ante; a start needs exactly one small-blind
        // poster and one big-blind poster.
        if (kind == "history" ? sb != 0 || bb != 0 || Money(f["Ante"]) != 0 : sb != 1 || bb != 1) throw new Exception("forced_seats_rejected");
    }
    /// <summary>
    /// Returns the file's SHA-256 as 64 lower-case hex characters, the same form as the allowed
    /// list in Main.
    /// </summary>
    static string Hash(string p)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(p))).Replace("-", "").ToLowerInvariant();
    }
    static int Main(string[] args)
    {
        // UTF-8 on both streams keeps non-ASCII text in requests and replies intact.
        Console.InputEncoding = Encoding.UTF8;
        Console.OutputEncoding = Encoding.UTF8;
        try
        {
            if (args.Length != 1) throw new Exception("folder_required");
            folder = Path.GetFullPath(args[0]);
            var coreHash = Hash(Path.Combine(folder, "Hand2NoteCore.dll"));
            // The core file is hashed before it is loaded and must match one of the four listed
            // digests; otherwise core_changed is raised and nothing is loaded.
            if (!new[] { "0e47b5eb7346e02bbde82b33a177eb4456f0722f16688cbe5c9e688341ade8f9", "d74d54fd514532a80933295d27ce91d8d81ef4d46c62af3b4815888c03b3ee71", "25b996a80fda5f89eae9a34314159e2ef60236d4e6c22967af4291809dd1b304", "4ab9a94e8beebae8080ea995138c87d1d425db8b33ecd0a6fc988ad92a6cd6dc" }.Contains(coreHash)) throw new Exception("core_changed");
            // Hooked after folder is set and before the loads, so the core and protobuf assemblies
            // resolve their dependencies from the same folder.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            var core = Assembly.LoadFrom(Path.Combine(folder, "Hand2NoteCore.dll"));
            var protobuf = Assembly.LoadFrom(Path.Combine(folder, "protobuf-net.dll"));
            // MaxJsonLength 32768 caps the request it parses and the reply it writes; a longer one
            // throws.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 32768 };
            var request = serializer.Deserialize<Dictionary<string, object>>(Console.In.ReadToEnd());
            var kind = (string)request["kind"];
            // Schema is handled before Keys, so it needs no fields key. It returns the names of
            // the Currency enum declared on the start message type.
            if (kind == "schema")
            {
                var enumType = core.GetType("Hand2NoteCore.Integration.IntegratedHandStartMsg", true).GetProperty("Currency").PropertyType;
                Console.WriteLine(serializer.Serialize(new
                {
                    schema = Enum.GetNames(enumType)
                }));
                return 0;
            }
            Keys(request, "kind fields");
            if (kind != "start" && kind != "history" && kind != "close" && kind != "action" && kind != "deal") throw new Exception("kind_rejected");
            // Start and history share one message type; only Validate tells them apart.
            var type = core.GetType("Hand2NoteCore.Integration." + (kind == "start" || kind == "history" ? "IntegratedHandStartMsg" : kind == "action" ? "IntegratedActionMsg" : kind == "deal" ? "IntegratedDealMsg" : "TableCommandIntegratedMessage"), true);
            var message = Activator.CreateInstance(type);
            var fields = (Dictionary<string, object>)request["fields"];
            Validate(kind, fields);
            var observed = new Dictionary<string, object>();
            // Seats is skipped because it is a list of dictionaries that need per-seat conversion
            // below.
            foreach (var f in fields) if (f.Key != "Seats") Set(message, f.Key, f.Value);
            if (kind == "start" || kind == "history")
            {
                var seatType = core.GetType("Hand2NoteCore.Integration.IntegratedPlayerSeatInfo", true);
                // The list type is built by reflection because the seat type is known only at
                // runtime.
                var seats = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(seatType));
                foreach (Dictionary<string, object> s in (ArrayList)fields["Seats"])
                {
                    var seat = Activator.CreateInstance(seatType);
                    foreach (var f in s) Set(seat, f.Key, f.Value);
                    seats.Add(seat);
                }
                type.GetField("Seats").SetValue(message, seats);
            }
            var messageType = core.GetType("Hand2NoteCore.Integration.IntegrationMessage", true);
            // Picks the generic Serialize(Stream, T) and Deserialize(Stream) overloads by shape;
            // Single throws if none or several match.
            var serialize = protobuf.GetType("ProtoBuf.Serializer", true).GetMethods().Single(m => m.Name == "Serialize" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(Stream));
            var deserialize = protobuf.GetType("ProtoBuf.Serializer", true).GetMethods().Single(m => m.Name == "Deserialize" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Stream));
            byte[] bytes;
            using (var stream = new MemoryStream()) { serialize.MakeGenericMethod(messageType).Invoke(null, new[] { stream, message }); bytes = stream.ToArray(); }
            object decoded;
            using (var stream = new MemoryStream(bytes)) decoded = deserialize.MakeGenericMethod(messageType).Invoke(null, new object[] { stream });
            if (decoded.GetType() != type) throw new Exception("type_roundtrip_failed");
            foreach (var item in fields)
            {
                if (item.Key == "Seats") continue;
                var value = Get(decoded, item.Key);
                // Each field read back must equal the value that was set. DateTime is then written
                // as round-trip "o" text and enums as names; other values pass through unchanged.
                if (!object.Equals(value, Get(message, item.Key))) throw new Exception("field_roundtrip_failed");
                observed[item.Key] = value is DateTime ? ((DateTime)value).ToString("o") : value.GetType().IsEnum ? value.ToString() : value;
            }
            if (kind == "start" || kind == "history")
            {
                var expanded = new List<object>();
                var visual = core.GetType("Hand2NoteCore.Hud.Helpers.VisualSeatNmbHelper", true).GetMethod("GetVisualSeatNmb");
                var sourceSeats = (IList)Get(message, "Seats");
                // Compares the seat counts, then every public field of each decoded seat with the
                // source seat at the same index.
                if (sourceSeats.Count != ((IList)Get(decoded, "Seats")).Count) throw new Exception("seats_roundtrip_failed");
                var index = 0;
                foreach (var seat in (IList)Get(decoded, "Seats"))
                {
                    var row = new Dictionary<string, object>();
                    foreach (var field in seat.GetType().GetFields())
                    {
                        if (!object.Equals(field.GetValue(sourceSeats[index]), field.GetValue(seat))) throw new Exception("seat_roundtrip_failed");
                        row[field.Name] = field.GetValue(seat);
                    }
                    index++;
                    row["BestId"] = Get(seat, "BestId");
                    // Passes the one-based seat number, the table size and the room to the core
                    // helper to get the visual seat.
                    row["VisualSeat"] = visual.Invoke(null, new[] { (int)Get(seat, "SeatNmb") + 1, Get(decoded, "TableSize"), Get(decoded, "Room") });
                    expanded.Add(row);
                }
                observed["Seats"] = expanded;
            }
            // The double and fractional flags are always false in a success reply.
            Console.WriteLine(serializer.Serialize(new
            {
                ok = true,
                kind = kind,
                message = Convert.ToBase64String(bytes),
                decoded = observed,
                @double = false,
                fractional = false
            }));
            return 0;
        }
        catch (Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            // A fresh serializer is used here because the request's serializer may not exist if the
            // failure happened before it was created.
            Console.WriteLine(new JavaScriptSerializer().Serialize(new { ok = false, error = e.GetType().Name, message = e.Message }));
            // Exit code 1 marks failure, while the error JSON still goes to standard output.
            return 1;
        }
    }
}
