using System.Formats.Asn1;
using System.Security.Cryptography;

namespace DriverPilot.Windows.Signatures;

// A catalog (.cat) is a PKCS#7 SignedData whose content is a certificate trust list: one member per package file,
// each carrying the file's SHA-1 or SHA-256 digest (for a PE file, its Authenticode image digest).
public static class DriverCatalog
{
    private const string IndirectDataOid = "1.3.6.1.4.1.311.2.1.4";

    public static IReadOnlyList<string> FindUnlistedFiles(string catalogPath, IEnumerable<string> filePaths)
    {
        var members = ReadMemberDigests(catalogPath);
        return filePaths.Where(path => !FileDigests(File.ReadAllBytes(path)).Any(members.Contains)).ToArray();
    }

    private static HashSet<string> ReadMemberDigests(string catalogPath)
    {
        HashSet<string> digests = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            var signedData = new AsnReader(File.ReadAllBytes(catalogPath), AsnEncodingRules.BER).ReadSequence();
            signedData.ReadObjectIdentifier();
            signedData = signedData.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
            signedData.ReadInteger();
            signedData.ReadSetOf();
            var encapsulated = signedData.ReadSequence();
            encapsulated.ReadObjectIdentifier();
            var content = encapsulated.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
            var trustList = (content.PeekTag().HasSameClassAndValue(Asn1Tag.PrimitiveOctetString)
                ? new AsnReader(content.ReadOctetString(), AsnEncodingRules.BER)
                : content).ReadSequence();
            SkipUntilSequence(trustList); // version
            trustList.ReadSequence(); // subject usage
            SkipUntilSequence(trustList); // list identifier, sequence number, this and next update
            trustList.ReadSequence(); // subject algorithm
            var subjects = trustList.ReadSequence();
            while (subjects.HasData)
            {
                var subject = subjects.ReadSequence();
                subject.ReadOctetString();
                var attributes = subject.HasData ? subject.ReadSetOf() : subject;
                while (attributes.HasData)
                {
                    var attribute = attributes.ReadSequence();
                    if (attribute.ReadObjectIdentifier() != IndirectDataOid)
                    {
                        continue;
                    }

                    var indirectData = attribute.ReadSetOf().ReadSequence();
                    indirectData.ReadSequence();
                    var digestInfo = indirectData.ReadSequence();
                    digestInfo.ReadSequence();
                    digests.Add(Convert.ToHexString(digestInfo.ReadOctetString()));
                }
            }
        }
        catch (AsnContentException)
        {
            // Not a readable catalog: it lists no file.
        }

        return digests;
    }

    private static void SkipUntilSequence(AsnReader reader)
    {
        while (!reader.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
        {
            reader.ReadEncodedValue();
        }
    }

    private static IEnumerable<string> FileDigests(byte[] file)
    {
        var image = PeImageDigestInput(file);
        foreach (var data in image is null ? [file] : new[] { file, image })
        {
            yield return Convert.ToHexString(SHA1.HashData(data));
            yield return Convert.ToHexString(SHA256.HashData(data));
        }
    }

    // Authenticode hashes a PE file without its checksum, its certificate table entry and the certificate table.
    private static byte[]? PeImageDigestInput(byte[] file)
    {
        if (file.Length < 64 || file[0] != 'M' || file[1] != 'Z')
        {
            return null;
        }

        var optionalHeader = BitConverter.ToInt32(file, 0x3C) + 24;
        if (optionalHeader < 24 || optionalHeader > file.Length - 152 || BitConverter.ToUInt32(file, optionalHeader - 24) != 0x4550)
        {
            return null;
        }

        var checksum = optionalHeader + 64;
        var certificateEntry = optionalHeader + (BitConverter.ToUInt16(file, optionalHeader) == 0x20B ? 144 : 128);
        var certificateTable = BitConverter.ToInt32(file, certificateEntry);
        var end = certificateTable >= certificateEntry + 8 && certificateTable <= file.Length ? certificateTable : file.Length;
        return [.. file[..checksum], .. file[(checksum + 4)..certificateEntry], .. file[(certificateEntry + 8)..end]];
    }
}
