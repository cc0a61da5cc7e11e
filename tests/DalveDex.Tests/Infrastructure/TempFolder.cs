/*
 * Gives each test its own uniquely named folder under the system temp folder and writes files into
 * it, creating any parent folders the name implies.
 */
namespace DalveDex.Tests.Infrastructure;

/// <summary>A fresh folder under the system temp folder, deleted on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("dalvedex-infra-").FullName;

    public string File(string name, string text = "x")
    {
        var path = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        // An IOException while deleting, such as from a file still held open, is swallowed so
        // cleanup does not fail the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
