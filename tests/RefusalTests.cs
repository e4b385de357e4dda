/*
 * Runs each built program end to end on input it must reject and checks the exit code, the output
 * and what was or was not written. Each test builds its own folder through Folder.Make, so the
 * cases do not depend on one another.
 */
using System.IO;
using System.Text;
using Xunit;

public class RefusalTests {
    [Fact]
    public void StatCountReaderRefusesACoreThatIsNotAPinnedBuild() {
        // The file holds plain text, so it matches no pinned build; the program gets a JSON array
        // on stdin and the file path as its argument.
        string core = Path.Combine(Folder.Make(), "Hand2NoteCore.dll");
        File.WriteAllText(core, "not the core");
        Run run = Run.Program(Run.Exe("003_part", "StatCountReader"), "[[]]\n", core);
        Assert.Equal(2, run.Exit);
        Assert.Equal("saved_statistics_decode_failed", run.Error.Trim());
        // A refusal must go to stderr only, with nothing on stdout.
        Assert.Equal("", run.Out);
    }

    [Theory]
    [InlineData("--check-only")]
    [InlineData("--check-only", "--restore")]
    public void NordarexCheckRefusesAChangedBuiltinIndexAndAnArgumentMix(params string[] args) {
        // Both argument sets, check alone and check mixed with restore, must give the same
        // refusal: exit 1, ok false and InvalidDataException.
        string home = Folder.Make();
        // The program runs from this copy so that it sits next to the program folder written
        // below.
        File.Copy(Run.Exe("004_part", "nordarex"), Path.Combine(home, "nordarex.exe"));
        Directory.CreateDirectory(Path.Combine(home, "program"));
        // The recorded index hash is one the built-in index does not have.
        File.WriteAllText(Path.Combine(home, "program", "active.json"), "{\"version\":\"1.6-wpk181-1106\",\"indexSha256\":\"" + new string('0', 64) + "\"}");
        Run run = Run.Program(Path.Combine(home, "nordarex.exe"), null, args);
        Assert.Equal(1, run.Exit);
        Assert.Equal(false, run.Json()["ok"]);
        Assert.Equal("InvalidDataException", run.Json()["code"]);
    }

    [Fact]
    public void LegacyComponentConfigRefusesATrackerWithoutThePinnedAssemblies() {
        string folder = Folder.Make(), old = Path.Combine(folder, "old.config"), data = Path.Combine(folder, "data"), created = Path.Combine(folder, "new.config");
        // The program receives the folder, the old config, that config's SHA-256, a data folder
        // whose PG_VERSION reads 9.5, and the path to create.
        File.WriteAllBytes(old, new byte[] { 8, 1, 18, 3, 49, 50, 51 });
        Directory.CreateDirectory(data); File.WriteAllText(Path.Combine(data, "PG_VERSION"), "9.5\n");
        Run run = Run.Program(Run.Exe("006_part", "LegacyComponentConfig"), null, folder, old, Folder.Sha256(old), data, created);
        Assert.Equal(1, run.Exit);
        Assert.Equal("{\"prepared\":false,\"reason\":\"legacy_database_config_unsupported\"}", run.Out.Trim());
        // Refusing must leave no new config behind.
        Assert.False(File.Exists(created));
    }

    [Theory]
    [InlineData("007_part", "HudPacketExternal")]
    [InlineData("008_part", "HudPacket")]
    public void HudPacketRefusesACoreThatIsNotAPinnedBuild(string part, string name) {
        // Both HUD packet builds get a folder with a text-only core file and a schema request on
        // stdin, and must answer core_changed with exit 1.
        string folder = Folder.Make();
        File.WriteAllText(Path.Combine(folder, "Hand2NoteCore.dll"), "not the core");
        Run run = Run.Program(Run.Exe(part, name), "{\"kind\":\"schema\"}", folder);
        Assert.Equal(1, run.Exit);
        Assert.Equal(false, run.Json()["ok"]);
        Assert.Equal("core_changed", run.Json()["message"]);
    }

    [Fact]
    public void IntegrityCheckDeniesAChangedPinnedFile() {
        string folder = Folder.Make();
        // One changed file in an otherwise empty folder is enough for exit 3 and the denied line
        // on stdout.
        File.WriteAllText(Path.Combine(folder, "aa_adapter.py"), "changed\n", Encoding.UTF8);
        Run run = Run.Program(Run.Exe("009_part", "IntegrityCheck"), null, folder);
        Assert.Equal(3, run.Exit);
        Assert.Equal("PKHUD-INTEGRITY-V1-DENIED", run.Out.Trim());
    }
}
