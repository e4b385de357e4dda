/*
 * Reads a protobuf-serialized configuration object from a source file and points its server
 * connection at a local custom server on port 55318 with a fixed database name. It first checks
 * the source against an expected SHA-256 and a 64 KB cap, and requires a data folder whose
 * PG_VERSION reads 9.5. It loads three assemblies only after their hashes match pinned values,
 * then reserializes the object to a new target file. Any failure prints a fixed JSON refusal and
 * returns 1, and success prints a JSON summary and returns 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
internal class LegacyComponentConfig
{
    private const string CoreHash="0e47b5eb7346e02bbde82b33a177eb4456f0722f16688cbe5c9e688341ade8f9";
    private static readonly BindingFlags Members=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
    /// <summary>
    /// Returns the file's SHA-256 as 64 lowercase hex digits without dashes, the form in which
    /// args[2] and the pinned hashes are compared.
    /// </summary>
    private static string Hash(string p)
    {
        using(SHA256 s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(p))).Replace("-","").ToLowerInvariant();
    }
    /// <summary>
    /// Resolves p to a full path, then checks it and every ancestor up to the root, throwing if any
    /// existing entry is a reparse point such as a symlink or junction. Components that don't exist
    /// yet are skipped, so a target that hasn't been created still passes.
    /// </summary>
    private static string Safe(string p)
    {
        p=Path.GetFullPath(p);
        string cur=p;
        while(!string.IsNullOrEmpty(cur))
        {
            if((File.Exists(cur)||Directory.Exists(cur))&&((File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0))throw new Exception();
            cur=Path.GetDirectoryName(cur);
        }
        return p;
    }
    /// <summary>
    /// Field lookup wins over property lookup, and non-public instance members are included. A name
    /// matching neither makes GetProperty return null, and the resulting exception lands in Main's
    /// catch.
    /// </summary>
    private static object Get(object x,string n)
    {
        FieldInfo f=x.GetType().GetField(n,Members);
        return f!=null?f.GetValue(x):x.GetType().GetProperty(n,Members).GetValue(x,null);
    }
    private static void Set(object x,string n,object v)
    {
        FieldInfo f=x.GetType().GetField(n,Members);
        if(f!=null)f.SetValue(x,v);else x.GetType().GetProperty(n,Members).SetValue(x,v,null);
    }
    private static int Main(string[] args)
    {
        try
        {
            // The arguments in order are the assembly folder, the source config, its expected
            // SHA-256, the data folder and the target path.
            if(args.Length!=5)throw new Exception();
            string dir=Safe(args[0]);
            string source=Safe(args[1]),sourceHash=args[2],dataFolder=Safe(args[3]),target=Safe(args[4]);
            if(source==target||Hash(source)!=sourceHash||new FileInfo(source).Length>65536||!File.Exists(Path.Combine(dataFolder,"PG_VERSION"))||File.ReadAllText(Path.Combine(dataFolder,"PG_VERSION")).Trim()!="9.5")throw new Exception();
            if(Hash(Path.Combine(dir,"Hand2NoteCore.dll"))!=CoreHash||Hash(Path.Combine(dir,"Common.dll"))!="77c2d9e00918c118fd414b99133b6d3673252be8ab58ee7d1f39e54a0f92ccb8"||Hash(Path.Combine(dir,"protobuf-net.dll"))!="0b178e1f2422953cc983084155febe2e774be2f669bd4fc1ceab4b60298d5e1c")throw new Exception();
            // During loading, only the two hashed dependency names are served, and only from the
            // verified folder. Any other name returns null and falls back to default resolution.
            AppDomain.CurrentDomain.AssemblyResolve+=(sender,e)=>
            {
                string name=new AssemblyName(e.Name).Name;
                if(name!="Common"&&name!="protobuf-net")return null;
                return Assembly.LoadFrom(Safe(Path.Combine(dir,name+".dll")));
            };
            Assembly core=Assembly.LoadFrom(Path.Combine(dir,"Hand2NoteCore.dll"));
            Assembly protobuf=Assembly.LoadFrom(Path.Combine(dir,"protobuf-net.dll"));
            Type cfg=core.GetType("Hand2NoteCore.Database.ConfigDbServer",true);
            // Single throws unless exactly one generic Deserialize(Stream) overload exists, so an
            // unexpected library shape aborts the run.
            MethodInfo deserialize=protobuf.GetType("ProtoBuf.Serializer").GetMethods().Single(m=>m.Name=="Deserialize"&&m.IsGenericMethodDefinition&&m.GetParameters().Length==1&&m.GetParameters()[0].ParameterType==typeof(Stream)).MakeGenericMethod(cfg);
            MethodInfo serialize=protobuf.GetType("ProtoBuf.Serializer").GetMethods().Single(m=>m.Name=="Serialize"&&m.IsGenericMethodDefinition&&m.GetParameters().Length==2&&m.GetParameters()[0].ParameterType==typeof(Stream)).MakeGenericMethod(cfg);
            object current;
            using(FileStream fs=File.OpenRead(source))current=deserialize.Invoke(null,new object[]{fs});
            // The stored data directory must resolve to the same full path as args[3], compared
            // without regard to case.
            if(!string.Equals(Safe((string)Get(current,"CustomDataDirectory")),dataFolder,StringComparison.OrdinalIgnoreCase))throw new Exception();
            // When a custom server is already in use, it must already have the target host, port
            // and database name. The later Set calls therefore only move a bundled setup, or
            // rewrite identical values.
            object server=Get(current,(bool)Get(current,"IsUsingCustomServer")?"CustomServerConnection":"BundledServerConnection");
            if((bool)Get(current,"IsUsingCustomServer")&&((string)Get(server,"Host")!="127.0.0.1"||Convert.ToInt32(Get(server,"Port"))!=55318||(string)Get(current,"CustomServerDatabaseName")!="Hand2Note3"))throw new Exception();
            if((string)Get(server,"User")!="postgres")throw new Exception();
            Set(server,"Host","127.0.0.1");
            Set(server,"Port",55318);
            Set(current,"CustomServerConnection",server);
            Set(current,"IsUsingCustomServer",true);
            Set(current,"CustomServerDatabaseName","Hand2Note3");
            byte[] output;
            using(MemoryStream stream=new MemoryStream())
            {
                serialize.Invoke(null,new object[]{stream,current});
                output=stream.ToArray();
            }
            // An existing target is accepted only if it is byte-identical to the new output, which
            // lets a rerun succeed. CreateNew refuses to overwrite a file that appears after this
            // check.
            if(File.Exists(target))
            {
                if(!File.ReadAllBytes(target).SequenceEqual(output))throw new Exception();
            }
            else
            {
                using(FileStream f=new FileStream(target,FileMode.CreateNew,FileAccess.Write))
                {
                    f.Write(output,0,output.Length);
                    f.Flush(true);
                }
            }
            object verify;
            // Rereading the written file confirms it round-trips, and hashing the source again
            // catches a source changed during the run.
            using(FileStream fs=File.OpenRead(target))verify=deserialize.Invoke(null,new object[]{fs});
            if((string)Get(verify,"DatabaseName")!="Hand2Note3"||!(bool)Get(verify,"IsUsingCustomServer")||Convert.ToInt32(Get(Get(verify,"ServerConnection"),"Port"))!=55318||!string.Equals(Safe((string)Get(verify,"CustomDataDirectory")),dataFolder,StringComparison.OrdinalIgnoreCase)||Hash(source)!=sourceHash)throw new Exception();
            Console.WriteLine(new JavaScriptSerializer().Serialize(new{prepared=true,changed=true,database="Hand2Note3",port=55318,new_component_config_sha256=Hash(target),may_rename_userdata=false}));
            return 0;
        }
        catch
        {
            Console.WriteLine("{\"prepared\":false,\"reason\":\"legacy_database_config_unsupported\"}");
            return 1;
        }
    }
}
