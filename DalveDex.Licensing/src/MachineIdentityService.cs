using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DalveDex.Licensing;

/// <summary>
/// This computer's identifier: the SHA-256, in hex, of the id the operating system keeps for it
/// (Windows' MachineGuid, or /etc/machine-id), else of the computer's name.
/// </summary>
public sealed class MachineIdentityService : IMachineIdentityService
{
    private string? id;

    public string MachineId() =>
        id ??= Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Source())));

    private static string Source()
    {
        if (OperatingSystem.IsWindows() &&
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) is string guid)
            return guid;

        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } machineId)
                return machineId;
        }

        return Environment.MachineName;
    }
}
