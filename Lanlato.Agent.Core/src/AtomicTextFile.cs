/*
 * Writes UTF-8 text without a byte order mark to an absolute path by writing a uniquely named
 * sibling file and then moving it over the target, retrying the move while the target is busy.
 */
using System.Text;

namespace Lanlato.Agent.Core;

public static class AtomicTextFile
{
    /// <summary>
    /// Strict encoding makes text with unpaired surrogates throw instead of being written with
    /// substitutes.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false, throwOnInvalidBytes: true);
    public static async Task WriteAsync(string path, string content, CancellationToken cancellation)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Absolute output path required.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A temporary sibling in the same directory keeps the final replacement atomic.
        var temporary = path + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, content, Utf8WithoutBom, cancellation);
            // At most 20 move attempts, 100 ms apart; the twentieth failure propagates.
            for (var attempt = 0; ; attempt++)
            {
                try { File.Move(temporary, path, true); break; }
                catch (IOException) when (attempt < 19) { await Task.Delay(TimeSpan.FromMilliseconds(100), cancellation); }
                catch (UnauthorizedAccessException) when (attempt < 19) { await Task.Delay(TimeSpan.FromMilliseconds(100), cancellation); }
            }
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
    }
}
