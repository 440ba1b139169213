/*
 * Computes a PE file's Authenticode digest with SHA-1 or SHA-256. ComputeDigest first reads the
 * certificate table, then reopens the file and checks that its length is unchanged. ReadLayout
 * then parses the DOS, COFF, optional and section headers into a validated layout of offsets. The
 * digest covers the headers minus the 4-byte checksum and the 8-byte certificate directory entry,
 * then each non-empty section in file order, then the trailing bytes up to the certificate table,
 * or up to the end of the file if there is no table. Every read goes through bounds-checked
 * helpers that stream the file in 80 KiB chunks.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace CodeSigner.Windows.Signing;

internal sealed class AuthenticodePeImageDigestProvider : IPeImageDigestProvider
{
    private const int DosPeOffsetField = 0x3C;
    private const int PeSignatureSize = 4;
    private const int CoffHeaderSize = 20;
    /// <summary>
    /// Offsets 64 and 60 locate the CheckSum and SizeOfHeaders fields inside the optional header.
    /// Section offsets 16 and 20 locate SizeOfRawData and PointerToRawData.
    /// </summary>
    private const int OptionalHeaderChecksumOffset = 64;
    private const int OptionalHeaderSizeOfHeadersOffset = 60;
    private const int SectionHeaderSize = 40;
    private const int SectionRawSizeOffset = 16;
    private const int SectionRawPointerOffset = 20;
    private const int DigestBufferSize = 80 * 1_024;
    private const ushort Pe32Magic = 0x10B;
    private const ushort Pe32PlusMagic = 0x20B;

    public byte[] ComputeDigest(string path, NativeDigestAlgorithm algorithm)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var hashAlgorithm = algorithm switch
        {
            NativeDigestAlgorithm.Sha1 => HashAlgorithmName.SHA1,
            NativeDigestAlgorithm.Sha256 => HashAlgorithmName.SHA256,
            _ => throw new InvalidDataException("The PE digest algorithm is unsupported.")
        };
        var table = PeImageCertificateTable.Read(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The table was read through a separate open, so a length mismatch shows the file changed
        // between the two reads.
        if (stream.Length != table.FileLength)
            throw new InvalidDataException("The PE image changed while its Authenticode digest was prepared.");
        var layout = ReadLayout(stream, table);
        using var hash = IncrementalHash.CreateHash(hashAlgorithm);
        var buffer = new byte[DigestBufferSize];
        // Example: checksum at 0xD8, directory entry at 0x128, SizeOfHeaders 0x400. The hashed
        // ranges are 0 to 0xD8, then 0xDC to 0x128, then 0x130 to 0x400.
        AppendRange(stream, hash, buffer, 0, layout.ChecksumOffset);
        AppendRange(stream, hash, buffer, layout.ChecksumOffset + sizeof(uint), layout.CertificateDirectoryOffset - layout.ChecksumOffset - sizeof(uint));
        AppendRange(stream, hash, buffer, layout.CertificateDirectoryOffset + (sizeof(uint) * 2L), layout.SizeOfHeaders - layout.CertificateDirectoryOffset - (sizeof(uint) * 2L));
        // This is a running byte count of headers plus sections, not a file position.
        long hashedSectionBytes = layout.SizeOfHeaders;
        foreach (var section in layout.Sections)
        {
            AppendRange(stream, hash, buffer, section.RawOffset, section.RawSize);
            hashedSectionBytes = checked(hashedSectionBytes + section.RawSize);
        }
        var remainingCoveredBytes = checked(layout.ContentLength - hashedSectionBytes);
        // The tail starts at the summed count. For example, headers of 0x400 plus sections of
        // 0x200 and 0x600 start it at 0xC00. The check on coveredBytes in ReadLayout keeps its
        // length non-negative.
        AppendRange(stream, hash, buffer, hashedSectionBytes, remainingCoveredBytes);
        return hash.GetHashAndReset();
    }

    private static AuthenticodeDigestLayout ReadLayout(FileStream stream, PeImageCertificateTable table)
    {
        Span<byte> header = stackalloc byte[OptionalHeaderChecksumOffset];
        ReadExactlyAt(stream, 0, header);
        // The value read at 0x3C is the offset of the PE signature. Adding 4 skips the signature
        // and lands on the COFF header.
        var peHeaderOffset = checked(BinaryPrimitives.ReadInt32LittleEndian(header[DosPeOffsetField..]) + PeSignatureSize);
        Span<byte> coff = stackalloc byte[CoffHeaderSize];
        ReadExactlyAt(stream, peHeaderOffset, coff);
        // NumberOfSections sits at COFF offset 2. SizeOfOptionalHeader sits at offset 16, which
        // the constant reused on the next line happens to equal.
        var sectionCount = BinaryPrimitives.ReadUInt16LittleEndian(coff[2..]);
        var optionalHeaderSize = BinaryPrimitives.ReadUInt16LittleEndian(coff[SectionRawSizeOffset..]);
        var optionalHeaderOffset = checked(peHeaderOffset + CoffHeaderSize);
        var optionalHeader = new byte[optionalHeaderSize];
        ReadExactlyAt(stream, optionalHeaderOffset, optionalHeader);
        var magic = BinaryPrimitives.ReadUInt16LittleEndian(optionalHeader);
        // A length of at least 68 is needed so the SizeOfHeaders read (bytes 60–63) and the
        // checksum field (bytes 64–67) both fit.
        if ((magic != Pe32Magic && magic != Pe32PlusMagic) || optionalHeader.Length < 68 || optionalHeader.Length < OptionalHeaderChecksumOffset)
            throw new InvalidDataException("The PE optional header cannot be hashed by Authenticode.");
        var checksumOffset = checked(optionalHeaderOffset + OptionalHeaderChecksumOffset);
        var sizeOfHeaders = BinaryPrimitives.ReadUInt32LittleEndian(optionalHeader.AsSpan(OptionalHeaderSizeOfHeadersOffset));
        var sectionTableOffset = checked(optionalHeaderOffset + optionalHeaderSize);
        var sectionTableEnd = checked(sectionTableOffset + ((long)sectionCount * SectionHeaderSize));
        var certificateRangeEnd = table.TableSize == 0 ? (ulong)table.FileLength : table.TableOffset;
        // Enforces this file order: checksum field, then certificate directory entry, with both
        // that entry and the section table ending within the headers, and the headers ending no
        // later than the certificate range.
        if (checksumOffset + sizeof(uint) > table.DirectoryFieldOffset
            || table.DirectoryFieldOffset + sizeof(uint) * 2L > sizeOfHeaders
            || sectionTableEnd > sizeOfHeaders
            || sizeOfHeaders > (long)certificateRangeEnd)
            throw new InvalidDataException("The PE Authenticode header ranges are invalid.");
        var sections = new List<AuthenticodeDigestSection>(sectionCount);
        Span<byte> section = stackalloc byte[SectionHeaderSize];
        for (var index = 0; index < sectionCount; index++)
        {
            ReadExactlyAt(stream, checked(sectionTableOffset + ((long)index * SectionHeaderSize)), section);
            var rawSize = BinaryPrimitives.ReadUInt32LittleEndian(section[SectionRawSizeOffset..]);
            // Sections with no raw data add no bytes and are left out of both ordering and
            // coverage.
            if (rawSize == 0)
                continue;
            var rawOffset = BinaryPrimitives.ReadUInt32LittleEndian(section[SectionRawPointerOffset..]);
            sections.Add(new AuthenticodeDigestSection(rawOffset, rawSize));
        }
        // Sorting by raw offset makes hashing follow file order instead of section-table order.
        sections.Sort(static (left, right) => left.RawOffset.CompareTo(right.RawOffset));
        long expectedOffset = sizeOfHeaders;
        long coveredBytes = sizeOfHeaders;
        foreach (var current in sections)
        {
            var end = checked(current.RawOffset + current.RawSize);
            // Gaps between sections are allowed, but overlaps are not. A section at 0x400 of size
            // 0x200 followed by one at 0x500 fails, because 0x500 is below 0x600.
            if (current.RawOffset < sizeOfHeaders || current.RawOffset < expectedOffset || end > (long)certificateRangeEnd)
                throw new InvalidDataException("The PE section ranges overlap or extend outside the Authenticode image.");
            expectedOffset = end;
            coveredBytes = checked(coveredBytes + current.RawSize);
        }
        if (coveredBytes > (long)certificateRangeEnd)
            throw new InvalidDataException("The PE section sizes exceed the Authenticode image length.");
        return new AuthenticodeDigestLayout(
            checksumOffset,
            table.DirectoryFieldOffset,
            sizeOfHeaders,
            (long)certificateRangeEnd,
            sections.AsReadOnly());
    }

    private static void AppendRange(
        FileStream stream,
        IncrementalHash hash,
        byte[] buffer,
        long offset,
        long length)
    {
        // The bound is written as a subtraction so that offset plus length cannot overflow.
        if (offset < 0 || length < 0 || offset > stream.Length - length)
            throw new InvalidDataException("A PE Authenticode digest range is outside the image.");
        stream.Position = offset;
        var remaining = length;
        while (remaining > 0)
        {
            // Each chunk is at most one buffer of 80 KiB. ReadExactly throws if the file ends
            // early.
            var read = checked((int)Math.Min(buffer.Length, remaining));
            stream.ReadExactly(buffer.AsSpan(0, read));
            hash.AppendData(buffer.AsSpan(0, read));
            remaining -= read;
        }
    }

    private static void ReadExactlyAt(FileStream stream, long offset, Span<byte> destination)
    {
        if (offset < 0 || offset > stream.Length - destination.Length)
            throw new InvalidDataException("The PE digest structure extends past the end of the file.");
        stream.Position = offset;
        stream.ReadExactly(destination);
    }

    private sealed record AuthenticodeDigestSection(long RawOffset, long RawSize);

    /// <summary>
    /// ContentLength is the end of the hashed image: the certificate table offset, or the file
    /// length when there is no table.
    /// </summary>
    private sealed record AuthenticodeDigestLayout(
        long ChecksumOffset,
        long CertificateDirectoryOffset,
        long SizeOfHeaders,
        long ContentLength,
        IReadOnlyList<AuthenticodeDigestSection> Sections);
}
