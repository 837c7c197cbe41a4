using DriverPilot.Core.Models;

namespace DriverPilot.Windows.Signatures;

/// <summary>
/// Checks one file's signature. The package verifier calls it once for each existing catalog file.
/// </summary>
public interface IFileSignatureVerifier
{
    Task<SignatureVerificationResult> VerifyFileAsync(string filePath, CancellationToken cancellationToken);
}
