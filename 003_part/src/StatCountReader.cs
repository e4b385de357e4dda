/*
 * Decodes saved player-statistics blobs by loading the core assembly named in the only argument,
 * checking its SHA-256 against a fixed list of accepted digests, and calling its internal GetPsd
 * method through reflection. Main checks the file, registers a resolver for sibling DLLs, runs a
 * metadata loading step, finds the method by exact signature, then reads one JSON line from
 * standard input. Run decodes each row and prints a JSON array of results. Any exception prints
 * one error token and exits with code 2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal class StatCountReader
{
    static readonly BindingFlags
        All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    const string CoreHash = "25b996a80fda5f89eae9a34314159e2ef60236d4e6c22967af4291809dd1b304";

    /// <summary>
    /// Tries a field first, then a property of that name; if neither exists, the null PropertyInfo
    /// makes the call throw, which Main reports as a failure.
    /// </summary>
    static object Get(object x, string name)
    {
        var field = x.GetType().GetField(name, All);
        if (field != null) return field.GetValue(x);
        return x.GetType().GetProperty(name, All).GetValue(x, null);
    }

    static int Main(string[] args)
    {
        try
        {
            if (args.Length != 1) throw new Exception();
            var corePath = Path.GetFullPath(args[0]);
            var folder = Path.GetDirectoryName(corePath);
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(corePath))
            {
                // The digest is turned into lowercase hex without dashes so it can be compared
                // with the literal strings below.
                var actual = BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", "").ToLowerInvariant();
                if (!new[] {
                        CoreHash,
                        "0e47b5eb7346e02bbde82b33a177eb4456f0722f16688cbe5c9e688341ade8f9",
                        "d74d54fd514532a80933295d27ce91d8d81ef4d46c62af3b4815888c03b3ee71",
                        "4ab9a94e8beebae8080ea995138c87d1d425db8b33ecd0a6fc988ad92a6cd6dc",
                    }.Contains(actual))
                    throw new Exception();
            }
            // Dependencies of the core assembly are looked up only in its own folder; returning
            // null lets the load fail as usual.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var path = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            var core = Assembly.LoadFrom(corePath);
            // Static method called with no arguments, before any decoding takes place.
            core.GetType("Hand2NoteCore.Model.ModelModule", true).GetMethod("LoadProtoMetadata", All)
                .Invoke(null, null);
            var provider = core.GetType("Hand2NoteCore.Database.PsdFromDatabaseProvider", true);
            // Single throws when no overload, or more than one, matches this exact signature.
            var method = provider.GetMethods(All).Single(m => m.Name == "GetPsd"
                && m.ReturnType.FullName == "Hand2NoteCore.DataModel.PlayerStatisticsData"
                && m.GetParameters().Length == 4
                && m.GetParameters()[0].ParameterType == typeof(object[])
                && m.GetParameters()[1].ParameterType == typeof(int).MakeByRefType()
                && m.GetParameters()[2].ParameterType == typeof(bool)
                && m.GetParameters()[3].ParameterType.FullName == "ProtoBuf.Meta.RuntimeTypeModel");
            var json = new JavaScriptSerializer { MaxJsonLength = 33554432, RecursionLimit = 32 };
            var input = Console.ReadLine();
            // ReadLine returns null when standard input is empty; the length cap matches
            // MaxJsonLength.
            if (input == null || input.Length > 33554432) throw new Exception();
            var rows = (IEnumerable)json.DeserializeObject(input);
            return Run(rows, json, method);
        }
        catch
        {
            Console.Error.WriteLine("saved_statistics_decode_failed");
            return 2;
        }
    }

    static int Run(IEnumerable rows, JavaScriptSerializer json, MethodInfo method)
    {
        var output = new List<object>();
        foreach (object row in rows)
        {
            // Each row must be an array of Base64 strings; a non-string element or invalid Base64
            // throws.
            var statArray = ((IEnumerable)row).Cast<object>().Select(s => (object)Convert.FromBase64String((string)s)).ToArray();
            // The check runs before adding, so a 501st row fails the whole run and nothing is
            // printed.
            if (output.Count >= 500) throw new Exception();
            if (statArray.Length == 0)
            {
                // Empty rows skip the decoder and report zero hands.
                output.Add(new { rawCount = 0, toxic = false });
                continue;
            }
            // The by-ref int starts at 0, and null is passed for the RuntimeTypeModel parameter.
            var arguments = new object[] { statArray, 0, false, null };
            var statistics = method.Invoke(null, arguments);
            long raw = Convert.ToInt64(Get(statistics, "TotalHandsCount"));
            if (raw < 0) throw new Exception();
            output.Add(new { rawCount = raw, toxic = Convert.ToBoolean(Get(statistics, "IsPartial")) });
        }
        // Output is written only once every row has decoded.
        Console.WriteLine(json.Serialize(output));
        return 0;
    }
}
