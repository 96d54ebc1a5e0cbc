// Part of the stand-in for DevExpress RichEdit (DevExpress cannot be had here): reads the text of a
// Word 97-2003 .doc. It parses the OLE compound file (header, DIFAT, FAT, mini FAT, directory), takes
// the "WordDocument" stream and the table stream the FIB names ("0Table"/"1Table"), reads the FIB's
// ccpText and fcClx/lcbClx, the piece table (PlcPcd) in the Clx, and each piece's characters
// (compressed: one cp1252 byte a character; otherwise UTF-16LE). Only the main text (the first
// ccpText characters) is kept; it is split into paragraphs on '\r' (and on cell marks, manual line
// breaks and page/section breaks); field instructions are dropped and field results kept.
// What it does not do: formatting, tables as tables, lists, pictures, headers, footers, footnotes,
// encrypted or obfuscated files, or Word 6/95 files (those throw InvalidDataException).
using System.Buffers.Binary;
using System.Text;

namespace DevExpress.XtraRichEdit;

internal static class DocTextReader
{
    private static readonly byte[] CfbSignature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    public static List<string> ReadParagraphs(byte[] file)
    {
        try
        {
            var compound = new CompoundFile(file);
            var wordDocument = compound.ReadStream("WordDocument")
                ?? throw new InvalidDataException("The compound file has no WordDocument stream (not a Word document).");
            return ReadText(compound, wordDocument);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
        {
            throw new InvalidDataException("The .doc file is damaged.", ex);
        }
    }

    private static List<string> ReadText(CompoundFile compound, byte[] word)
    {
        if (word.Length < 0x22 || U16(word, 0) != 0xA5EC)
            throw new InvalidDataException("The WordDocument stream does not start with a Word FIB.");
        var nFib = U16(word, 2);
        if (nFib < 0x00C0)
            throw new InvalidDataException("Word 6/95 and older .doc files are not supported.");
        var flags = U16(word, 0x0A);
        if ((flags & 0x0100) != 0 || (flags & 0x8000) != 0)
            throw new InvalidDataException("The .doc file is encrypted or obfuscated.");
        var tableName = (flags & 0x0200) != 0 ? "1Table" : "0Table";

        // FibBase (32 bytes), then csw + fibRgW, cslw + fibRgLw, cbRgFcLcb + fibRgFcLcbBlob.
        var offset = 32;
        var csw = U16(word, offset);
        offset += 2 + csw * 2;
        var cslw = U16(word, offset);
        var fibRgLw = offset + 2;
        offset = fibRgLw + cslw * 4;
        var cbRgFcLcb = U16(word, offset);
        var fcLcbBlob = offset + 2;
        if (cslw < 4 || cbRgFcLcb < 67)
            throw new InvalidDataException("The FIB is too short.");

        var ccpText = (int)U32(word, fibRgLw + 12);
        var fcClx = U32(word, fcLcbBlob + 66 * 4);
        var lcbClx = U32(word, fcLcbBlob + 67 * 4);

        var table = compound.ReadStream(tableName)
            ?? throw new InvalidDataException($"The .doc file has no {tableName} stream.");
        if (lcbClx == 0 || fcClx + (long)lcbClx > table.Length)
            throw new InvalidDataException("The piece table lies outside the table stream.");

        var text = ReadPieces(word, table, (int)fcClx, (int)lcbClx, ccpText);
        return SplitParagraphs(text);
    }

    /// <summary>Reads the Clx: skips the Prc entries (clxt 1) and reads the PlcPcd (clxt 2).</summary>
    private static string ReadPieces(byte[] word, byte[] table, int fcClx, int lcbClx, int ccpText)
    {
        var position = fcClx;
        var end = fcClx + lcbClx;
        while (position < end && table[position] == 0x01)
            position += 3 + U16(table, position + 1);
        if (position >= end || table[position] != 0x02)
            throw new InvalidDataException("The Clx holds no piece table.");

        var lcb = (int)U32(table, position + 1);
        var plc = position + 5;
        var count = (lcb - 4) / 12;
        if (count <= 0 || plc + lcb > table.Length)
            throw new InvalidDataException("The piece table is empty or truncated.");

        var cp1252 = RtfTextReader.GetEncoding(1252);
        var sb = new StringBuilder();
        for (var i = 0; i < count && sb.Length < ccpText; i++)
        {
            var cpStart = (int)U32(table, plc + i * 4);
            var cpEnd = (int)U32(table, plc + (i + 1) * 4);
            var length = Math.Min(cpEnd - cpStart, ccpText - sb.Length);
            if (length <= 0)
                continue;

            var pcd = plc + (count + 1) * 4 + i * 8;
            var fc = U32(table, pcd + 2);
            var compressed = (fc & 0x40000000) != 0;
            if (compressed)
            {
                var start = (int)((fc & 0x3FFFFFFF) / 2);
                sb.Append(cp1252.GetString(word, start, length));
            }
            else
            {
                var start = (int)(fc & 0x3FFFFFFF);
                sb.Append(Encoding.Unicode.GetString(word, start, length * 2));
            }
        }

        return sb.ToString();
    }

    /// <summary>Splits on paragraph marks, keeping field results and dropping field codes and
    /// object anchors.</summary>
    private static List<string> SplitParagraphs(string text)
    {
        var paragraphs = new List<string>();
        var current = new StringBuilder();
        // One entry per open field: true while its instruction (before the separator) is being read.
        var fields = new Stack<bool>();
        var previous = '\0';

        foreach (var c in text)
        {
            switch (c)
            {
                case '\u0013':
                    fields.Push(true);
                    break;
                case '\u0014':
                    if (fields.Count > 0) { fields.Pop(); fields.Push(false); }
                    break;
                case '\u0015':
                    if (fields.Count > 0) fields.Pop();
                    break;
                default:
                    if (fields.Contains(true))
                        break;
                    switch (c)
                    {
                        case '\r' or '\u000B' or '\u000C':
                            paragraphs.Add(current.ToString());
                            current.Clear();
                            break;
                        case '\u0007':
                            // A cell mark ends the cell's paragraph; the row mark after it adds nothing.
                            if (previous != '\u0007')
                            {
                                paragraphs.Add(current.ToString());
                                current.Clear();
                            }
                            break;
                        case '\t':
                            current.Append('\t');
                            break;
                        case '\u001E':
                            current.Append('\u2011');
                            break;
                        case '\u00A0':
                            current.Append('\u00A0');
                            break;
                        default:
                            if (c >= ' ')
                                current.Append(c);
                            break;
                    }
                    break;
            }

            previous = c;
        }

        if (current.Length > 0)
            paragraphs.Add(current.ToString());
        return paragraphs;
    }

    private static ushort U16(byte[] data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset, 2));

