/*
 * Derives deterministic boot ids and wraps one native SQLite connection for the MFA store.
 * MfaNativeDatabase opens the file in serialized mode with a short busy wait. Execute, Scalar and
 * Column each prepare a statement through Prepare, bind named parameters, step it and dispose it
 * before returning. SQLite failures surface as MfaStoreException carrying the result code, while
 * unexpected result shapes raise InvalidDataException. The connection handle is owned by the
 * instance and released by Dispose.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SQLitePCL;

namespace Lanlato.Agent.Mfa;
public static class MfaBootIdentity
{
    private static readonly byte[] Domain = System.Text.Encoding.ASCII.GetBytes("lanlato-mfa-boot-v1\0");
    /// <summary>
    /// First 16 bytes of SHA-256 over the tag and ASCII "{installationId:D}\0{bootCounter}", the
    /// same form as AgentBootIdentity: one boot of one installation always yields the same id.
    /// </summary>
    public static Guid Derive(Guid installationId, long bootCounter)
        => new(SHA256.HashData([.. Domain, .. Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{installationId:D}\0{bootCounter}"))]).AsSpan(0, 16));
}
internal sealed class MfaNativeDatabase : IDisposable
{
    private readonly sqlite3 handle;
    public MfaNativeDatabase(string path, bool create)
    {
        // Initializes the bundled native SQLite provider before any raw call.
        Batteries_V2.Init();
        // FULLMUTEX puts the connection in serialized mode. The file is created only when create
        // is true; otherwise opening a missing file fails.
        var flags = raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_FULLMUTEX |
            (create ? raw.SQLITE_OPEN_CREATE : 0);
        var code = raw.sqlite3_open_v2(path, out handle, flags, null);
        // SQLite can return a handle even when open fails, so it is released before throwing.
        if (code != raw.SQLITE_OK) { handle.Dispose(); throw new MfaStoreException(code); }
        // Waits up to 200 ms on a locked database before a call reports busy.
        Check(raw.sqlite3_busy_timeout(handle, 200));
    }
    public void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var statement = Prepare(sql, parameters);
        var code = raw.sqlite3_step(statement);
        while (code == raw.SQLITE_ROW) code = raw.sqlite3_step(statement);
        if (code != raw.SQLITE_DONE) throw new MfaStoreException(code);
    }
    public string? Scalar(string sql, params (string Name, object? Value)[] parameters)
    {
        using var statement = Prepare(sql, parameters);
        var code = raw.sqlite3_step(statement);
        // No row and a NULL value both return null, so callers cannot tell them apart.
        if (code == raw.SQLITE_DONE) return null;
        if (code != raw.SQLITE_ROW) throw new MfaStoreException(code);
        var valueType = raw.sqlite3_column_type(statement, 0);
        var value = valueType == raw.SQLITE_NULL ? null : raw.sqlite3_column_text(statement, 0).utf8_to_string();
        // A second row is treated as an error rather than ignored.
        if (raw.sqlite3_step(statement) != raw.SQLITE_DONE)
            throw new InvalidDataException("MFA scalar query returned multiple rows.");
        return value;
    }
    public string[] Column(string sql, params (string Name, object? Value)[] parameters)
    {
        using var statement = Prepare(sql, parameters);
        var values = new List<string>();
        while (true)
        {
            var code = raw.sqlite3_step(statement);
            if (code == raw.SQLITE_DONE) return [.. values];
            if (code != raw.SQLITE_ROW) throw new MfaStoreException(code);
            if (raw.sqlite3_column_type(statement, 0) == raw.SQLITE_NULL)
                throw new InvalidDataException("MFA column query returned NULL.");
            values.Add(raw.sqlite3_column_text(statement, 0).utf8_to_string());
            // Throws when the 4097th row is read, so at most 4096 values are ever returned.
            if (values.Count > 4096) throw new InvalidDataException("MFA column query exceeded row budget.");
        }
    }
    private sqlite3_stmt Prepare(string sql, (string Name, object? Value)[] parameters)
    {
        Check(raw.sqlite3_prepare_v2(handle, sql, out var statement));
        try
        {
            foreach (var (name, value) in parameters)
            {
                // Names must match the SQL placeholder including its prefix; an index of 0 means
                // the name was not found.
                var index = raw.sqlite3_bind_parameter_index(statement, name);
                if (index == 0) throw new ArgumentException("Unknown MFA SQL parameter.");
                // An int is widened to int64. Only null, string, int and long are accepted.
                var code = value is null ? raw.sqlite3_bind_null(statement, index)
                    : value switch { string text => raw.sqlite3_bind_text(statement, index, text),
                    int integer => raw.sqlite3_bind_int64(statement, index, integer),
                    long integer64 => raw.sqlite3_bind_int64(statement, index, integer64),
                    _ => throw new ArgumentException("Unsupported MFA SQL parameter type.") };
                Check(code);
            }
            // The caller takes ownership of the statement and disposes it. On any failure above,
            // it is disposed here before rethrowing.
            return statement;
        }
        catch { statement.Dispose(); throw; }
    }
    private static void Check(int code) { if (code != raw.SQLITE_OK) throw new MfaStoreException(code); }
    public void Dispose() { handle.Dispose(); }
}
/// <summary>
/// Derives from IOException and keeps the raw SQLite result code in Code.
/// </summary>
public sealed class MfaStoreException : System.IO.IOException { public MfaStoreException(int code) : base($"MFA SQLite error {code}.") { Code = code; } public int Code { get; } }
