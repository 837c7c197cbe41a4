/*
 * Checks a file's signature through the Windows WinVerifyTrust API and, on success, reads the
 * signer's simple name from the embedded certificate. VerifyFileAsync runs the blocking check on
 * the thread pool. VerifyWithWinTrust builds the native structures in unmanaged memory, makes a
 * verify call followed by a close call on the same state, and frees every block afterwards. Any
 * nonzero status becomes an invalid result that carries the status in hex.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;

namespace DriverPilot.Windows.Signatures;

public sealed class WinVerifyTrustFileSignatureVerifier : IFileSignatureVerifier
{
    public Task<SignatureVerificationResult> VerifyFileAsync(string filePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // The token is passed to Task.Run and checked again inside, so a cancellation that comes
        // before the work starts throws instead of running WinVerifyTrust.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(filePath))
            {
                return Invalid("待校验文件不存在。");
            }

            var status = VerifyWithWinTrust(filePath);
            if (status != 0)
            {
                // A nonzero status is shown as eight uppercase hex digits, keeping leading zeros.
                return Invalid($"WinVerifyTrust 校验失败：0x{status:X8}");
            }

            return new SignatureVerificationResult
            {
                IsValid = true,
                Signer = TryReadSigner(filePath),
                Message = "签名有效。"
            };
        }, cancellationToken);
    }

    private static uint VerifyWithWinTrust(string filePath)
    {
        var filePathPointer = Marshal.StringToCoTaskMemUni(filePath);
        var fileInfoPointer = IntPtr.Zero;
        var trustDataPointer = IntPtr.Zero;
        try
        {
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePathPointer
            };
            // The structures hold raw pointers, so they are copied into CoTaskMem blocks that stay
            // in place for the native call. The finally block frees each block that was allocated.
            fileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

            var trustData = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = WinTrustDataUiChoice.None,
                RevocationChecks = WinTrustDataRevocationChecks.None,
                UnionChoice = WinTrustDataUnionChoice.File,
                File = fileInfoPointer,
                StateAction = WinTrustDataStateAction.Verify,
                ProviderFlags = WinTrustDataProviderFlags.Safer
            };
            trustDataPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(trustData, trustDataPointer, false);

            var status = WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, trustDataPointer);
            // WinVerifyTrust writes state into the unmanaged copy, so it is read back before
            // switching to Close. The second call releases that state, its result is ignored, and
            // the first status is returned.
            trustData = Marshal.PtrToStructure<WinTrustData>(trustDataPointer);
            trustData.StateAction = WinTrustDataStateAction.Close;
            Marshal.StructureToPtr(trustData, trustDataPointer, true);
            _ = WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, trustDataPointer);
            return status;
        }
        finally
        {
            if (trustDataPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(trustDataPointer);
            }

            if (fileInfoPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(fileInfoPointer);
            }

            Marshal.FreeCoTaskMem(filePathPointer);
        }
    }

    private static string TryReadSigner(string filePath)
    {
        try
        {
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            // A CryptographicException, for example when the file carries no embedded signature,
            // yields an empty name; other exceptions propagate.
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return string.Empty;
        }
    }

    private static SignatureVerificationResult Invalid(string message) => new()
    {
        IsValid = false,
        Message = message
    };

    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Field order and widths must match the native WINTRUST_DATA layout, because the struct is
    /// marshalled by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public WinTrustDataUiChoice UiChoice;
        public WinTrustDataRevocationChecks RevocationChecks;
        public WinTrustDataUnionChoice UnionChoice;
        public IntPtr File;
        public WinTrustDataStateAction StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public WinTrustDataProviderFlags ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Each of these enums declares only the native constant this class passes.
    /// </summary>
    private enum WinTrustDataUiChoice : uint
    {
        None = 2
    }

    private enum WinTrustDataRevocationChecks : uint
    {
        None = 0
    }

    private enum WinTrustDataUnionChoice : uint
    {
        File = 1
    }

    private enum WinTrustDataStateAction : uint
    {
        Verify = 1,
        Close = 2
    }

    [Flags]
    private enum WinTrustDataProviderFlags : uint
    {
        Safer = 0x00000100
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern uint WinVerifyTrust(
        IntPtr windowHandle,
        [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
        IntPtr trustData);
}
