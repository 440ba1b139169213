/*
 * Parses the DOS, PE and optional headers of a Windows executable to find the attribute
 * certificate directory entry, then walks and validates every certificate record in the table it
 * points to. Read returns an immutable snapshot, and Append and AlignUnsignedImageForAppend each
 * call it first and then reopen the file for exclusive writing. Append adds one PKCS signed-data
 * record at the end of the file and rewrites the directory entry last. The code requires the table
 * to end exactly at the end of the file and every record to start and end on an 8-byte boundary
 * with zero padding.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace CodeSigner.Windows.Signing;

/// <summary>
/// One certificate record. FileOffset is the absolute position of its 8-byte header, DeclaredLength
/// counts that header plus Content, and AlignedLength is DeclaredLength rounded up to 8, so any gap
/// holds the checked zero padding that Content excludes.
/// </summary>
internal sealed record PeCertificateRecord(
    long FileOffset,
    uint DeclaredLength,
    uint AlignedLength,
    ushort Revision,
    ushort CertificateType,
    byte[] Content);

/// <summary>
/// FileLength is the file length at read time, and DirectoryFieldOffset is the absolute file
/// position of the certificate directory's offset and size fields, which Append overwrites.
/// </summary>
internal sealed record PeImageCertificateTable(
    long FileLength,
    long DirectoryFieldOffset,
    uint TableOffset,
    uint TableSize,
    IReadOnlyList<PeCertificateRecord> Records)
{
    private const int DosPeOffsetField = 60;
    private const int CoffHeaderSize = 20;
    private const int PeSignatureSize = 4;
    private const int CertificateDirectoryIndex = 4;
    private const int DataDirectorySize = 8;
    private const int CertificateHeaderSize = 8;
    /// <summary>
    /// Caps the content of one record at 64 MiB both when reading and when appending, which bounds
    /// the byte array allocated for each record.
    /// </summary>
    private const int MaximumCmsSize = 64 * 1024 * 1024;
    private const ushort Pe32Magic = 0x10B;
    private const ushort Pe32PlusMagic = 0x20B;
    private const ushort WinCertificateRevision2 = 0x0200;
    private const ushort WinCertificateTypePkcsSignedData = 0x0002;

    internal static PeImageCertificateTable Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Table offsets and sizes are 32-bit, so a longer file could hold positions the directory
        // cannot express.
        if (stream.Length > uint.MaxValue)
        {
            throw new InvalidDataException("PE images larger than the certificate-table address space are unsupported.");
        }

        Span<byte> dos = stackalloc byte[64];
        ReadExactlyAt(stream, 0, dos);
        if (dos[0] != (byte)'M' || dos[1] != (byte)'Z')
        {
            throw new InvalidDataException("The file does not contain a DOS header.");
        }

        // A negative or small value fails the check below, because it would point inside the
        // 64-byte DOS header.
        var peOffset = BinaryPrimitives.ReadInt32LittleEndian(dos[DosPeOffsetField..]);
        var peEnd = peOffset + (long)PeSignatureSize;
        // peEnd must leave room for the 20-byte COFF header, so the fixed-size read below cannot
        // run past the file.
        if (peOffset < dos.Length || peEnd > stream.Length - CoffHeaderSize)
        {
            throw new InvalidDataException("The PE header offset is outside the file.");
        }

        Span<byte> peHeaders = stackalloc byte[PeSignatureSize + CoffHeaderSize];
        ReadExactlyAt(stream, peOffset, peHeaders);
        if (!peHeaders[..PeSignatureSize].SequenceEqual("PE\0\0"u8))
        {
            throw new InvalidDataException("The PE signature is missing.");
        }

        var file = peHeaders[PeSignatureSize..];
        var machine = BinaryPrimitives.ReadUInt16LittleEndian(file);
        var sectionCount = BinaryPrimitives.ReadUInt16LittleEndian(file[2..]);
        var optionalHeaderSize = BinaryPrimitives.ReadUInt16LittleEndian(file[16..]);
        // The optional-header size must cover at least the 2-byte magic that selects the layout
        // below.
        if (machine == 0 || sectionCount == 0 || optionalHeaderSize < 2)
        {
            throw new InvalidDataException("The COFF header is incomplete.");
        }

        var optionalHeaderOffset = peEnd + CoffHeaderSize;
        var optionalHeaderEnd = optionalHeaderOffset + optionalHeaderSize;
        if (optionalHeaderEnd > stream.Length)
        {
            throw new InvalidDataException("The optional header is truncated.");
        }

        var optionalHeader = new byte[optionalHeaderSize];
        ReadExactlyAt(stream, optionalHeaderOffset, optionalHeader);
        var magic = BinaryPrimitives.ReadUInt16LittleEndian(optionalHeader);
        int certificateDirectoryOffset;
        int dataDirectoryOffset;
        switch (magic)
        {
            case Pe32Magic:
                // Both offsets are relative to the optional header: the first holds the declared
                // count of data directories, the second is where the directory array begins.
                certificateDirectoryOffset = 92;
                dataDirectoryOffset = 96;
                break;
            case Pe32PlusMagic:
                certificateDirectoryOffset = 108;
                dataDirectoryOffset = 112;
                break;
            default:
                throw new InvalidDataException("The optional-header magic is unsupported.");
        }

        // Despite its name, dataDirectoryEnd is the start of directory entry 4; for PE32 it is 96
        // + 4 * 8 = 128, and the entry ends at 136.
        var dataDirectoryEnd = dataDirectoryOffset + (CertificateDirectoryIndex * DataDirectorySize);
        var certificateDirectoryEnd = dataDirectoryEnd + DataDirectorySize;
        // Both the count field and the full 8-byte certificate entry must lie inside the optional
        // header that was actually read.
        if (certificateDirectoryOffset > optionalHeader.Length - sizeof(uint) ||
            certificateDirectoryEnd > optionalHeader.Length)
        {
            throw new InvalidDataException("The optional header has no attribute certificate directory.");
        }

        var numberOfRvaAndSizes = BinaryPrimitives.ReadUInt32LittleEndian(
            optionalHeader.AsSpan(certificateDirectoryOffset));
        // The count must exceed 4 for entry index 4 to be declared, so a count of 4 or less is
        // rejected.
        if (numberOfRvaAndSizes <= CertificateDirectoryIndex)
        {
            throw new InvalidDataException("The attribute certificate directory is not declared.");
        }

        var directory = optionalHeader.AsSpan(dataDirectoryEnd, DataDirectorySize);
        var tableOffset = BinaryPrimitives.ReadUInt32LittleEndian(directory);
        var tableSize = BinaryPrimitives.ReadUInt32LittleEndian(directory[sizeof(uint)..]);
        // Absolute file position of the entry; for PE32 with the optional header at 0x98 this is
        // 0x98 + 128 = 0x118.
        var directoryFieldOffset = checked(optionalHeaderOffset + dataDirectoryEnd);
        var records = ReadRecords(stream, optionalHeaderEnd, tableOffset, tableSize);

        return new PeImageCertificateTable(
            stream.Length,
            directoryFieldOffset,
            tableOffset,
            tableSize,
            records);
    }

    internal static void Append(string path, ReadOnlySpan<byte> cms)
    {
        if (cms.IsEmpty || cms.Length > MaximumCmsSize)
        {
            throw new InvalidDataException("The Authenticode CMS record size is invalid.");
        }

        var image = Read(path);
        // For 1001 bytes of content this gives 1009, and Align8 raises it to 1016, leaving 7
        // padding bytes.
        var declaredLength = checked((uint)(CertificateHeaderSize + cms.Length));
        var alignedRecordLength = Align8(declaredLength);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        long appendOffset;
        uint newTableOffset;
        uint newTableSize;
        if (image.TableSize == 0)
        {
            // An unsigned image has offset and size zero, because ReadRecords rejects only one of
            // them being zero. The new table starts at the file length rounded up to 8, so 1001
            // becomes 1008.
            appendOffset = Align8(stream.Length);
            newTableOffset = checked((uint)appendOffset);
            newTableSize = alignedRecordLength;
        }
        else
        {
            // Read already required the existing table to end at the file length, so the new
            // record follows it directly and no gap is written.
            appendOffset = checked((long)image.TableOffset + image.TableSize);
            newTableOffset = image.TableOffset;
            newTableSize = checked(image.TableSize + alignedRecordLength);
        }

        stream.Position = stream.Length;
        // Writes 0 to 7 zero bytes to reach appendOffset; in the existing-table case the count is
        // zero.
        WriteZeros(stream, checked((int)(appendOffset - stream.Length)));

        Span<byte> recordHeader = stackalloc byte[CertificateHeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(recordHeader, declaredLength);
        BinaryPrimitives.WriteUInt16LittleEndian(recordHeader[4..], WinCertificateRevision2);
        BinaryPrimitives.WriteUInt16LittleEndian(recordHeader[6..], WinCertificateTypePkcsSignedData);
        stream.Write(recordHeader);
        stream.Write(cms);
        WriteZeros(stream, checked((int)(alignedRecordLength - declaredLength)));

        Span<byte> tableFields = stackalloc byte[DataDirectorySize];
        BinaryPrimitives.WriteUInt32LittleEndian(tableFields, newTableOffset);
        BinaryPrimitives.WriteUInt32LittleEndian(tableFields[4..], newTableSize);
        // The directory entry is only updated after the record and its padding have been written.
        stream.Position = image.DirectoryFieldOffset;
        stream.Write(tableFields);
        stream.Flush(true);
    }

    internal static void AlignUnsignedImageForAppend(string path)
    {
        var image = Read(path);
        if (image.TableSize != 0 || image.Records.Count != 0)
        {
            throw new InvalidDataException("Only an unsigned PE image can be aligned for signing.");
        }

        // For example, a 1001-byte image is extended with 7 zero bytes to 1008, and an already
        // aligned length returns without opening the file for writing.
        var alignedLength = Align8(image.FileLength);
        if (alignedLength == image.FileLength)
        {
            return;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        stream.Position = image.FileLength;
        WriteZeros(stream, checked((int)(alignedLength - image.FileLength)));
        stream.Flush(true);
    }

    private static IReadOnlyList<PeCertificateRecord> ReadRecords(
        FileStream stream,
        long optionalHeaderEnd,
        uint tableOffset,
        uint tableSize)
    {
        // Offset and size both zero is the only accepted way to express an unsigned image.
        if (tableOffset == 0 && tableSize == 0)
        {
            return Array.Empty<PeCertificateRecord>();
        }

        var tableEnd = checked((long)tableOffset + tableSize);
        // The table must be nonempty, start and end on 8-byte boundaries, lie after the optional
        // header, and end exactly at the end of the file.
        if (tableOffset == 0 || tableSize == 0 ||
            (tableOffset & (CertificateHeaderSize - 1)) != 0 ||
            (tableSize & (CertificateHeaderSize - 1)) != 0 ||
            tableOffset < optionalHeaderEnd ||
            tableEnd != stream.Length)
        {
            throw new InvalidDataException("The PE attribute certificate table bounds or alignment are invalid.");
        }

        var records = new List<PeCertificateRecord>();
        long cursor = tableOffset;
        Span<byte> header = stackalloc byte[CertificateHeaderSize];
        // Seven bytes suffice, because rounding up to 8 never adds more than 7 bytes of padding.
        Span<byte> padding = stackalloc byte[CertificateHeaderSize - 1];
        while (cursor < tableEnd)
        {
            ReadExactlyAt(stream, cursor, header);
            var declaredLength = BinaryPrimitives.ReadUInt32LittleEndian(header);
            var revision = BinaryPrimitives.ReadUInt16LittleEndian(header[4..]);
            var type = BinaryPrimitives.ReadUInt16LittleEndian(header[6..]);
            // The first test guarantees the subtraction in the second cannot wrap below zero.
            if (declaredLength < CertificateHeaderSize ||
                declaredLength - CertificateHeaderSize > MaximumCmsSize)
            {
                throw new InvalidDataException("A WIN_CERTIFICATE record length is invalid.");
            }

            var alignedLength = Align8(declaredLength);
            var nextCursor = checked(cursor + alignedLength);
            // Each record, including its padding, must fit inside the table, and only revision 2
            // records of the PKCS signed-data type are accepted.
            if (nextCursor > tableEnd ||
                revision != WinCertificateRevision2 ||
                type != WinCertificateTypePkcsSignedData)
            {
                throw new InvalidDataException("A WIN_CERTIFICATE record is malformed or unsupported.");
            }

            var content = new byte[declaredLength - CertificateHeaderSize];
            ReadExactlyAt(stream, cursor + CertificateHeaderSize, content);
            var alignmentPadding = checked((int)(alignedLength - declaredLength));
            if (alignmentPadding != 0)
            {
                ReadExactlyAt(stream, cursor + declaredLength, padding[..alignmentPadding]);
                if (padding[..alignmentPadding].IndexOfAnyExcept((byte)0) >= 0)
                {
                    throw new InvalidDataException("A WIN_CERTIFICATE record has nonzero alignment padding.");
                }
            }

            records.Add(new PeCertificateRecord(cursor, declaredLength, alignedLength, revision, type, content));
            cursor = nextCursor;
        }

        // Requires the walk to land exactly on the table end with at least one record read.
        if (cursor != tableEnd || records.Count == 0)
        {
            throw new InvalidDataException("The PE attribute certificate table does not contain complete records.");
        }

        return records.AsReadOnly();
    }

    private static uint Align8(uint value)
    {
        // Adding 7 and clearing the low three bits rounds up to a multiple of 8: 13 becomes 20 and
        // then 16, while 16 stays 16. Checked arithmetic throws rather than wrapping near the
        // type's maximum.
        return checked(value + 7U) & ~7U;
    }

    private static long Align8(long value)
    {
        return checked(value + 7L) & ~7L;
    }

    private static void ReadExactlyAt(FileStream stream, long offset, Span<byte> destination)
    {
        // The comparison subtracts from Length so a large offset cannot overflow, and a short file
        // is reported as InvalidDataException before any read.
        if (offset < 0 || offset > stream.Length - destination.Length)
        {
            throw new InvalidDataException("The PE structure extends past the end of the file.");
        }

        stream.Position = offset;
        stream.ReadExactly(destination);
    }

    private static void WriteZeros(Stream stream, int count)
    {
        // Writes the zeros in chunks of at most 8 bytes from one stack buffer, and a count of zero
        // or less writes nothing.
        Span<byte> zeros = stackalloc byte[CertificateHeaderSize];
        while (count > 0)
        {
            var length = Math.Min(count, zeros.Length);
            stream.Write(zeros[..length]);
            count -= length;
        }
    }
}
