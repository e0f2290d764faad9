/*
 * Writes whole files by writing the bytes to a uniquely named temporary file beside the target and
 * then moving it over the target. Readers therefore see either the old or the new content. A
 * second helper appends rows to a CSV log and writes the header first when the file is missing or
 * empty.
 */
using System.Text;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Escritura atómica de ficheros: escribir a un fichero temporal del mismo
/// directorio y renombrar; un <c>Move</c> con sobrescritura sobre NTFS y ext4 dentro
/// del mismo directorio es atómico.
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// Escribe <paramref name="content"/> en UTF-8 de forma atómica en <paramref name="path"/>.
    /// </summary>
    public static void Write(string path, string content)
    {
        Write(path, Encoding.UTF8.GetBytes(content));
    }

    /// <summary>
    /// Escribe <paramref name="bytes"/> de forma atómica en <paramref name="path"/>.
    /// </summary>
    public static void Write(string path, byte[] bytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(bytes);
        // The temporary file sits in the same directory, so the move is a rename. The 32-hex-digit
        // GUID keeps concurrent writers from sharing a temporary name.
        string temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            // After a successful move the temporary file no longer exists, so the cleanup below
            // does nothing. If either step throws, the exception still propagates after cleanup.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Garantiza que no quede el fichero temporal aunque falle Move.
            try
            { if (File.Exists(temp)) { File.Delete(temp); } }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Añade <paramref name="lines"/> al CSV de <paramref name="path"/>, escribiendo antes
    /// <paramref name="header"/> si el fichero no existe o está vacío.
    /// </summary>
    public static void AppendCsv(string path, string header, IEnumerable<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var sb = new StringBuilder();
        var info = new FileInfo(path);
        // A non-empty file never gets a header, even if its existing first line differs.
        if (!info.Exists || info.Length == 0)
        {
            sb.Append(header).Append('\n');
        }

        foreach (string line in lines)
        {
            // Rows end in a bare newline on every platform.
            sb.Append(line).Append('\n');
        }

        // Append mode creates the file when it is absent, and the sharing flags let other
        // processes keep it open for reading, writing or deletion.
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        // The whole batch is encoded once and written with a single call.
        byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
        stream.Write(bytes, 0, bytes.Length);
    }
}
