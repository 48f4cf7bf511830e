using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Dorrovia.Tests
{
    /// <summary>Usn.Read against a journal file through the volume stand-in stubs/kernel32.so (LD_PRELOAD).</summary>
    public class UsnTests
    {
        /// <summary>A USN record of version 2 or 3 whose Usn field is usn, named name.</summary>
        static byte[] Record(int version, long usn, string name)
        {
            // Standard USN_RECORD_V2/V3 layout up to the file name. For version 2 it is
            // 4+4+16+8+8+16+4 = 60; for version 3, with 16-byte references, it is 76.
            int refSize = version == 2 ? 8 : 16, nameAt = 4 + 4 + 2 * refSize + 8 + 8 + 4 * 4 + 4;
            // Records are padded to 8 bytes. "first.txt" is 18 bytes, and 60+18 = 78 rounds up to
            // 80.
            byte[] text = Encoding.Unicode.GetBytes(name), record = new byte[(nameAt + text.Length + 7) / 8 * 8];
            BitConverter.GetBytes(record.Length).CopyTo(record, 0); BitConverter.GetBytes((ushort)version).CopyTo(record, 4);
            // Marker bytes for the file and parent references, shown in the CSV as 1100… and
            // 2200….
            record[8] = 0x11; record[8 + refSize] = 0x22;
            BitConverter.GetBytes(usn).CopyTo(record, 8 + 2 * refSize);
            BitConverter.GetBytes(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToFileTimeUtc()).CopyTo(record, 16 + 2 * refSize);
            BitConverter.GetBytes(0x100u).CopyTo(record, 24 + 2 * refSize); BitConverter.GetBytes(0x20u).CopyTo(record, 36 + 2 * refSize);
            BitConverter.GetBytes((ushort)text.Length).CopyTo(record, nameAt - 4); BitConverter.GetBytes((ushort)nameAt).CopyTo(record, nameAt - 2);
            text.CopyTo(record, nameAt);
            return record;
        }

        /// <summary>Writes the journal (id 0x1234, then the records, each given its offset as its USN unless it has one) and reads it.</summary>
        static string Read(string folder, params byte[][] records)
        {
            var journal = new List<byte>(BitConverter.GetBytes(0x1234L));
            foreach (byte[] record in records)
            {
                int usnAt = record[4] == 2 ? 24 : 40;
                // A USN of -1 means "use this record's offset after the 8-byte journal id". That
                // gives 0 for the first record and 80 for the second.
                if (BitConverter.ToInt64(record, usnAt) == -1) BitConverter.GetBytes((long)journal.Count - 8).CopyTo(record, usnAt);
                journal.AddRange(record);
            }
            File.WriteAllBytes(Path.Combine(folder, "journal"), journal.ToArray());
            return Usn.Read(Path.Combine(folder, "journal"), folder, CancellationToken.None);
        }

        [Fact]
        public void ReadWritesRecordsInRangeAndReportsUnsupportedOnes()
        {
            string folder = Program.NewFolder();
            // Version 4 is unsupported, so the reader skips it and counts it once.
            byte[] other = Record(2, 0, "future.txt"); other[4] = 4;
            // The name containing a comma must come out quoted. The record with USN 1<<40 lies
            // beyond the data's offsets and is not written, leaving a header and two rows.
            string answer = Read(folder, Record(2, -1, "first.txt"), Record(3, -1, "a,b.txt"), other, Record(2, 1L << 40, "beyond.txt"));
            Assert.Equal("USN sample has gaps: truncated=False, unsupported records=1, same journal=True. See journal-info.json.", answer);
            string[] rows = File.ReadAllLines(Path.Combine(folder, "usn-records.csv"));
            Assert.Equal(3, rows.Length);
            Assert.Equal("0,2026-01-02T03:04:05.0000000Z,2,1100000000000000,2200000000000000,0x00000100,0x00000020,first.txt", rows[1]);
            Assert.StartsWith("80,2026-01-02T03:04:05.0000000Z,3,11000000000000000000000000000000,", rows[2]);
            Assert.EndsWith(",\"a,b.txt\"", rows[2]);
            var info = Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "journal-info.json")));
            // 0x1234 is 4660, and it is written as a decimal string.
            Assert.Equal("4660", info["JournalId"]);
            Assert.Equal(2, info["RecordsWritten"]);
            Assert.Equal(1, info["UnsupportedOrTruncatedSkipped"]);
            Assert.True(File.Exists(Path.Combine(folder, "FORMAT.txt")));
        }

        [Fact]
        public void ARecordRunningPastTheDataIsRefused()
        {
            string folder = Program.NewFolder();
            // A length that claims 64 bytes more than exist makes the reader throw instead of
            // skipping the record.
            byte[] cut = Record(2, -1, "cut.txt"); BitConverter.GetBytes(cut.Length + 64).CopyTo(cut, 0);
            var error = Assert.Throws<IOException>(() => Read(folder, Record(2, -1, "whole.txt"), cut));
            Assert.Equal("Malformed USN record bounds.", error.Message);
        }
    }
}
