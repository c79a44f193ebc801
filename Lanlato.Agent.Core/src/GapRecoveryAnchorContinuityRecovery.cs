/*
 * Keeps two file-backed stores keyed by recovery ID. The replay fence writes an "accepted" record
 * with create-only semantics, so only the first caller gets Execute=true; a matching repeat gets
 * the stored record instead. Complete then replaces that record with a terminal result through a
 * temporary file and a move. The management proof issues a short-lived record that binds a
 * recovery ID to a boot ID, and Verify re-checks it against the caller's values. Its Complete
 * renames the file to ".used", so later reads of that ID fail. Both stores refuse directories
 * under reparse points and cap record size before deserializing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Core;

/// <summary>Durable record of an admitted recovery and its terminal result.</summary>
public sealed record GapRecoveryReplayRecord(
  int SchemaVersion,
  Guid RecoveryId,
  string SignedEnvelopeSha256,
  DateTimeOffset ExpiresAtUtc,
  string State,
  string? ErrorCode,
  DateTimeOffset AcceptedAtUtc,
  DateTimeOffset? CompletedAtUtc);

/// <summary>
/// Execute is true only when this call created the record file.
/// </summary>
public sealed record GapRecoveryReplayAdmission(bool Execute, GapRecoveryReplayRecord Record);

public sealed class GapRecoveryReplayFence
{
  /// <summary>
  /// Unknown JSON properties or missing constructor parameters make deserialization throw instead
  /// of yielding defaults.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new()
  { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true };
  private readonly string root;

  public GapRecoveryReplayFence(string protectedDirectory)
  {
    if (!Path.IsPathFullyQualified(protectedDirectory))
      throw new ArgumentException("Absolute replay directory required.");
    root = Path.GetFullPath(protectedDirectory).TrimEnd(Path.DirectorySeparatorChar);
    // The directory is created first so that Exists holds for it in the reparse-point walk that
    // follows.
    Directory.CreateDirectory(root);
    RejectReparsePath(root);
  }

  public GapRecoveryReplayAdmission Admit(
    Guid recoveryId, string signedEnvelopeSha256, DateTimeOffset expiresAtUtc, DateTimeOffset nowUtc)
  {
    // The expiry must be in UTC and lie after now, at most ten minutes ahead: with now 12:00,
    // 12:10 passes and 12:10:01 throws.
    Validate(recoveryId, signedEnvelopeSha256, expiresAtUtc, nowUtc);
    var path = PathFor(recoveryId);
    var record = new GapRecoveryReplayRecord(
      1, recoveryId, signedEnvelopeSha256, expiresAtUtc, "accepted", null, nowUtc, null);
    var bytes = JsonSerializer.SerializeToUtf8Bytes(record, Json);
    try
    {
      // CreateNew throws if the file exists, so creating the file is the admission decision;
      // WriteThrough plus the flush puts the record on disk before Execute=true is returned.
      using var stream = new FileStream(
        path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
      stream.Write(bytes);
      stream.Flush(flushToDisk: true);
      return new GapRecoveryReplayAdmission(true, record);
    }
    catch (IOException) when (File.Exists(path))
    {
      // Only an IOException with the file present counts as a replay; other I/O errors propagate.
      // State is not compared, so a replay returns whatever state the record has reached.
      var existing = Read(path);
      if (existing.RecoveryId != recoveryId ||
          !string.Equals(existing.SignedEnvelopeSha256, signedEnvelopeSha256, StringComparison.Ordinal) ||
          existing.ExpiresAtUtc != expiresAtUtc)
        throw new InvalidDataException("Recovery replay identity conflict.");
      return new GapRecoveryReplayAdmission(false, existing);
    }
  }

  /// <summary>Atomically publish a terminal result. Accepted recovery intentionally remains consumed by itself.</summary>
  public GapRecoveryReplayRecord Complete(
    Guid recoveryId, string signedEnvelopeSha256, string state, string? errorCode, DateTimeOffset nowUtc)
  {
    // A null error code is allowed; a non-null one must be at most 128 characters with no control
    // characters.
    if (state is not ("succeeded" or "rejected" or "failed") ||
        (errorCode is not null && (errorCode.Length > 128 || errorCode.Any(char.IsControl))))
      throw new InvalidDataException("Recovery terminal result rejected.");
    var path = PathFor(recoveryId);
    var record = Read(path);
    if (record.RecoveryId != recoveryId || record.SignedEnvelopeSha256 != signedEnvelopeSha256)
      throw new InvalidDataException("Recovery completion identity conflict.");
    if (record.State != "accepted")
    {
      // Repeating the same terminal result returns the stored record, including its first
      // CompletedAtUtc, without rewriting the file.
      if (record.State == state && record.ErrorCode == errorCode) return record;
      throw new InvalidOperationException("Recovery already has a different terminal result.");
    }
    // Read has already verified that AcceptedAtUtc is UTC, so this ordering compares like offsets.
    if (nowUtc.Offset != TimeSpan.Zero || nowUtc < record.AcceptedAtUtc)
      throw new InvalidDataException("Recovery completion time rejected.");
    var completed = record with { State = state, ErrorCode = errorCode, CompletedAtUtc = nowUtc };
    // The temporary file sits in the same directory as the record, so the move swaps a fully
    // written file into place.
    var temporary = path + "." + Environment.ProcessId.ToString() + ".tmp";
    // The finally block removes the temporary file when the write or the move fails; after a
    // successful move it no longer exists.
    try
    {
      using (var stream = new FileStream(
        temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
      {
        stream.Write(JsonSerializer.SerializeToUtf8Bytes(completed, Json));
        stream.Flush(flushToDisk: true);
      }
      File.Move(temporary, path, overwrite: true);
      return completed;
    }
    finally
    { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
  }

  private GapRecoveryReplayRecord Read(string path)
  {
    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    // The length is checked before parsing, so an empty or oversized file throws without being
    // deserialized.
    if (stream.Length is < 1 or > 4096)
      throw new InvalidDataException("Recovery replay record bounds rejected.");
    var record = JsonSerializer.Deserialize<GapRecoveryReplayRecord>(stream, Json)
                 ?? throw new InvalidDataException("Recovery replay record missing.");
    // CompletedAtUtc must be present exactly when State is not "accepted", and every timestamp
    // must carry a zero offset.
    if (record.SchemaVersion != 1 || record.RecoveryId == Guid.Empty ||
        !IsHash(record.SignedEnvelopeSha256) || record.ExpiresAtUtc.Offset != TimeSpan.Zero ||
        record.AcceptedAtUtc.Offset != TimeSpan.Zero ||
        record.State is not ("accepted" or "succeeded" or "rejected" or "failed") ||
        (record.State == "accepted") == record.CompletedAtUtc.HasValue ||
        (record.CompletedAtUtc.HasValue && record.CompletedAtUtc.Value.Offset != TimeSpan.Zero))
      throw new InvalidDataException("Recovery replay record invalid.");
    return record;
  }

  /// <summary>
  /// The "N" format gives 32 hex digits without hyphens, so the file name depends only on the GUID.
  /// </summary>
  private string PathFor(Guid recoveryId) =>
    Path.Combine(root, recoveryId.ToString("N") + ".json");

  private static void Validate(
    Guid recoveryId, string hash, DateTimeOffset expires, DateTimeOffset now)
  {
    if (recoveryId == Guid.Empty || !IsHash(hash) ||
        expires.Offset != TimeSpan.Zero || now.Offset != TimeSpan.Zero ||
        expires <= now || expires - now > TimeSpan.FromMinutes(10))
      throw new InvalidDataException("Recovery replay admission rejected.");
  }

  private static bool IsHash(string? value)
  {
    // Only lowercase hex passes, so the ordinal hash comparisons elsewhere cannot be split by
    // letter case.
    return value is { Length: 64 } && value.All(static c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
  }

  private static void RejectReparsePath(string path)
  {
    // The walk climbs from the directory to the filesystem root, and ancestors that do not exist
    // are skipped.
    for (DirectoryInfo? current = new(path); current is not null; current = current.Parent)
    {
      if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
        throw new IOException("Recovery replay directory cannot traverse a reparse point.");
    }
  }
}

public sealed record GapRecoveryManagementProofRecord(
  int SchemaVersion,
  Guid RecoveryId,
  Guid BootId,
  DateTimeOffset IssuedAtUtc,
  DateTimeOffset ExpiresAtUtc);

/// <summary>Independent local authenticator over the recovery fields an admin actually approved.</summary>
public sealed class GapRecoveryManagementProof
{
  private static readonly JsonSerializerOptions Json = new()
  { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true };
  private readonly string root;

  public GapRecoveryManagementProof(string protectedDirectory)
  {
    if (!Path.IsPathFullyQualified(protectedDirectory)) throw new ArgumentException("Absolute management-proof directory required.");
    root = Path.GetFullPath(protectedDirectory).TrimEnd(Path.DirectorySeparatorChar);
    Directory.CreateDirectory(root);
    RejectReparsePath(root);
  }

  public GapRecoveryManagementProofRecord Issue(Guid recoveryId, Guid bootId, DateTimeOffset expiresAtUtc,
    DateTimeOffset nowUtc)
  {
    // nowUtc serves as both issue time and current time. The checks therefore reduce to non-empty
    // IDs, UTC offsets and an expiry in (now, now + 10 minutes].
    ValidateFields(recoveryId, bootId, nowUtc, expiresAtUtc, nowUtc);
    var record = new GapRecoveryManagementProofRecord(1, recoveryId, bootId, nowUtc, expiresAtUtc);
    var bytes = JsonSerializer.SerializeToUtf8Bytes(record, Json);
    var path = PathFor(recoveryId);
    try
    {
      using var stream = new FileStream(
        path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
      stream.Write(bytes);
      stream.Flush(true);
      return record;
    }
    catch (IOException) when (File.Exists(path))
    {
      var existing = Read(path);
      // Record equality covers all five fields. A retry with the same nowUtc returns the stored
      // proof, while one with a different nowUtc differs in IssuedAtUtc and throws.
      if (existing != record) throw new InvalidOperationException("A different management proof already exists.");
      return existing;
    }
  }

  public GapRecoveryManagementProofRecord Verify(Guid recoveryId, Guid bootId, DateTimeOffset authorizationExpiresAtUtc,
    DateTimeOffset nowUtc)
  {
    var record = Read(PathFor(recoveryId));
    // Stored times are re-checked against the current time. For example, a proof issued 12:00 and
    // expiring 12:08 fails at 12:09.
    ValidateFields(record.RecoveryId, record.BootId, record.IssuedAtUtc, record.ExpiresAtUtc, nowUtc);
    // The proof may not outlive the authorization: with an authorization expiring at 12:05, a
    // proof expiring at 12:08 is rejected.
    if (record.SchemaVersion != 1 || record.RecoveryId != recoveryId || record.BootId != bootId ||
        record.ExpiresAtUtc > authorizationExpiresAtUtc)
      throw new UnauthorizedAccessException("Independent management proof binding rejected.");
    return record;
  }

  public void Complete(Guid recoveryId)
  {
    var path = PathFor(recoveryId);
    // Reading first makes a missing, oversized or malformed proof throw before the rename.
    Read(path);
    // With overwrite false, the move throws if a ".used" file already exists; afterwards Verify
    // for this ID fails because the file is gone.
    File.Move(path, path + ".used", false);
  }

  private GapRecoveryManagementProofRecord Read(string path)
  {
    // GetAttributes throws when the file is missing. The reparse check here covers the proof file
    // itself, not only its directories.
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
      throw new IOException("Management proof cannot be a reparse point.");
    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    if (stream.Length is < 1 or > 2048) throw new InvalidDataException("Management proof bounds rejected.");
    // No field checks happen here; Verify applies them, and Issue compares the whole record.
    return JsonSerializer.Deserialize<GapRecoveryManagementProofRecord>(stream, Json)
      ?? throw new InvalidDataException("Management proof is empty.");
  }

  private string PathFor(Guid recoveryId)
  {
    // An empty ID is refused before any path is built, so Verify and Complete reject it too.
    if (recoveryId == Guid.Empty) throw new ArgumentException("Recovery ID is required.");
    return Path.Combine(root, recoveryId.ToString("N") + ".json");
  }

  private static void ValidateFields(Guid recoveryId, Guid bootId, DateTimeOffset issued, DateTimeOffset expires,
    DateTimeOffset now)
  {
    // Issue may lie up to five seconds after now to allow for clock skew, but must be no older
    // than ten minutes. The whole validity window may not exceed ten minutes.
    if (recoveryId == Guid.Empty || bootId == Guid.Empty || issued.Offset != TimeSpan.Zero ||
        expires.Offset != TimeSpan.Zero || now.Offset != TimeSpan.Zero || issued > now.AddSeconds(5) ||
        now - issued > TimeSpan.FromMinutes(10) || expires <= now || expires < issued ||
        expires - issued > TimeSpan.FromMinutes(10))
      throw new InvalidDataException("Management proof validity rejected.");
  }

  private static void RejectReparsePath(string path)
  {
    for (DirectoryInfo? current = new(path); current is not null; current = current.Parent)
      if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
        throw new IOException("Management proof directory cannot traverse a reparse point.");
  }
}
