/*
 * Drives the SetupGate program in hold mode with the stub library preloaded. Hold reads the gate's
 * first stdout line while the program waits, optionally inspects the folder, then answers on
 * stdin. Restoring prepares folders with a pending pointer, a plan and a state protected for the
 * current user at a chosen phase. The tests check that the gate is held only when no restore is
 * unfinished, and that unreadable pointers and states are refused with their own reasons.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class SetupGateTests {
    const string Purpose = "PKhud offline restore transaction";
    static readonly string Stub = Path.Combine(Run.Root, "stubs", "bin", "libkernel32.so");

    /// <summary>Holds the gate on the folder, checks it while held if asked, then answers with the line.</summary>
    static Run Hold(string folder, string answer, Action whileHeld = null) {
        Process process = Run.Start(Run.Exe("005_part", "SetupGate"), Stub, "--hold", folder);
        // ReadLine blocks until the gate prints its first line, so whileHeld runs while the
        // program still waits for an answer, and only if the gate reported it is held.
        string first = process.StandardOutput.ReadLine();
        if (first == "{\"gateHeld\":true}" && whileHeld != null) whileHeld();
        Run run = Run.Of(process, answer);
        // The first line is put back in front of the rest, so Out holds the whole output.
        run.Out = first + run.Out;
        return run;
    }

    /// <summary>A folder with a held-and-released gate and a restore at the given phase, its state protected as the code named.</summary>
    static string Restoring(string phase, string pointerSpacing = "", byte[] state = null) {
        string folder = Folder.Make(), id = Guid.NewGuid().ToString("D");
        // The folder is held and released once first, which writes the installation record, before
        // any restore files are added.
        Assert.Equal(0, Hold(folder, "release\n").Exit);
        string control = Path.Combine(folder, "recovery-control"), operation = Path.Combine(control, "operations", id);
        Directory.CreateDirectory(operation);
        File.WriteAllText(Path.Combine(operation, "plan.json"), "{\"steps\":[]}");
        string plan = Folder.Sha256(Path.Combine(operation, "plan.json"));
        // pointerSpacing goes between two fields of pending.json; a single space makes the gate
        // refuse the pointer as recovery_state_unreadable.
        File.WriteAllText(Path.Combine(control, "pending.json"), "{\"id\":\"" + id + "\"," + pointerSpacing + "\"planSha256\":\"" + plan + "\",\"version\":1}");
        // The state repeats the pointer's id and plan hash and adds the phase under test.
        string text = "{\"version\":1,\"purpose\":\"" + Purpose + "\",\"id\":\"" + id + "\",\"planSha256\":\"" + plan + "\",\"phase\":\"" + phase + "\"}";
        // Bytes passed in replace the protected state, for example four raw bytes that cannot be
        // unprotected.
        File.WriteAllBytes(Path.Combine(operation, "state.enc"), state ?? ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        return folder;
    }

    [Fact]
    public void ANewFolderIsHeldSignedAndReleased() {
        string folder = Folder.Make(), signature = null;
        Run run = Hold(folder, "release\n", () => signature = File.ReadAllText(Path.Combine(folder, "recovery-control", "installation.json")));
        Assert.Equal("{\"gateHeld\":true}", run.Out.Trim());
        Assert.Equal(0, run.Exit);
        // The record holds base, purpose and version, with keys in alphabetical order and no
        // spaces.
        Assert.Equal("{\"base\":\"" + folder + "\",\"purpose\":\"" + Purpose + "\",\"version\":1}", signature);
        // On the same folder, answering later instead of release gives exit 2.
        Assert.Equal(2, Hold(folder, "later\n").Exit);
    }

    [Fact]
    public void ARestoreInProgressKeepsTheGateUntilItIsCommitted() {
        // The answer is null because a gate that refuses prints its reason and exits without being
        // answered.
        Run applying = Hold(Restoring("applying"), null);
        Assert.Equal(3, applying.Exit);
        Assert.Equal("{\"gateHeld\":false,\"reason\":\"restore_incomplete\"}", applying.Out.Trim());
        Run committed = Hold(Restoring("committed"), "release\n");
        Assert.Equal(0, committed.Exit);
        Assert.Equal("{\"gateHeld\":true}", committed.Out.Trim());
    }

    [Fact]
    public void UnreadableRestoreStatesAreRefused() {
        Run pointer = Hold(Restoring("committed", " "), null);
        Assert.Equal(1, pointer.Exit);
        Assert.Equal("{\"gateHeld\":false,\"reason\":\"recovery_state_unreadable\"}", pointer.Out.Trim());
        // A state that cannot be unprotected exits 1 with a reason that warns against resetting.
        Run vault = Hold(Restoring("committed", "", new byte[] { 1, 2, 3, 4 }), null);
        Assert.Equal(1, vault.Exit);
        Assert.Equal("{\"gateHeld\":false,\"reason\":\"vault_unreadable_do_not_reset\"}", vault.Out.Trim());
    }
}
