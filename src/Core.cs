/*
 * Samples the recent part of an NTFS change journal into CSV, raw-buffer and JSON files. It also
 * defines the plain data types for collection modules, run settings, per-file metadata and
 * per-module outcomes. Usn.Read opens the volume, queries the journal bounds, then reads buffers
 * repeatedly from a computed start USN. Every buffer is written verbatim, and version 2 and 3
 * records are parsed into CSV until the loop reaches the starting next USN, hits a limit or stops
 * advancing. A second journal query afterwards checks that the journal identifier did not change,
 * and the returned summary reports any gap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Dorrovia
{
    /// <summary>
    /// Wraps device I/O control calls on a volume handle; every failing call surfaces as a
    /// Win32Exception carrying the last error code.
    /// </summary>
    public static class Usn
    {
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);
        /// <summary>
        /// Passes a zero input size when input is null, so query calls need no input buffer; the
        /// returned byte count tells callers how much of output is valid.
        /// </summary>
        static void Call(SafeFileHandle handle, uint code, byte[] input, byte[] output, out int returned)
        {
            if(!DeviceIoControl(handle, code, input, input==null?0:input.Length, output, output.Length, out returned, IntPtr.Zero)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        /// <summary>
        /// Returns a one-line summary and writes its files into folder; the CSV and FORMAT.txt are
        /// overwritten, while the binary file must not already exist. Cancellation is checked once
        /// per buffer read.
        /// </summary>
        public static string Read(string volume, string folder, CancellationToken cancel)
        {
            // The check runs before the volume is opened, so a non-administrator gets an
            // IOException and no output files are created.
            if(!Shared.Admin()) throw new IOException("USN collection requires administrator access. No journal settings were changed.");
            const int maxRecords=100000;
            using (SafeFileHandle h=CreateFile(@"\\.\" + volume, 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if(h.IsInvalid) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                byte[] q=new byte[128]; int r;
                Call(h, 0x000900F4, null, q, out r); // FSCTL_QUERY_USN_JOURNAL
                // The query result is read at fixed offsets up to 32 bytes, and a reply under 56
                // bytes is refused before any of it is used.
                if(r<56) throw new IOException("Unsupported journal metadata.");
                // The identifier pins each read to this journal and is compared against a second
                // query after reading; last is the next USN at the start, which bounds both the
                // loop and the CSV filter.
                ulong journalId=BitConverter.ToUInt64(q,0); long first=BitConverter.ToInt64(q,8), last=BitConverter.ToInt64(q,16), oldest=BitConverter.ToInt64(q,24);
                const long maxAddressWindow=32L*1024L*1024L; // bounded sample of the recent journal address range
                // Start is the newest of the first USN, the lowest valid USN and last minus the 32
                // MiB window. With first and oldest at 0 and last at 50,000,000, start is
                // 50,000,000 − 33,554,432 = 16,445,568; with last at 10,000,000 the window goes
                // negative and start stays 0.
                long start=Math.Max(Math.Max(first, oldest), last-maxAddressWindow), next=start; int records=0, unsupported=0; bool truncated=false; string acquiredStart=Shared.Utc();
                var timer=Stopwatch.StartNew();
                using (var csv=new StreamWriter(Path.Combine(folder,"usn-records.csv"),false,new UTF8Encoding(false)))
                using (var bin=new BinaryWriter(new FileStream(Path.Combine(folder,"usn-api-buffers.bin"),FileMode.CreateNew,FileAccess.Write)))
                {
                    csv.WriteLine("USN,TimestampUtc,MajorVersion,FileReferenceHex,ParentReferenceHex,ReasonHex,FileAttributesHex,Name");
                    while(next<last)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Limits are checked before each read, so a slow read can carry the run
                        // past 60 seconds by one buffer.
                        if(records>=maxRecords || timer.Elapsed.TotalSeconds>60) { truncated=true; break; }
                        // The 40-byte request holds the start USN at offset 0, an all-bits value
                        // at offset 8 and the journal identifier at offset 32; every other byte
                        // stays zero.
                        byte[] input=new byte[40]; Array.Copy(BitConverter.GetBytes(next),0,input,0,8); Array.Copy(BitConverter.GetBytes(uint.MaxValue),0,input,8,4); Array.Copy(BitConverter.GetBytes(journalId),0,input,32,8);
                        // Each reply is at most 64 KiB, and its first 8 bytes are the USN to
                        // continue from, so a reply shorter than that is rejected.
                        byte[] output=new byte[1<<16]; Call(h,0x000900BB,input,output,out r); if(r<8) throw new IOException("Invalid USN API buffer.");
                        long newNext=BitConverter.ToInt64(output,0);
                        // Writing the length before the exact bytes lets the binary file be split
                        // back into buffers, including records that the CSV later filters out or
                        // skips.
                        bin.Write(r); bin.Write(output,0,r);
                        // Requiring 8 bytes left ensures the length and version fields can be read
                        // before the record is used.
                        for(int off=8; off+8<=r;)
                        {
                            int len=BitConverter.ToInt32(output,off); ushort version=BitConverter.ToUInt16(output,off+4);
                            // Rejecting lengths below 8 also guarantees that off advances on each
                            // pass, so a zero length cannot stall the loop.
                            if(len<8 || off+len>r) throw new IOException("Malformed USN record bounds.");
                            // Version 3 records use 16-byte file references, which shifts every
                            // later field by 16 bytes compared with version 2. Any other version
                            // gets the version 3 offsets but fails the check below.
                            int usnAt=version==2?24:40, nameLenAt=version==2?56:72, nameOffAt=version==2?58:74, refSize=version==2?8:16;
                            // A record too short to hold its name length and offset fields, or of
                            // another version, is counted as unsupported and skipped, though it
                            // stays in the raw buffer.
                            if((version==2 && len>=60) || (version==3 && len>=76))
                            {
                                long usn=BitConverter.ToInt64(output,off+usnAt); ushort n=BitConverter.ToUInt16(output,off+nameLenAt), no=BitConverter.ToUInt16(output,off+nameOffAt);
                                // The name must end inside the record and have an even byte count,
                                // because it is decoded as UTF-16.
                                if(no+n>len || n%2!=0) throw new IOException("Malformed USN filename.");
                                // Buffers can return records at or past the starting next USN;
                                // those are left out of the CSV so it matches the start snapshot.
                                if(usn>=start && usn<last) {
                                    // An out-of-range file time leaves the timestamp column empty
                                    // instead of aborting the sample.
                                    string ts=""; try{ts=DateTime.FromFileTimeUtc(BitConverter.ToInt64(output,off+usnAt+8)).ToString("o");}catch(ArgumentOutOfRangeException){}
                                    // Reference bytes are hex-dumped in stored order, so the CSV
                                    // keeps them as little-endian bytes rather than numbers.
                                    string fileRefHex=BitConverter.ToString(output,off+8,refSize).Replace("-",""), parentRefHex=BitConverter.ToString(output,off+8+refSize,refSize).Replace("-","");
                                    string fileName=Encoding.Unicode.GetString(output,off+no,n);
                                    csv.WriteLine(string.Join(",", Shared.Csv(usn), Shared.Csv(ts), Shared.Csv(version), Shared.Csv(fileRefHex), Shared.Csv(parentRefHex), Shared.Csv("0x"+BitConverter.ToUInt32(output,off+usnAt+16).ToString("X8")), Shared.Csv("0x"+BitConverter.ToUInt32(output,off+usnAt+28).ToString("X8")), Shared.Csv(fileName)));
                                    records++;
                                    // Hitting the cap here ends the record loop; the outer loop
                                    // still updates next and then exits because truncated is set.
                                    if(records>=maxRecords) { truncated=true; break; }
                                }
                            } else unsupported++;
                            off+=len;
                        }
                        // Stopping when the continuation USN does not advance prevents an endless
                        // loop on an empty or repeated buffer.
                        if(newNext<=next) break; next=newNext;
                        if(truncated) break;
                    }
                }
                byte[] end=new byte[128]; Call(h,0x000900F4,null,end,out r); // FSCTL_QUERY_USN_JOURNAL
                // A different identifier after reading means the journal was replaced during
                // collection, so the records may not form one sequence.
                bool sameJournal=BitConverter.ToUInt64(end,0)==journalId;
                Shared.WriteJson(Path.Combine(folder,"journal-info.json"), new { Volume=volume, JournalId=journalId.ToString(), FirstUsn=first, LowestValidUsn=oldest, NextUsn=last, RequestedStartUsn=start, FinalNextUsn=next, RecordsWritten=records, UnsupportedOrTruncatedSkipped=unsupported, Truncated=truncated, JournalIdStableDuringRead=sameJournal, AcquisitionStartedUtc=acquiredStart, AcquisitionFinishedUtc=Shared.Utc(), Boundaries="Recent 32 MiB of journal address range at start, up to 100000 records / 60 seconds; V2 and V3 only." });
                File.WriteAllText(Path.Combine(folder,"FORMAT.txt"), "usn-records.csv is a logical USN sample, not a complete $J stream. File-reference hex fields contain raw little-endian bytes. Parent references are not resolved to full paths. usn-api-buffers.bin consists of repeated little-endian Int32 lengths followed by the exact FSCTL_READ_USN_JOURNAL API buffer; each buffer begins with its Int64 next USN. Buffers can contain records beyond the start snapshot; CSV filters them to the selected range. Unsupported versions are retained in the raw buffers and counted. This container is not a raw $J input for MFTECmd. Validate gaps and journal-info.json before interpreting absence. Microsoft documentation: https://learn.microsoft.com/windows/win32/api/winioctl/ni-winioctl-fsctl_read_usn_journal");
                // Any truncation, unsupported record or journal change yields the gap message;
                // only a run with none of them reports completion.
                return truncated||unsupported>0||!sameJournal?"USN sample has gaps: truncated="+truncated+", unsupported records="+unsupported+", same journal="+sameJournal+". See journal-info.json.":"Complete within the selected sample window.";
            }
        }
    }
    /// <summary>One selectable collection module.</summary>
    public sealed class Module
    {
        public string Id;
        public string Name;
        public string Contents;
        public string Access;
        public string Note;
        /// <summary>
        /// Default holds the value passed as selected, and only the first three entries in All pass
        /// true.
        /// </summary>
        public bool Default;
        /// <summary>
        /// selected defaults to false, so a module created without it is not preselected.
        /// </summary>
        public Module(string id, string name, string contents, string access, string note, bool selected=false) { Id=id; Name=name; Contents=contents; Access=access; Note=note; Default=selected; }
        /// <summary>Ordered module definitions.</summary>
        public static readonly Module[] All = new Module[] {
            new Module("context", "System & clock", "Windows build, UTC/local time, timezone, volumes", "Standard", "Records the starting context and the collector process. Includes computer and account names.", true),
            new Module("processes", "Running processes", "PID, parent PID, paths and command lines", "Standard / admin helps", "A live snapshot, not historical execution. Command lines can include private parameters; review before sharing.", true),
            new Module("network", "Network snapshot", "Connections, DNS cache, IP configuration", "Standard", "Captures current endpoints and cached domain lookups. It does not capture packets or message contents.", true),
            new Module("prefetch", "Windows Prefetch", "Raw .pf files and source metadata", "Usually administrator", "Copies accessible Prefetch files. Missing records do not prove a program never ran."),
            new Module("pca", "Compatibility records", "PCA text/database files", "Usually administrator", "Collects accessible PCA records under Windows/appcompat/pca. Formats vary with Windows version."),
            new Module("events", "Event logs · last 7 days", "System, Application, Defender, Sysmon, tasks", "Admin for some channels", "Exports native EVTX using a seven-day UTC time filter. Missing, disabled or denied channels are reported individually."),
            new Module("security", "Security log · last 7 days", "Native EVTX audit log export", "Administrator", "May include account and process details. Only existing audit events are exported; auditing is not enabled or changed."),
            new Module("registry", "Registry activity keys", "UserAssist, RecentDocs, RunMRU, ShellBags, BAM", "Standard / admin helps", "Exports selected keys as .reg files. These logical exports do not retain registry key LastWrite timestamps or replace full hive acquisition."),
            new Module("shortcuts", "Shortcuts & Jump Lists", "Current user .lnk and Jump List files", "Current user", "Copies current-user recent-item metadata. Linked documents and their contents are not collected."),
            new Module("recycle", "Recycle Bin metadata", "Current user $I records on system volume", "Current user", "Collects $I metadata only. Recycled file contents ($R) and other users' bins are excluded."),
            new Module("persistence", "Startup configuration", "Services, scheduled tasks, Run keys", "Standard / admin helps", "Collects definitions and configuration, not proof that their actions ran."),
            new Module("powershell", "PowerShell activity", "Current-user history and Operational EVTX", "Current user / admin helps", "Optional. Command history and script events can contain sensitive commands or parameters."),
            new Module("amcache", "Amcache · accessible files", "Amcache.hve and its companion logs", "Administrator; may be locked", "Best-effort file copies. Locked files are reported; this tool does not unlock hives or create a shadow copy."),
            new Module("srum", "SRUM · accessible files", "SRUDB.dat and companion ESE files", "Administrator; usually locked", "Best-effort live copies, not a transactionally consistent database snapshot. Use a specialist acquisition tool for locked or consistent acquisition."),
            new Module("usn", "USN Journal · recent sample", "System NTFS volume, V2/V3 records to CSV", "Administrator", "Reads the last 32 MiB of journal address range at collection start; maximum 100,000 records and 60 seconds. Saves journal boundaries and marks any truncation. Does not collect the MFT or a disk image."),
            new Module("game", "Selected game folder", "Log files and JAR/DLL/EXE hash inventory", "Read access to chosen folder", "Choose the actual game instance folder. Copies .log files up to 20 MiB each and hashes executable/mod files up to 100 MiB. Maximum 2,000 files / 8 directory levels. Does not copy saves, messages or credentials.")
        };
    }
    /// <summary>Collection parameters.</summary>
    public class CollectionConfig
    {
        public string CaseId;
        public string Examiner;
        public string Output;
        public string GameFolder;
        public string[] Modules;
        public bool Zip;
        public CollectionConfig() { }
    }
    /// <summary>Per-file metadata.</summary>
    public class FileRecord
    {
        public string source;
        public string output;
        public string sha256;
        public string createdUtc;
        public string lastWriteUtc;
        public string collectedUtc;
        public string status;
        public string note;
        /// <summary>
        /// bytes is a long, so sizes beyond 2 GiB fit.
        /// </summary>
        public long bytes;
        public FileRecord() { }
    }
    /// <summary>Outcome record for one module execution.</summary>
    public class StepRecord
    {
        public string module;
        public string status;
        public string detail;
        /// <summary>
        /// Start and end times are held as strings rather than DateTime values.
        /// </summary>
        public string startedUtc;
        public string endedUtc;
        public StepRecord() { }
    }
}
