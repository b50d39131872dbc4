/*
 * Exercises the launcher's self-update path without a network. LauncherUpdateService checks
 * metadata and downloads from MemoryUpdateSource, UpdateCommandLine parses the helper's arguments,
 * and UpdateHelper applies a staged candidate through RecordingHost. FileHealthReporter and
 * UpdateRecovery handle the acknowledgement and the cleanup of leftovers. Each test gets its own
 * temporary root, and UpdatePaths places every staging, candidate, helper and marker path under
 * its updates folder there.
 */
using System.Security.Cryptography;
using System.Text;
using NFSU2Launcher.AppLogic.Updates;
using NFSU2Launcher.UI.Services.Updates;
using Xunit;

namespace NFSU2Launcher.Tests;

/// <summary>The launcher's update origin answered from memory.</summary>
public sealed class MemoryUpdateSource(byte[] payload) : ILauncherUpdateSource
{
    /// <summary>
    /// Settable between checks, so one service can be fed several releases in turn.
    /// </summary>
    public string Metadata { get; set; } = "";
    public Task<string> FetchMetadataAsync(CancellationToken ct) => Task.FromResult(Metadata);
    /// <summary>
    /// Writes the whole payload whatever the URL or expected size.
    /// </summary>
    public Task DownloadAsync(Uri url, Stream destination, long expectedSize, CancellationToken ct) => destination.WriteAsync(payload, ct).AsTask();
}

public sealed class RecordingHost : IUpdateHost
{
    /// <summary>
    /// Decides what WaitForProcessExit answers, so a test can simulate a parent process that never
    /// exits.
    /// </summary>
    public bool ParentExits { get; set; } = true;
    public List<(string Exe, IReadOnlyList<string> Arguments)> Launched { get; } = new();
    public bool WaitForProcessExit(int pid, TimeSpan timeout) => ParentExits;

    public IUpdateProcess? Launch(string exePath, IReadOnlyList<string> arguments)
    {
        Launched.Add((exePath, arguments));
        // Records the launch and returns no process handle.
        return null;
    }

    /// <summary>
    /// Throws, so any elevated launch during these tests fails the test.
    /// </summary>
    public ElevatedLaunch LaunchElevated(string exePath, IReadOnlyList<string> arguments) => throw new InvalidOperationException("not expected");
}

public sealed class SelfUpdateTests : IDisposable
{
    private static readonly byte[] Payload = Encoding.ASCII.GetBytes("MZ a newer launcher");
    /// <summary>
    /// Lowercase hex SHA-256 of the payload, as stored in requests. The command-line test passes it
    /// in uppercase and expects it back in lowercase.
    /// </summary>
    private static readonly string PayloadSha = Convert.ToHexString(SHA256.HashData(Payload)).ToLowerInvariant();
    /// <summary>
    /// A 64-character token; the tests show that an uppercased copy is rejected and that a short
    /// value is dropped.
    /// </summary>
    private static readonly string Token = new('a', 64);

    private readonly string _root = Directory.CreateTempSubdirectory("nfsu2-update-").FullName;
    private readonly UpdatePaths _paths;

