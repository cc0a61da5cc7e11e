using System.Security.Cryptography;

namespace DalveDex.Cloud;

/// <summary>Seals local secrets before they are written to disk and opens them again.</summary>
public interface ISecretProtector
{
    /// <summary>
    /// Whatever is returned is written to disk as is, and Unprotect must turn it back into the same
    /// bytes.
    /// </summary>
    byte[] Protect(byte[] data);

    byte[] Unprotect(byte[] data);
}
