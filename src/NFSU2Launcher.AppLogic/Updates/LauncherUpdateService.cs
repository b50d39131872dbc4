/*
 * Drives the launcher update through phases published via State and the Changed event. CheckAsync
 * fetches and parses the manifest and moves to UpToDate, Available or NotInstallable;
 * DownloadAsync streams the file into a .part file, renames it to the candidate path and verifies
 * it to reach Ready; ApplyAndRestart re-verifies and passes the release to the handoff. The three
 * calls share _release and a busy flag taken under _gate, so they cannot overlap, and every call
 * is refused once the phase is Applying. Download and Apply return false unless the phase fits, so
 * they follow a successful check. Failures delete the affected file and record an UpdateFailure.
 */
using System.IO;

namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Observable state of the launcher update flow.
/// </summary>
public sealed record LauncherUpdateState(
	LauncherUpdatePhase Phase,
	ReleaseVersion Current,
	ReleaseVersion? Latest = null,
	UpdateFailure Failure = UpdateFailure.None);

/// <summary>
/// Authenticates and, on explicit user request, applies a manifest-described
/// launcher release. Check/download mutate only launcher-owned update storage.
/// </summary>
public sealed class LauncherUpdateService
{
	private readonly Uri _origin;
	private readonly UpdatePaths _paths;
	private readonly ILauncherUpdateSource _source;
	private readonly CandidateVerifier _verifier;
	private readonly IUpdateHandoff _handoff;
	private readonly object _gate = new();
	/// <summary>
	/// Set by TryEnter and cleared by Leave in each finally block; CanDownloadNow reads it without
	/// the lock.
	/// </summary>
	private bool _busy;
	/// <summary>
	/// The last newer release accepted by CheckAsync; cleared when the manifest is not newer.
	/// </summary>
	private LauncherUpdateMetadata? _release;

