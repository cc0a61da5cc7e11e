namespace DalveDex.Infrastructure;

/// <summary>
/// The folders and files BRIDADEX keeps for the user: project hub, recent projects, session
/// recovery and the control database under <see cref="Root"/>, with templates, logs and the
/// settings file beside them.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = root;
    }

    public string Root { get; }
    public string Templates => System.IO.Path.Combine(Root, "Templates");
    public string Logs => System.IO.Path.Combine(Root, "Logs");

    /// <summary>The user settings file (see <see cref="UserSettings"/>).</summary>
    public string Settings => System.IO.Path.Combine(Root, "settings.json");

    /// <summary>The per-user folder under the local application data.</summary>
    public static AppPaths CreateDefault() => new(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIDADEX"));

    /// <summary>Where the program kept its data while it was called DalveDex.</summary>
    public static string LegacyRoot() => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveDex");

    public void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Templates);
        Directory.CreateDirectory(Logs);
    }

    /// <summary>
    /// Copies every file of <paramref name="from"/> that <paramref name="to"/> does not hold yet,
    /// keeping the folder structure, and returns how many were copied. Nothing is overwritten or
    /// deleted, so a second run copies nothing; a missing source copies nothing.
    /// </summary>
    public static int MigrateLegacyData(string from, string to)
    {
        if (!Directory.Exists(from))
        {
            return 0;
        }

        var copied = 0;
        foreach (var source in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = System.IO.Path.Combine(to, System.IO.Path.GetRelativePath(from, source));
            if (File.Exists(target))
            {
                continue;
            }

            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            File.Copy(source, target);
            copied++;
        }

        return copied;
    }
}
