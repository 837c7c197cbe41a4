namespace DriverPilot.Core.Models;

public sealed record SignatureVerificationResult
{
    public bool IsValid { get; init; }

    public string Signer { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}
