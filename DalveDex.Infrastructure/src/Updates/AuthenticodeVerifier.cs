/*
 * Checks a file's Authenticode signature on Windows by calling WinVerifyTrust twice through
 * P/Invoke: once to verify, then again with the close action on the same trust data. The path and
 * a file-info block are copied into unmanaged memory, the trust-data block points at them, and
 * both are freed after the calls. The verify call's return code becomes a SignatureState; other
 * systems answer before the file is even looked for.
 */
using System.Runtime.InteropServices;

namespace DalveDex.Infrastructure.Updates;

/// <summary>Authenticode state of a file.</summary>
public sealed record AuthenticodeResult(SignatureState State);

/// <summary>
/// Checks a file's Authenticode signature with Windows' WinVerifyTrust, without revocation
/// checks. Other systems have no Authenticode check and answer
/// <see cref="SignatureState.Unsupported"/>.
/// </summary>
public static class AuthenticodeVerifier {
    /// <summary>
    /// Return codes compared after the signed result is reinterpreted as uint; any nonzero code not
    /// listed here maps to Invalid.
    /// </summary>
    private const uint NoSignature = 0x800B0100;
    private const uint SubjectFormUnknown = 0x800B0003;
    private const uint ProviderUnknown = 0x800B0001;
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static AuthenticodeResult Check(string path) {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!OperatingSystem.IsWindows())
            return new(SignatureState.Unsupported);
        if (!File.Exists(path))
            throw new FileNotFoundException("The file to check does not exist.", path);

        // Both unmanaged blocks live only until the finally below, after both WinVerifyTrust
        // calls.
        var pathPointer = Marshal.StringToHGlobalUni(path);
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoData>());
        try {
            Marshal.StructureToPtr(new FileInfoData { Size = (uint)Marshal.SizeOf<FileInfoData>(), FilePath = pathPointer }, file, false);
            var data = new TrustData {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                UiChoice = 2,       // WTD_UI_NONE
                UnionChoice = 1,    // WTD_CHOICE_FILE
                File = file,
                StateAction = 1,    // WTD_STATEACTION_VERIFY
            };
            var action = GenericVerifyV2;
            // unchecked keeps the bit pattern, so negative HRESULTs compare equal to these uint
            // constants.
            var result = unchecked((uint)WinVerifyTrust(IntPtr.Zero, ref action, ref data));
            // The close call reuses the same data, which carries the state the verify call filled
            // in; its own return value is ignored.
            data.StateAction = 2;   // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return new(result switch {
                0 => SignatureState.Valid,
                NoSignature => SignatureState.NotSigned,
                SubjectFormUnknown or ProviderUnknown => SignatureState.Unsupported,
                _ => SignatureState.Invalid
            });
        } finally {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(pathPointer);
        }
    }

    /// <summary>
    /// Sequential layout so the field order and sizes line up with the native structure that Size
    /// describes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfoData {
        public uint Size;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Fields not set in Check stay zero when passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
}