    public SelfUpdateTests()
    {
        // Setup fails unless TryCreate accepts the updates folder under the temporary root.
        Assert.True(UpdatePaths.TryCreate(Path.Combine(_root, "NFSU2Launcher", "updates"), out _paths));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Hash and size always match the payload, so only version and installable vary. The signature
    /// block carries only required set to true, and the download test expects that to fail the
    /// trust check.
    /// </summary>
    private static string Release(string version, bool installable) =>
        "{\"schema\":1,\"version\":\"" + version + "\",\"releaseId\":\"r-" + version + "\",\"url\":\"launcher/r-" + version
        + "/NFSU2Launcher.exe\",\"sha256\":\"" + PayloadSha + "\",\"size\":" + Payload.Length
        + ",\"installable\":" + (installable ? "true" : "false") + ",\"signature\":{\"required\":true}}";

    private (LauncherUpdateService Service, MemoryUpdateSource Source) Service()
    {
        var source = new MemoryUpdateSource(Payload);
        // The running version is 1.0.0, so 1.2.0 counts as newer and 1.0.0 as equal.
        var service = new LauncherUpdateService(new Uri(LauncherUpdateChannel.Origin), new ReleaseVersion(1, 0, 0), _paths,
            source, UpdateComposition.CreateVerifier(), new HelperHandoff(new ProcessUpdateHost(), Environment.ProcessPath, _paths));
        return (service, source);
    }

    [Fact]
    public async Task The_check_tells_a_newer_release_from_an_equal_an_uninstallable_and_a_malformed_one()
    {
        var (service, source) = Service();
        // The same service is reused and each check overwrites State.Phase. For example, 2.0.0 is
        // newer but not installable, so it yields NotInstallable rather than Available. Metadata
        // holding only schema and version "x" yields CheckFailed.
        foreach (var (metadata, phase) in new[]
        {
            (Release("1.2.0", installable: true), LauncherUpdatePhase.Available),
            (Release("1.0.0", installable: true), LauncherUpdatePhase.UpToDate),
            (Release("2.0.0", installable: false), LauncherUpdatePhase.NotInstallable),
            ("{\"schema\":1,\"version\":\"x\"}", LauncherUpdatePhase.CheckFailed),
        })
        {
            source.Metadata = metadata;
            await service.CheckAsync(CancellationToken.None);
            Assert.Equal(phase, service.State.Phase);
        }
    }

    [Fact]
    public async Task An_unsigned_download_fails_the_trust_check_and_is_discarded()
    {
        var (service, source) = Service();
        source.Metadata = Release("1.2.0", installable: true);
        await service.CheckAsync(CancellationToken.None);

        Assert.False(await service.DownloadAsync(CancellationToken.None));

        // The state keeps both versions and names the signature as the cause. No candidate file is
        // left behind, and apply is refused.
        Assert.Equal(new LauncherUpdateState(LauncherUpdatePhase.Failed, new(1, 0, 0), new(1, 2, 0), UpdateFailure.Signature), service.State);
        Assert.False(File.Exists(_paths.CandidatePath("r-1.2.0")));
        Assert.False(service.CanApply);
        Assert.False(service.ApplyAndRestart());
    }

    [Fact]
    public void The_helper_command_line_takes_only_a_complete_well_formed_request()
    {
        var target = Path.Combine(_root, "app", "NFSU2Launcher.exe");
        // The apply command followed by six flag and value pairs, with the hash deliberately
        // passed in uppercase.
        string[] args = [UpdateCommandLine.Apply, "--release-id", "r-1.2.0", "--sha256", PayloadSha.ToUpperInvariant(),
            "--target", target, "--parent-pid", "42", "--token", Token, "--updates-root", _paths.Root];

        var apply = Assert.IsType<ApplyUpdateCommand>(UpdateCommandLine.Parse(args));
        Assert.Equal(new ApplyUpdateRequest("r-1.2.0", PayloadSha, target, 42, Token, _paths.Root, false), apply.Request);
        // ToArguments gives back the same flags in the same order with the hash lowercased.
        // Skip(1) drops its first element, and args[1..] drops the command.
        Assert.Equal(args[1..].Select(a => a == PayloadSha.ToUpperInvariant() ? PayloadSha : a), apply.Request.ToArguments().Skip(1));

        // Dropping the last pair fails on count. Swapping the last pair for a second --token keeps
        // the count but repeats a flag. An uppercased token is refused even though an uppercase
        // hash was accepted.
        Assert.Equal("argument count", Assert.IsType<InvalidUpdateCommand>(UpdateCommandLine.Parse(args[..^2])).Reason);
        Assert.Equal("unknown or duplicate argument",
            Assert.IsType<InvalidUpdateCommand>(UpdateCommandLine.Parse([.. args[..11], "--token", Token])).Reason);
        Assert.Equal("token", Assert.IsType<InvalidUpdateCommand>(UpdateCommandLine.Parse(args.Select(a => a == Token ? Token.ToUpperInvariant() : a).ToArray())).Reason);

        // The health-token start keeps a well-formed token, and turns a short one into null
        // instead of failing.
        Assert.Equal(new NormalStart(Token), UpdateCommandLine.Parse([UpdateCommandLine.HealthToken, Token]));
        Assert.Equal(new NormalStart(null), UpdateCommandLine.Parse([UpdateCommandLine.HealthToken, "short"]));
    }

    [Fact]
    public void The_helper_refuses_bad_arguments_waits_for_its_parent_and_leaves_the_launcher_alone_for_a_bad_candidate()
    {
        var target = Path.Combine(_root, "app", "NFSU2Launcher.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllText(target, "the running launcher");
        Directory.CreateDirectory(_paths.StagingDir("r-1.2.0"));
        File.WriteAllBytes(_paths.CandidatePath("r-1.2.0"), Payload);
        var request = new ApplyUpdateRequest("r-1.2.0", PayloadSha, target, 42, Token, _paths.Root, false);
        var host = new RecordingHost();
        var options = new UpdateHelperOptions(target, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromMilliseconds(1));
        var helper = new UpdateHelper(host, UpdateComposition.CreateVerifier(), options);

        // A malformed token is refused as invalid arguments.
        Assert.Equal(HelperExit.InvalidArguments, helper.Run(request with { Token = "not-a-token" }));

        host.ParentExits = false;
        // When the parent never exits, the helper gives up without launching anything.
        Assert.Equal(HelperExit.ParentStillRunning, helper.Run(request));
        Assert.Empty(host.Launched);

        host.ParentExits = true;
        // With the parent gone, the candidate is still refused even though its hash matches. The
        // running launcher's file is untouched, the staging folder is removed, and the target is
        // relaunched with no arguments.
        Assert.Equal(HelperExit.CandidateInvalid, helper.Run(request));
        Assert.Equal("the running launcher", File.ReadAllText(target));
        Assert.False(Directory.Exists(_paths.StagingDir("r-1.2.0")));
        Assert.Equal((target, 0), (host.Launched.Single().Exe, host.Launched.Single().Arguments.Count));
    }

    [Fact]
    public void The_health_ack_is_seen_and_the_recovery_sweep_removes_only_expired_leftovers()
    {
        // An acknowledgement written for one token is seen only for that same token.
        new FileHealthReporter(_paths, Token).Acknowledge();
        Assert.True(FileHealthReporter.IsAcknowledged(_paths, Token));
        Assert.False(FileHealthReporter.IsAcknowledged(_paths, new string('b', 64)));

        var now = DateTime.UtcNow;
        // Creates a folder and sets its last write time to age before now.
        string Folder(string path, TimeSpan age)
        {
            Directory.CreateDirectory(path);
            Directory.SetLastWriteTimeUtc(path, now - age);
            return path;
        }
        // Ages on both sides of what the sweep keeps: eight-day staging goes and one-day stays, a
        // two-hour helper folder goes and a five-minute one stays, and a two-day swapped marker
        // goes.
        var oldStaging = Folder(_paths.StagingDir("r-0.9.0"), TimeSpan.FromDays(8));
        var freshStaging = Folder(_paths.StagingDir("r-1.1.0"), TimeSpan.FromDays(1));
        var oldHelper = Folder(Path.Combine(_paths.HelpersDir, "old"), TimeSpan.FromHours(2));
        var freshHelper = Folder(Path.Combine(_paths.HelpersDir, "new"), TimeSpan.FromMinutes(5));
        var oldMarker = _paths.SwappedPath(new string('c', 64));
        File.WriteAllText(oldMarker, "");
        File.SetLastWriteTimeUtc(oldMarker, now - TimeSpan.FromDays(2));

        // Passing the same now fixes every age exactly as set above.
        UpdateRecovery.Run(_paths, null, now);

        Assert.False(Directory.Exists(oldStaging));
        Assert.True(Directory.Exists(freshStaging));
        Assert.False(Directory.Exists(oldHelper));
        Assert.True(Directory.Exists(freshHelper));
        Assert.False(File.Exists(oldMarker));
        // The sweep leaves the health acknowledgement in place.
        Assert.True(FileHealthReporter.IsAcknowledged(_paths, Token));
    }
}
