/*
 * Runs check, repair and play on a Harness game folder against the fake server. Deleting or
 * overwriting files drives the integrity counts, bytes that differ from the manifest drive the
 * hash check, and a symlinked scripts folder drives the unsafe-config path. Each test builds and
 * disposes its own Harness.
 */
using System.Text;
using NFSU2Launcher.AppLogic;
using Xunit;

namespace NFSU2Launcher.Tests;

public class CheckRepairPlayTests
{
    /// <summary>
    /// Relative path of the widescreen-fix ini inside the game folder, which several tests
    /// overwrite or copy.
    /// </summary>
    private const string Ini = "scripts/NFSUnderground2.WidescreenFix.ini";

    [Fact]
    public async Task Check_counts_missing_and_changed_files_and_reports_the_config_missing()
    {
        using var h = new Harness();
        File.Delete(h.Folder.PathOf("GLOBAL/GLOBALB.LZC"));
        h.Folder.Write("CARS/PEUGEOT/GEOMETRY.BIN", Encoding.ASCII.GetBytes("tampered"));

        await h.App.CheckAsync();

        var s = h.App.State;
        Assert.Equal(HealthState.RepairRequired, s.Integrity.Health);
        // The folder manages 4 files. One is deleted and one overwritten, so 2 remain OK, 1 is
        // missing and 1 is changed.
        Assert.Equal((4, 2, 1, 1), (s.Integrity.Counts.Managed, s.Integrity.Counts.Ok, s.Integrity.Counts.Missing, s.Integrity.Counts.Changed));
        Assert.Equal(ConfigStatus.MISSING, s.Config.Status);
        Assert.True(s.CanRepair);
    }

    [Fact]
    public async Task Check_against_an_unreachable_server_clears_the_integrity_state()
    {
        using var h = new Harness();
        // The first check must be Healthy, so that the later NotChecked shows the offline check
        // cleared the state rather than never setting it.
        await h.App.CheckAsync();
        Assert.Equal(HealthState.Healthy, h.App.State.Integrity.Health);

        h.Server.Offline = true;
        await h.App.CheckAsync();

        var s = h.App.State;
        Assert.Equal("Server offline.", s.StatusText);
        Assert.Equal(ServerStatus.Offline, s.Server.Status);
        // An unreachable server also clears the config status, leaving it null.
        Assert.Equal(HealthState.NotChecked, s.Integrity.Health);
        Assert.Null(s.Config.Status);
    }

    [Fact]
    public async Task Repair_downloads_missing_and_changed_files_and_keeps_the_users_ini()
    {
        using var h = new Harness();
        File.Delete(h.Folder.PathOf("GLOBAL/GLOBALB.LZC"));
        h.Folder.Write("CARS/PEUGEOT/GEOMETRY.BIN", Encoding.ASCII.GetBytes("tampered"));
        // The user's own ini content must come through the repair byte for byte, CRLF endings
        // included.
        h.Folder.Write(Ini, Encoding.ASCII.GetBytes("[MAIN]\r\nFixHUD = 0\r\n"));

        await h.App.RepairAsync();

        Assert.Equal("Repair complete.", h.App.State.StatusText);
        Assert.Equal(HealthState.Healthy, h.App.State.Integrity.Health);
        Assert.Equal(h.Server.Files["GLOBAL/GLOBALB.LZC"], File.ReadAllBytes(h.Folder.PathOf("GLOBAL/GLOBALB.LZC")));
        Assert.Equal(h.Server.Files["CARS/PEUGEOT/GEOMETRY.BIN"], File.ReadAllBytes(h.Folder.PathOf("CARS/PEUGEOT/GEOMETRY.BIN")));
        Assert.Equal("[MAIN]\r\nFixHUD = 0\r\n", File.ReadAllText(h.Folder.PathOf(Ini)));
    }

    [Fact]
    public async Task Repair_does_not_write_a_download_whose_hash_is_wrong()
    {
        using var h = new Harness();
        File.Delete(h.Folder.PathOf("GLOBAL/GLOBALB.LZC"));
        // The server sends bytes that differ from its manifest copy, so the downloaded file fails
        // the hash check.
        h.Server.Served["GLOBAL/GLOBALB.LZC"] = Encoding.ASCII.GetBytes("corrupted in transit");

        await h.App.RepairAsync();

        Assert.Equal("Repair failed.", h.App.State.StatusText);
        Assert.False(File.Exists(h.Folder.PathOf("GLOBAL/GLOBALB.LZC")));
        // Beyond the target file, no partial or temporary file is left behind in GLOBAL.
        Assert.Empty(Directory.GetFiles(h.Folder.PathOf("GLOBAL")));
        Assert.Equal(HealthState.RepairRequired, h.App.State.Integrity.Health);
        Assert.Contains(h.Log, line => line.Contains("hash mismatch"));
    }

    [Fact]
    public async Task Play_writes_the_config_then_stops_at_the_windows_only_gate()
    {
        using var h = new Harness();

        await h.App.PlayAsync();

        Assert.Equal(ConfigStatus.OK, h.App.State.Config.Status);
        // This is the exact net_u2.ini written before launch, with LF endings, the fake host and
        // the fixed ports.
        Assert.Equal(
            "[network]\nenabled = true\nhost = game.test\nbootstrap_port = 10900\nlobby_port = 10901\ncontrol_port = 10980\n"
            + "control_alias_port = 10981\nrace_port = 3658\n\n[lan]\nenabled = true\nhost = game.test\nport = 10900\n"
            + "inject_server = true\n\n[patches]\nenabled = true\n\n[logging]\nenabled = true\nudp_trace = false\n",
            File.ReadAllText(h.Folder.PathOf("scripts/net_u2.ini")));
        // Play then stops at the Windows-only check, so this test expects to run on another
        // platform.
        Assert.Equal("Launch failed.", h.App.State.StatusText);
        Assert.Contains(h.Log, line => line.Contains("only supported on Windows"));
    }

    [Fact]
    public async Task A_scripts_folder_linked_outside_the_game_is_never_written_through()
    {
        using var h = new Harness();
        var outside = Path.Combine(h.Folder.Root, "outside");
        Directory.CreateDirectory(outside);
        File.Copy(h.Folder.PathOf(Ini), Path.Combine(outside, Path.GetFileName(Ini)));
        // The scripts folder is replaced by a link to a folder outside the game folder that holds
        // a copy of the ini.
        Directory.Delete(h.Folder.PathOf("scripts"), recursive: true);
        Directory.CreateSymbolicLink(h.Folder.PathOf("scripts"), outside);

        await h.App.CheckAsync();
        Assert.Equal(ConfigStatus.UNSAFE, h.App.State.Config.Status);

        // Play refuses to write the network config through the link, so net_u2.ini never appears
        // in the outside folder.
        await h.App.PlayAsync();
        Assert.Equal("CONFIG UNSAFE.", h.App.State.StatusText);
        Assert.False(File.Exists(Path.Combine(outside, "net_u2.ini")));

        // Deleting the ini gives repair a file to restore through the link, and repair must fail
        // rather than write it there.
        File.Delete(Path.Combine(outside, Path.GetFileName(Ini)));
        await h.App.RepairAsync();
        Assert.Equal("Repair failed.", h.App.State.StatusText);
        Assert.Empty(Directory.GetFiles(outside));
        Assert.Contains(h.Log, line => line.Contains("Unsafe symlink"));
    }
}
