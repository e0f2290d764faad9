/*
 * Creates per-run scratch directories under the temp folder and removes the ones whose owning
 * process has gone. Each directory is named from the prefix, the owning process ID and a GUID, and
 * holds a config and a data subfolder. Create sweeps first and then builds the new directory.
 * RemoveLeftovers reads the PID back out of each folder name and asks Running whether that process
 * is alive. Delete is the shared best-effort removal. No state is held between calls; the folder
 * name itself carries the owner.
 */
using System.Globalization;

namespace Selvedex.Server;

/// <summary>
/// Where Campione runs. The demo mode copies the user's configuration and
/// the <c>fault.*</c> and <c>server.*</c> subtrees of their live run file into one
/// directory each, hands both to a child Selvedex with
/// <c>SELVEDEX_CONFIG</c>/<c>SELVEDEX_DATA</c>, and leaves with it - so the login never
/// crosses the wall and the injected faults never enable the real robot.
/// </summary>
/// <remarks>
/// Both directories are copies. A sufficiently broken sample build has no reference to
/// the live run file to damage, and the user's files always win.
/// </remarks>
internal static class SampleFolders
{
    /// <summary>Prefix shared by every sample folder, committed or not - see <see cref="RemoveLeftovers"/>.</summary>
    public const string Prefix = "selvedex-campione-";

    /// <summary>
    /// Creates <c>selvedex-campione-&lt;pid&gt;-&lt;guid&gt;</c> with its two root
    /// subfolders and clears the folders an earlier, crashed or `taskkill /f`-ed sample
    /// run left behind. Doing it here rather than at exit is what keeps them from
    /// piling up when the parent never got to clean up after itself.
    /// </summary>
    public static string Create(string? tempRoot = null)
    {
        // A caller such as a test can point this at another directory; otherwise the user's temp
        // path is used.
        string temp = tempRoot ?? Path.GetTempPath();
        // The sweep cannot take the folder made below, because Running always keeps folders that
        // carry this process's own PID.
        RemoveLeftovers(temp);
        // For PID 4120 the name is "selvedex-campione-4120-" plus 32 hex digits with no dashes
        // (format N). That makes the first dash after the prefix the end of the PID that
        // RemoveLeftovers parses. The invariant culture keeps the digits plain ASCII.
        string root = Path.Combine(temp, string.Create(CultureInfo.InvariantCulture, $"{Prefix}{Environment.ProcessId}-{Guid.NewGuid():N}"));
        // CreateDirectory also makes every missing parent, so this creates root as well.
        Directory.CreateDirectory(ConfigOf(root));
        Directory.CreateDirectory(DataOf(root));
        return root;
    }

    /// <summary>The configuration subfolder, handed to the child as <c>SELVEDEX_CONFIG</c>.</summary>
    public static string ConfigOf(string root) => Path.Combine(root, "config");

    /// <summary>The data subfolder, handed to the child as <c>SELVEDEX_DATA</c>.</summary>
    public static string DataOf(string root) => Path.Combine(root, "data");

    /// <summary>Best effort - a child still locking a log file just leaves the folder behind.</summary>
    public static void Delete(string root)
    {
        try
        {
            // Removes the contents too; only I/O and access failures are swallowed, and any other
            // exception reaches the caller.
            Directory.Delete(root, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Deletes every sample folder whose parent is no longer alive. The parent PID is
    /// part of the name, so ownership is decided without opening any file inside it;
    /// that matters, because a child still running has its own folder open simply by
    /// keeping its log there. Best effort - a folder that resists deletion is tried
    /// again by the next launch.
    /// </summary>
    internal static void RemoveLeftovers(string temp)
    {
        List<string> folders;
        try
        {
            // The matches are copied into a list first, so no enumeration is still walking the
            // directory while entries are deleted.
            folders = [.. Directory.EnumerateDirectories(temp, Prefix + "*")];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A temp folder that cannot be listed only skips the sweep; Create still goes on.
            return;
        }

        foreach (string folder in folders)
        {
            string name = Path.GetFileName(folder);
            // The search starts just past the prefix, so the prefix's own dashes are skipped.
            int dash = name.IndexOf('-', Prefix.Length);
            // A folder is deleted in three cases. There is no dash after the PID (IndexOf gives
            // -1) or the PID is empty. The digits do not parse (NumberStyles.None rejects signs
            // and spaces, so "abc" or "+5" is deleted). Or the parsed process is not running.
            if (dash <= Prefix.Length || !int.TryParse(name.AsSpan(Prefix.Length, dash - Prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int pid) || !Running(pid))
                Delete(folder);
        }
    }

    /// <summary>
    /// A PID can be reused, so this may say yes to a folder whose real owner already
    /// exited without removing it - a leak, never a deletion of live data.
    /// </summary>
    private static bool Running(int pid)
    {
        // This process's own folders are kept without a lookup.
        if (pid == Environment.ProcessId)
            return true;
        try
        {
            using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pid);
            // GetProcessById can still return a process that has already exited, hence the
            // HasExited check.
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // No process with that ID, so the folder counts as orphaned.
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A process that exists but cannot be queried counts as alive, so doubt keeps the
            // folder.
            return true;
        }
    }
}
