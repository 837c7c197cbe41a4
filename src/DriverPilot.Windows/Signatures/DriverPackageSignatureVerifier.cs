/*
 * Checks a local driver package by starting from its INF file. The INF path is validated, the
 * catalog files the INF declares are resolved, and each catalog in turn is signature-checked and
 * compared against the INF plus the files it copies. The first catalog that is validly signed and
 * lists every package file makes the result valid. Otherwise each catalog's reason is gathered
 * into one invalid result.
 */
using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;

namespace DriverPilot.Windows.Signatures;

public sealed class DriverPackageSignatureVerifier(
    InfCatalogResolver? catalogResolver = null,
    IFileSignatureVerifier? fileSignatureVerifier = null) : ISignatureVerifier
{
    /// <summary>
    /// Null constructor arguments fall back to the default resolver and the WinVerifyTrust-based
    /// verifier, so callers can pass substitutes.
    /// </summary>
    private readonly InfCatalogResolver _catalogResolver = catalogResolver ?? new InfCatalogResolver();
    private readonly IFileSignatureVerifier _fileSignatureVerifier = fileSignatureVerifier ?? new WinVerifyTrustFileSignatureVerifier();

    public async Task<SignatureVerificationResult> VerifyPackageAsync(string infPath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(infPath))
        {
            return Invalid("INF 路径不能为空。");
        }

        if (!string.Equals(Path.GetExtension(infPath), ".inf", StringComparison.OrdinalIgnoreCase))
        {
            return Invalid("本地驱动包必须从 .inf 文件开始校验。");
        }

        if (!File.Exists(infPath))
        {
            return Invalid("INF 文件不存在。");
        }

        var catalogFiles = _catalogResolver.ResolveCatalogFiles(infPath);
        if (catalogFiles.Count == 0)
        {
            return Invalid("INF 未声明 CatalogFile，无法确认驱动包签名。");
        }

        // The INF itself is always checked against the catalog, along with any copied files that
        // exist on disk.
        string[] packageFiles = [infPath, .. _catalogResolver.ResolvePackageFiles(infPath)];
        List<string> failures = [];
        foreach (var catalogPath in catalogFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(catalogPath))
            {
                failures.Add($"{Path.GetFileName(catalogPath)} 不存在");
                continue;
            }

            var result = await _fileSignatureVerifier.VerifyFileAsync(catalogPath, cancellationToken).ConfigureAwait(false);
            // The listing is checked only once the signature passes; otherwise an empty list keeps
            // the signature result's own message in the failure text.
            var unlisted = result.IsValid ? DriverCatalog.FindUnlistedFiles(catalogPath, packageFiles) : [];
            if (result.IsValid && unlisted.Count == 0)
            {
                return new SignatureVerificationResult
                {
                    IsValid = true,
                    Signer = result.Signer,
                    Message = $"目录文件签名有效：{Path.GetFileName(catalogPath)}"
                };
            }

            failures.Add($"{Path.GetFileName(catalogPath)}：{(unlisted.Count == 0 ? result.Message : $"目录文件未收录 {string.Join("、", unlisted.Select(Path.GetFileName))} 的哈希，文件可能已被篡改")}");
        }

        return Invalid("未找到有效签名目录文件。" + (failures.Count == 0 ? string.Empty : " " + string.Join("；", failures)));
    }

    private static SignatureVerificationResult Invalid(string message) => new()
    {
        IsValid = false,
        Message = message
    };
}