    private static uint U32(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));

    /// <summary>Just enough of an OLE compound file reader to get streams by name.</summary>
    private sealed class CompoundFile
    {
        private const uint EndOfChain = 0xFFFFFFFE;
        private const uint FreeSector = 0xFFFFFFFF;

        private readonly byte[] _data;
        private readonly int _sectorSize;
        private readonly int _miniSectorSize;
        private readonly uint _miniStreamCutoff;
        private readonly uint[] _fat;
        private readonly uint[] _miniFat;
        private readonly List<(string Name, int Type, uint Start, long Size)> _entries = [];
        private readonly byte[] _miniStream;

        public CompoundFile(byte[] data)
        {
            if (data.Length < 512 || !data.AsSpan(0, 8).SequenceEqual(CfbSignature))
                throw new InvalidDataException("The input is not an OLE compound file.");
            _data = data;
            _sectorSize = 1 << U16(data, 0x1E);
            _miniSectorSize = 1 << U16(data, 0x20);
            if (_sectorSize is not (512 or 4096) || _miniSectorSize != 64)
                throw new InvalidDataException("The compound file header is invalid.");
            var fatSectors = U32(data, 0x2C);
            var firstDirectorySector = U32(data, 0x30);
            _miniStreamCutoff = U32(data, 0x38);
            var firstMiniFatSector = U32(data, 0x3C);
            var firstDifatSector = U32(data, 0x44);

            // DIFAT: 109 entries in the header, then chained DIFAT sectors.
            var fatSectorIds = new List<uint>();
            for (var i = 0; i < 109 && fatSectorIds.Count < fatSectors; i++)
                fatSectorIds.Add(U32(data, 0x4C + i * 4));
            var difat = firstDifatSector;
            var guard = 0;
            while (fatSectorIds.Count < fatSectors && difat < EndOfChain - 3 && guard++ < SectorCount)
            {
                var offset = SectorOffset(difat);
                var perSector = _sectorSize / 4 - 1;
                for (var i = 0; i < perSector && fatSectorIds.Count < fatSectors; i++)
                    fatSectorIds.Add(U32(data, offset + i * 4));
                difat = U32(data, offset + perSector * 4);
            }

            _fat = new uint[fatSectorIds.Count * (_sectorSize / 4)];
            for (var s = 0; s < fatSectorIds.Count; s++)
            {
                var offset = SectorOffset(fatSectorIds[s]);
                for (var i = 0; i < _sectorSize / 4; i++)
                    _fat[s * (_sectorSize / 4) + i] = U32(data, offset + i * 4);
            }

            var directory = ReadChain(firstDirectorySector, long.MaxValue);
            for (var offset = 0; offset + 128 <= directory.Length; offset += 128)
            {
                var nameLength = U16(directory, offset + 64);
                var type = directory[offset + 66];
                if (type == 0 || nameLength < 2 || nameLength > 64)
                    continue;
                var name = Encoding.Unicode.GetString(directory, offset, nameLength - 2);
                var start = U32(directory, offset + 116);
                var size = _sectorSize == 512
                    ? U32(directory, offset + 120)
                    : (long)BinaryPrimitives.ReadUInt64LittleEndian(directory.AsSpan(offset + 120, 8));
                _entries.Add((name, type, start, size));
            }

            var root = _entries.FirstOrDefault(e => e.Type == 5);
            _miniStream = root.Name is null ? [] : ReadChain(root.Start, root.Size);
            var miniFatBytes = firstMiniFatSector < EndOfChain - 3 ? ReadChain(firstMiniFatSector, long.MaxValue) : [];
            _miniFat = new uint[miniFatBytes.Length / 4];
            for (var i = 0; i < _miniFat.Length; i++)
                _miniFat[i] = U32(miniFatBytes, i * 4);
        }

        private int SectorCount => _data.Length / _sectorSize;

        private int SectorOffset(uint sector)
        {
            var offset = ((long)sector + 1) * _sectorSize;
            if (offset + _sectorSize > _data.Length)
                throw new InvalidDataException("A compound file sector lies outside the file.");
            return (int)offset;
        }

        /// <summary>The stream of that name (a stream entry, type 2), or null.</summary>
        public byte[]? ReadStream(string name)
        {
            var entry = _entries.FirstOrDefault(e => e.Type == 2 && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            if (entry.Name is null)
                return null;
            return entry.Size < _miniStreamCutoff
                ? ReadMiniChain(entry.Start, entry.Size)
                : ReadChain(entry.Start, entry.Size);
        }

        private byte[] ReadChain(uint start, long size)
        {
            using var output = new MemoryStream();
            var sector = start;
            var steps = 0;
            while (sector != EndOfChain && sector != FreeSector && output.Length < size)
            {
                if (sector >= _fat.Length || steps++ > _fat.Length)
                    throw new InvalidDataException("The compound file's sector chain is broken.");
                output.Write(_data, SectorOffset(sector), _sectorSize);
                sector = _fat[sector];
            }

            var bytes = output.ToArray();
            return size < bytes.Length ? bytes[..(int)size] : bytes;
        }

        private byte[] ReadMiniChain(uint start, long size)
        {
            var output = new byte[size];
            var written = 0;
            var sector = start;
            var steps = 0;
            while (written < size)
            {
                if (sector >= _miniFat.Length || steps++ > _miniFat.Length)
                    throw new InvalidDataException("The compound file's mini sector chain is broken.");
                var offset = (int)sector * _miniSectorSize;
                var count = (int)Math.Min(_miniSectorSize, size - written);
                if (offset + count > _miniStream.Length)
                    throw new InvalidDataException("A mini sector lies outside the mini stream.");
                Buffer.BlockCopy(_miniStream, offset, output, written, count);
                written += count;
                sector = _miniFat[sector];
            }

            return output;
        }
    }
}