	public LauncherUpdateService(Uri origin, ReleaseVersion current, UpdatePaths paths,
		ILauncherUpdateSource source, CandidateVerifier verifier, IUpdateHandoff handoff)
	{
		if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps)
			throw new ArgumentException("The launcher update origin must be https.", nameof(origin));
		_origin = origin; _paths = paths; _source = source;
		_verifier = verifier; _handoff = handoff;
		State = new(LauncherUpdatePhase.Idle, current);
	}

	public LauncherUpdateState State { get; private set; }
	public event Action<LauncherUpdateState>? Changed;

	/// <summary>
	/// Does not look at Phase, while DownloadAsync also requires Available or Failed.
	/// </summary>
	public bool CanDownloadNow => _release?.Installable == true && !_busy;
	public bool CanApply => State.Phase == LauncherUpdatePhase.Ready && _handoff.IsSupported;

	public async Task<bool> CheckAsync(CancellationToken ct)
	{
		if (!TryEnter()) return false;
		try
		{
			// While a verified candidate is Ready, a failed recheck leaves the phase at Ready
			// instead of Checking or CheckFailed, so the downloaded file stays usable.
			var downloaded = State.Phase is LauncherUpdatePhase.Ready;
			if (!downloaded) Set(State with { Phase = LauncherUpdatePhase.Checking, Failure = UpdateFailure.None });
			MetadataParseResult parsed;
			try
			{
				var json = await _source.FetchMetadataAsync(ct).ConfigureAwait(false);
				parsed = LauncherUpdateMetadataParser.Parse(json, _origin);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				if (!downloaded) Set(State with { Phase = LauncherUpdatePhase.Idle });
				return false;
			}
			catch
			{
				if (!downloaded) Set(State with { Phase = LauncherUpdatePhase.CheckFailed });
				return false;
			}

			var meta = parsed.Metadata;
			if (meta is null)
			{
				if (!downloaded) Set(State with { Phase = LauncherUpdatePhase.CheckFailed });
				return false;
			}

			// A differing or no-longer-installable manifest makes the Ready candidate stale, so
			// its file is deleted before the new result is applied.
			if (downloaded && _release is { } previous &&
				(previous != meta || !meta.Installable))
				TryDelete(_paths.CandidatePath(previous.ReleaseId));

			// Numeric comparison: current 1.9.0 against 1.10.0 counts as newer; an equal or lower
			// version gives UpToDate.
			if (!(meta.Version > State.Current))
			{
				_release = null;
				Set(State with { Phase = LauncherUpdatePhase.UpToDate,
					Latest = meta.Version, Failure = UpdateFailure.None });
				return true;
			}

			// Keep a verified copy alive; an equal metadata refresh is not a new release.
			if (downloaded && _release == meta && meta.Installable) return true;

			// A new or changed release drops Ready back to Available or NotInstallable, so it must
			// be downloaded again.
			_release = meta;
			Set(State with
			{
				Phase = meta.Installable ? LauncherUpdatePhase.Available
					: LauncherUpdatePhase.NotInstallable,
				Latest = meta.Version, Failure = UpdateFailure.None
			});
			return true;
		}
		finally { Leave(); }
	}

	public async Task<bool> DownloadAsync(CancellationToken ct)
	{
		// The phase check runs before TryEnter, so a refused call never takes the gate.
		var meta = _release;
		if (meta is not { Installable: true } ||
			State.Phase is not (LauncherUpdatePhase.Available or LauncherUpdatePhase.Failed))
			return false;
		if (!TryEnter()) return false;
		try
		{
			var staging = _paths.StagingDir(meta.ReleaseId);
			var candidate = _paths.CandidatePath(meta.ReleaseId);
			// The candidate path is reached only through File.Move after the length check.
			var part = candidate + ".part";
			Directory.CreateDirectory(staging);

			Set(State with { Phase = LauncherUpdatePhase.Downloading, Failure = UpdateFailure.None });
			// An existing candidate that still verifies is reused; otherwise it is deleted and
			// downloaded again.
			if (File.Exists(candidate))
			{
				Set(State with { Phase = LauncherUpdatePhase.Verifying });
				if (_verifier.Verify(candidate, meta.Sha256, meta.Size) == CandidateCheck.Ok)
				{
					Set(State with { Phase = LauncherUpdatePhase.Ready });
					return true;
				}
				TryDelete(candidate);
			}

			// FileMode.CreateNew throws if the file exists, so a leftover .part would otherwise
			// end in a Download failure.
			TryDelete(part);

			try
			{
				using (var fs = new FileStream(part, FileMode.CreateNew,
					FileAccess.Write, FileShare.None))
				{
					await _source.DownloadAsync(meta.DownloadUri, fs, meta.Size, ct).ConfigureAwait(false);
					await fs.FlushAsync(ct).ConfigureAwait(false);
					// Exactly meta.Size bytes: enforced during the stream and
					// verified again afterwards.
					// The stream is closed first so the partial file can be deleted.
					if (fs.Length != meta.Size) { fs.Dispose(); return Fail(part, UpdateFailure.Size); }
				}
				// With overwrite false, an existing candidate makes Move throw, which the catch
				// below turns into a Download failure.
				File.Move(part, candidate, overwrite: false);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				// Cancellation returns to Available so the download can be retried.
				TryDelete(part);
				Set(State with { Phase = LauncherUpdatePhase.Available });
				return false;
			}
			catch { return Fail(part, UpdateFailure.Download); }

			Set(State with { Phase = LauncherUpdatePhase.Verifying });
			var check = _verifier.Verify(candidate, meta.Sha256, meta.Size);
			// A failed check deletes the candidate, so the next attempt downloads afresh.
			if (check != CandidateCheck.Ok) return Fail(candidate, ToFailure(check));

			Set(State with { Phase = LauncherUpdatePhase.Ready });
			return true;
		}
		finally { Leave(); }
	}

	public bool ApplyAndRestart()
	{
		if (State.Phase != LauncherUpdatePhase.Ready || _release is not { Installable: true } meta
			|| !TryEnter()) return false;
		try
		{
			if (!_handoff.IsSupported)
			{
				Set(State with { Phase = LauncherUpdatePhase.Failed, Failure = UpdateFailure.Unsupported });
				return false;
			}
			// Re-verify, then hand off.
			var check = _verifier.Verify(_paths.CandidatePath(meta.ReleaseId), meta.Sha256, meta.Size);
			// The file on disk may have changed since download, so only a fresh check allows the
			// handoff.
			if (check != CandidateCheck.Ok)
			{
				TryDelete(_paths.CandidatePath(meta.ReleaseId));
				Set(State with { Phase = LauncherUpdatePhase.Failed, Failure = ToFailure(check) });
				return false;
			}
			Set(State with { Phase = LauncherUpdatePhase.Applying });
			// On success the phase stays Applying, and TryEnter refuses all later calls.
			if (_handoff.Start(new UpdateHandoffRequest(meta.ReleaseId, meta.Sha256)))
				return true;
			Set(State with { Phase = LauncherUpdatePhase.Failed, Failure = UpdateFailure.Handoff });
			return false;
		}
		finally { Leave(); }
	}

	/// <summary>
	/// Any other check result is reported as a Download failure.
	/// </summary>
	private static UpdateFailure ToFailure(CandidateCheck check) => check switch
	{
		CandidateCheck.SizeMismatch => UpdateFailure.Size,
		CandidateCheck.HashMismatch => UpdateFailure.Hash,
		CandidateCheck.SignatureUntrusted => UpdateFailure.UntrustedSigner,
		CandidateCheck.SignatureInvalid => UpdateFailure.Signature,
		_ => UpdateFailure.Download
	};

	/// <summary>
	/// Deletes the given file, then records Failed with the reason.
	/// </summary>
	private bool Fail(string discard, UpdateFailure failure)
	{
		TryDelete(discard);
		Set(State with { Phase = LauncherUpdatePhase.Failed, Failure = failure });
		return false;
	}

	private bool TryEnter()
	{
		lock (_gate)
		{
			// Applying is terminal for this service: no check, download or apply may start.
			if (_busy || State.Phase == LauncherUpdatePhase.Applying) return false;
			_busy = true;
			return true;
		}
	}
	private void Leave() { lock (_gate) _busy = false; }

	private void Set(LauncherUpdateState next)
	{
		// State is assigned before the event fires, so handlers and readers see the new value.
		State = next;
		try { Changed?.Invoke(next); } catch { /* UI never breaks the service */ }
	}

	private static void TryDelete(string path)
	{
		// File.Delete does not throw for a missing file, so callers may pass paths that were never
		// created.
		try { File.Delete(path); } catch { /* Best-effort discard. */ }
	}
}
