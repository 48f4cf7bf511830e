/*
 * Collects a live triage case from the local Windows machine into a new case folder, then writes a
 * manifest, an HTML report, a README, a checksum list and an optional ZIP. Collect checks the
 * module list, creates Root and passes each module id to Execute. Execute sends each module to
 * helpers that run system tools (Command, Reg, Event), save WMI rows (Query), copy files (Copy,
 * CopyDirectory) or walk a game folder (Game). The helpers share the copy counters, the Files list
 * and the moduleIssues flag, which Note sets so that Collect can mark a step as having gaps. Root
 * must be set before any helper runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace Dorrovia {
public sealed class Collector {
    /// <summary>
    /// Overall copy budget of 2,147,483,648 bytes (2 GiB), shared by every Copy call across all
    /// modules and checked both before and during each copy.
    /// </summary>
    const long Budget = 2147483648L;
    readonly CollectionConfig config; readonly CancellationToken cancel; readonly Action<string> log; readonly Action<int> progress;
    /// <summary>
    /// considered counts every Copy call toward the 5,000-file limit, whether or not the copy
    /// succeeds. gameConsidered counts files seen by the game walk separately. Collect resets
    /// moduleIssues before each module. Once sealedCase is set, Emit stops writing to
    /// collection.log.
    /// </summary>
    public string Root; long copiedBytes; int considered, gameConsidered; bool moduleIssues; bool sealedCase;
    /// <summary>
    /// Every line reaches the log callback. The collection.log file is appended only after Root
    /// exists and before sealing, so lines emitted after Shared.WriteSums do not change a file
    /// whose hash has already been recorded.
    /// </summary>
    void Emit(string text) { log(text); if(Root != null && !sealedCase) File.AppendAllText(Path.Combine(Root,"collection.log"), Shared.Utc()+"  "+text+Environment.NewLine); }
    public readonly List<FileRecord> Files = new List<FileRecord>();
    public readonly List<StepRecord> Steps = new List<StepRecord>();
    public Collector(CollectionConfig c,CancellationToken t,Action<string> l,Action<int> p){config=c;cancel=t;log=l;progress=p;}
    /// <summary>
    /// Any module-level gap goes through here, so the current step ends as "completed-with-gaps"
    /// rather than "completed".
    /// </summary>
    void Note(string text){moduleIssues=true;Emit(text);}
    /// <summary>
    /// Builds the module folder path under Root through Shared.Under and creates it. Calling this
    /// again for an existing folder is harmless.
    /// </summary>
    string Folder(string name){ string p=Shared.Under(Root,name); Directory.CreateDirectory(p); return p; }
    /// <summary>
    /// Runs the executable from the Windows System folder rather than by a PATH lookup, with stdout
    /// going to folder/name and stderr to name.stderr.txt. A non-zero exit code only records a gap.
    /// The output path is still returned and the module carries on.
    /// </summary>
    string Command(string folder,string name,string exe,params string[] args){cancel.ThrowIfCancellationRequested();string o=Path.Combine(folder,name),e=o+".stderr.txt";int c=Shared.Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),exe),args,o,e,60,cancel);if(c!=0)Note(name+": command exit "+c+"; see stderr.");return o;}
    /// <summary>
    /// Saves each WMI row as a map from property name to its invariant-culture string, keeping null
    /// values as null. Returns true on success. Cancellation is rethrown. Any other failure writes
    /// file.error.json with the query text and the message, records a gap and returns false; the
    /// processes module relies on that false to switch to its fallback.
    /// </summary>
    bool Query(string folder,string file,string wql) {
        try { cancel.ThrowIfCancellationRequested(); var rows=new List<Dictionary<string,object>>(); using(var q=new ManagementObjectSearcher(wql)){q.Options.Timeout=TimeSpan.FromSeconds(20); foreach(ManagementObject o in q.Get()){cancel.ThrowIfCancellationRequested();using(o){var d=new Dictionary<string,object>();foreach(PropertyData p in o.Properties)d[p.Name]=p.Value==null?null:Convert.ToString(p.Value,System.Globalization.CultureInfo.InvariantCulture);rows.Add(d);}}} Shared.WriteJson(Path.Combine(folder,file),rows); return true; }
        catch(OperationCanceledException){throw;} catch(Exception x){Shared.WriteJson(Path.Combine(folder,file+".error.json"),new {query=wql,error=x.Message,at=Shared.Utc()});Note("WMI source unavailable: "+file+" — "+x.Message);return false;}
    }
    /// <summary>
    /// The default maxBytes is 100 MiB per file. Example: with 2,100,000,000 bytes already copied,
    /// a 50,000,000-byte file totals 2,150,000,000, which is over Budget, so it is refused before
    /// it is opened.
    /// </summary>
    public void Copy(string source,string relative,long maxBytes=100L*1024*1024) {
        // The record is added with status "failed" before anything is tried, so every refused or
        // failed attempt still appears in the manifest with its note.
        cancel.ThrowIfCancellationRequested();var rec=new FileRecord{source=source,output=relative,collectedUtc=Shared.Utc(),status="failed"};Files.Add(rec);
        // Sizes are checked again while reading because the source can grow after its length is
        // taken. The source is opened with ReadWrite and Delete sharing so files held open by
        // other processes can still be read. CreateNew refuses to overwrite an existing output.
        // The source's write time is copied onto the output, and the length and write time are
        // compared again afterwards to detect a change during the copy.
        try{ if(++considered>5000)throw new IOException("5,000-file collection limit reached.");var i=new FileInfo(source); if((i.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse point skipped."); long n=i.Length;var before=i.LastWriteTimeUtc;rec.createdUtc=i.CreationTimeUtc.ToString("o");rec.lastWriteUtc=before.ToString("o");if(n>maxBytes||copiedBytes+n>Budget)throw new IOException("File or overall size limit reached.");string o=Shared.Under(Root,relative);Directory.CreateDirectory(Path.GetDirectoryName(o));using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))using(var output=new FileStream(o,FileMode.CreateNew,FileAccess.Write)){byte[]b=new byte[65536];int c;long total=0; while((c=input.Read(b,0,b.Length))>0){cancel.ThrowIfCancellationRequested();total+=c;copiedBytes+=c;if(total>maxBytes||copiedBytes>Budget)throw new IOException("File grew beyond the collection limit; output is partial.");output.Write(b,0,c);}}File.SetLastWriteTimeUtc(o,before);rec.bytes=new FileInfo(o).Length;rec.sha256=Shared.Hash(o);i.Refresh();rec.status=i.Length==n&&i.LastWriteTimeUtc==before?"copied":"changed-during-copy";if(rec.status!="copied")Note("Source changed while copying: "+source);}
        catch(OperationCanceledException){rec.status="cancelled-partial";throw;} catch(Exception x){rec.note=x.Message;Note("Skipped or partial: "+source+" — "+x.Message);}
    }
    /// <summary>
    /// Copies only the files directly inside source that pass include, each to relative/name. A
    /// missing folder, a reparse-point folder or the 5,000-file limit is noted as a gap and ends
    /// the copy early.
    /// </summary>
    void CopyDirectory(string source,string relative,Func<string,bool> include,int depth=0){cancel.ThrowIfCancellationRequested();if(!Directory.Exists(source)){Note("Source folder unavailable: "+source);return;}if(depth>8){Note("Directory-depth limit reached: "+source);return;}if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0){Note("Reparse-point directory skipped: "+source);return;}foreach(string f in Directory.EnumerateFiles(source)){cancel.ThrowIfCancellationRequested();if(considered>=5000){Note("File limit reached.");return;}if(include(f))Copy(f,relative+"/"+Path.GetFileName(f));}}
    /// <summary>
    /// Exports the key with reg.exe to name.reg, where /y overwrites an existing file. The tool's
    /// console output goes to name.command.txt.
    /// </summary>
    void Reg(string folder,string name,string key) => Command(folder,name+".command.txt","reg.exe","export",key,Path.Combine(folder,name+".reg"),"/y");
    /// <summary>
    /// Exports the channel to a file named with SafeName, keeping only events whose TimeCreated is
    /// within 604,800,000 ms (seven days) of now. /ow:true overwrites an existing export.
    /// </summary>
    void Event(string folder,string channel) { string name=Shared.SafeName(channel); Command(folder,name+".command.txt","wevtutil.exe","epl",channel,Path.Combine(folder,name+".evtx"),"/q:*[System[TimeCreated[timediff(@SystemTime) <= 604800000]]]","/ow:true"); }
    /// <summary>
    /// Walks the game folder recursively and adds entries to one inventory list for the whole tree.
    /// Each level adds one to depth and extends the relative output path.
    /// </summary>
    void Game(string source,string relative,int depth,List<object> inventory) {
        // These checks run on entry for each folder, so a folder at depth 9 or reached after 2,000
        // files is noted and left unread, and a linked folder is never followed.
        cancel.ThrowIfCancellationRequested(); if(depth>8||gameConsidered>=2000){Note("Game folder depth/file limit reached.");return;} if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0){Note("Linked game folder skipped: "+source);return;}
        // The game walk keeps its own count toward the limit of 2,000, so earlier modules do not
        // use it up; Copy counts each .log file toward the overall limit only. Binaries are hashed in
        // place, not copied, and their length and timestamp are compared again after hashing so
        // that a file modified mid-hash is reported with stable=false.
        foreach(string f in Directory.EnumerateFiles(source)){cancel.ThrowIfCancellationRequested(); if(++gameConsidered>2000){Note("Game folder file limit reached.");return;} string ext=Path.GetExtension(f).ToLowerInvariant();var info=new FileInfo(f);if((info.Attributes&FileAttributes.ReparsePoint)!=0)continue; if(ext==".log")Copy(f,relative+"/"+info.Name,20L*1024*1024); if(ext==".jar"||ext==".dll"||ext==".exe"){ if(info.Length>100L*1024*1024)Note("Large binary not hashed: "+f);else{try{string at=info.LastWriteTimeUtc.ToString("o");long len=info.Length;string hash=Shared.Hash(f);info.Refresh();inventory.Add(new {path=f,sha256=hash,bytes=len,lastWriteUtc=at,stable=info.Length==len&&info.LastWriteTimeUtc.ToString("o")==at});}catch(Exception x){Note("Hash unavailable: "+f+" — "+x.Message);}}}}
        // Subfolders whose names match the listed ones, ignoring case, are not walked. Errors are
        // caught per subfolder so one unreadable folder does not stop its siblings, while
        // cancellation still ends the whole walk.
        foreach(string dir in Directory.EnumerateDirectories(source)){cancel.ThrowIfCancellationRequested();string name=Path.GetFileName(dir);if(new[]{"saves","screenshots","backups","assets","libraries",".git","node_modules"}.Contains(name.ToLowerInvariant()))continue;try{Game(dir,relative+"/"+name,depth+1,inventory);}catch(OperationCanceledException){throw;} catch(Exception x){Note("Folder unavailable: "+dir+" — "+x.Message);}}
    }
    /// <summary>
    /// Creates the module folder first, even for an unknown id, and then runs that module. Any
    /// exception other than cancellation reaches Collect, which marks the step as failed and moves
    /// on.
    /// </summary>
    void Execute(string id) {
        string folder=Folder(id), windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows),appdata=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        switch(id){
            // Records tool, host, user, elevation and case details. The registry version file is
            // written only when the key opens. The OS and volume queries follow, and each records
            // its own gap if it fails.
            case "context":{Shared.WriteJson(Path.Combine(folder,"collection-context.json"),new{toolName="Dorrovia Forensics Collection Tool",toolVersion="1.0.0",utc=Shared.Utc(),localTime=DateTimeOffset.Now.ToString("o"),localTimeZone=TimeZoneInfo.Local.Id,localTimeZoneName=TimeZoneInfo.Local.DisplayName,computerName=Environment.MachineName,userName=System.Security.Principal.WindowsIdentity.GetCurrent().Name,elevated=Shared.Admin(),collectorPid=Process.GetCurrentProcess().Id,collectorArchitecture=Environment.Is64BitProcess?"x64":"x86",caseId=config.CaseId,examiner=config.Examiner});using(var r=Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")) if(r!=null)Shared.WriteJson(Path.Combine(folder,"windows-registry.json"),new{productName=r.GetValue("ProductName"),buildNumber=r.GetValue("CurrentBuildNumber"),displayVersion=r.GetValue("DisplayVersion"),ubr=r.GetValue("UBR"),osArchitecture=Environment.Is64BitOperatingSystem});Query(folder,"windows.json","SELECT Caption,Version,BuildNumber,OSArchitecture,LastBootUpTime FROM Win32_OperatingSystem");Query(folder,"volumes.json","SELECT DeviceID,FileSystem,Size,FreeSpace,VolumeSerialNumber FROM Win32_LogicalDisk");break;}
            // The managed process list runs only when the WMI query failed. An unreadable path or
            // start time stays null, and a process that cannot be read at all is left out.
            case "processes": if(Query(folder,"processes.json","SELECT ProcessId,ParentProcessId,Name,ExecutablePath,CommandLine,CreationDate,SessionId FROM Win32_Process"))break; var fallback=new List<object>();foreach(var p in Process.GetProcesses()){cancel.ThrowIfCancellationRequested();using(p){try{string path=null,started=null;try{path=p.MainModule.FileName;}catch{}try{started=p.StartTime.ToUniversalTime().ToString("o");}catch{}fallback.Add(new{pid=p.Id,name=p.ProcessName,path,started});}catch{}}}Shared.WriteJson(Path.Combine(folder,"processes-fallback.json"),fallback);Note("Fallback process list saved. Parent PIDs and command lines are unavailable in this fallback.");break;
            case "network": Command(folder,"connections.txt","netstat.exe","-ano");Command(folder,"dns-cache.txt","ipconfig.exe","/displaydns");Command(folder,"ip-configuration.txt","ipconfig.exe","/all");break;
            case "prefetch":CopyDirectory(Path.Combine(windows,"Prefetch"),id,p=>p.EndsWith(".pf",StringComparison.OrdinalIgnoreCase));break;
            case "pca":CopyDirectory(Path.Combine(windows,"appcompat","pca"),id,p=>true);break;
            case "events":foreach(string channel in new[]{"System","Application","Microsoft-Windows-Windows Defender/Operational","Microsoft-Windows-Sysmon/Operational","Microsoft-Windows-TaskScheduler/Operational"})Event(folder,channel);break;
            case "security":Event(folder,"Security");break;
            // Keys are exported as key-1 to key-7 in array order. key-map.json stores the same
            // array so each file number can be traced back to its key.
            case "registry":var keys=new[]{"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\UserAssist","HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\RecentDocs","HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\RunMRU","HKCU\\Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\Shell\\BagMRU","HKCU\\Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\Shell\\Bags","HKLM\\SYSTEM\\CurrentControlSet\\Services\\bam\\State\\UserSettings","HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\AppCompatCache"};for(int i=0;i<keys.Length;i++)Reg(folder,"key-"+(i+1),keys[i]);Shared.WriteJson(Path.Combine(folder,"key-map.json"),keys);break;
            case "shortcuts":string recent=Path.Combine(appdata,"Microsoft","Windows","Recent");CopyDirectory(recent,id+"/Recent",p=>p.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase));CopyDirectory(Path.Combine(recent,"AutomaticDestinations"),id+"/AutomaticDestinations",p=>true);CopyDirectory(Path.Combine(recent,"CustomDestinations"),id+"/CustomDestinations",p=>true);break;
            // Reads only the current user's SID folder in $Recycle.Bin on the Windows system
            // drive, and only files whose names start with $I.
            case "recycle":string sid=System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;CopyDirectory(Path.Combine(Path.GetPathRoot(windows),"$Recycle.Bin",sid),id,p=>Path.GetFileName(p).StartsWith("$I",StringComparison.OrdinalIgnoreCase));break;
            case "persistence":Query(folder,"services.json","SELECT Name,DisplayName,State,StartMode,PathName,StartName FROM Win32_Service");Command(folder,"scheduled-tasks.csv","schtasks.exe","/query","/fo","CSV","/v");Reg(folder,"run-current-user","HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run");Reg(folder,"run-machine","HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Run");Reg(folder,"runonce-current-user","HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce");Reg(folder,"runonce-machine","HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce");break;
            case "powershell":CopyDirectory(Path.Combine(appdata,"Microsoft","Windows","PowerShell","PSReadLine"),id+"/WindowsPowerShell",p=>p.EndsWith("_history.txt",StringComparison.OrdinalIgnoreCase));CopyDirectory(Path.Combine(appdata,"Microsoft","PowerShell","PSReadLine"),id+"/PowerShell",p=>p.EndsWith("_history.txt",StringComparison.OrdinalIgnoreCase));Event(folder,"Microsoft-Windows-PowerShell/Operational");break;
            case "amcache":CopyDirectory(Path.Combine(windows,"AppCompat","Programs"),id,p=>Path.GetFileName(p).StartsWith("Amcache",StringComparison.OrdinalIgnoreCase));break;
            // A live copy of these files is always noted as a gap, even when every file copies
            // cleanly.
            case "srum":CopyDirectory(Path.Combine(windows,"System32","sru"),id,p=>new[]{".dat",".log",".jrs",".chk"}.Contains(Path.GetExtension(p).ToLowerInvariant()));Note("SRUM live copies may be inconsistent; successful copy does not establish database consistency.");break;
            // Any result other than this exact completion text is recorded as a gap, with the text
            // itself as the note.
            case "usn":string result=Usn.Read(Path.GetPathRoot(windows).TrimEnd('\\'),folder,cancel);if(result!="Complete within the selected sample window.")Note(result);break;
            // A missing or blank game folder fails the step. Log copies go to game/logs under
            // Root, while the hash inventory is written to this module's folder.
            case "game":if(string.IsNullOrWhiteSpace(config.GameFolder)||!Directory.Exists(config.GameFolder))throw new IOException("Choose an existing game instance folder before collecting game logs.");var inventory=new List<object>();Game(config.GameFolder,"game/logs",0,inventory);Shared.WriteJson(Path.Combine(folder,"binary-hash-inventory.json"),inventory);break;
            default: throw new IOException("Unknown module: "+id);
        }
    }
    public string Collect() {
        // A null or empty module list, or any id not found in Module.All, stops the collection
        // before any folder is created.
        if(config.Modules==null||config.Modules.Length==0||config.Modules.Except(Module.All.Select(m=>m.Id)).Any())throw new IOException("Choose valid collection modules.");
        string output=Path.GetFullPath(config.Output);
        // Both paths end with a backslash before comparing, so an output of C:\Games\Mc2 is not
        // taken to be inside a game folder C:\Games\Mc, while C:\Games\Mc\out is.
        if(config.Modules.Contains("game")&&!string.IsNullOrWhiteSpace(config.GameFolder)){string gameRoot=Path.GetFullPath(config.GameFolder).TrimEnd('\\')+"\\";if((output.TrimEnd('\\')+"\\").StartsWith(gameRoot,StringComparison.OrdinalIgnoreCase))throw new IOException("Choose an output folder outside the game folder.");}
        Directory.CreateDirectory(output);
        // Example name: CASE_20240101_120000_ab12cd34, made from the safe case id, the UTC time
        // and the first 8 hex characters of a new GUID, so repeated runs get separate folders.
        Root=Path.Combine(output,Shared.SafeName(config.CaseId)+"_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N").Substring(0,8));
        Directory.CreateDirectory(Root);
        string started=Shared.Utc(),status="completed"; Emit("Case folder: "+Root);
        // The plan is written before any module runs, so it stays in the folder even if the run is
        // cancelled.
        Shared.WriteJson(Path.Combine(Root,"collection-plan.json"),new{toolName="Dorrovia Forensics Collection Tool",toolVersion="1.0.0",plannedUtc=started,configuration=config,modules=Module.All.Where(m=>config.Modules.Contains(m.Id)).Select(m=>new{m.Id,m.Name,m.Note})});
        try {
            for(int i=0;i<config.Modules.Length;i++){
                // moduleIssues is cleared here so that gaps noted by one module do not carry over
                // into the next step's status.
                cancel.ThrowIfCancellationRequested();string id=config.Modules[i];moduleIssues=false;var step=new StepRecord{module=id,startedUtc=Shared.Utc()};Steps.Add(step);Emit("Collecting "+id+"…");
                // A failed module is recorded and the loop continues. Cancellation is marked on
                // the step and rethrown to the outer catch, which ends the loop.
                try{Execute(id);step.status=moduleIssues?"completed-with-gaps":"completed";}catch(OperationCanceledException){step.status="cancelled-partial";throw;}catch(Exception x){step.status="failed";step.detail=x.Message;Emit(id+": "+x.Message);}finally{step.endedUtc=Shared.Utc();}
                // Module progress is scaled to 0–85 with integer division. With 3 modules it
                // reports 28, 56 and 85.
                progress(((i+1)*85)/config.Modules.Length);
            }
        } catch(OperationCanceledException){status="cancelled-partial";Emit("Collection stopped. Results already written are retained.");}
        // A step that failed or had gaps lowers the overall status. A cancelled run keeps
        // "cancelled-partial".
        if(status=="completed"&&Steps.Any(s=>s.status!="completed"))status="completed-with-gaps";
        // The limits block repeats the constants used by Copy and CopyDirectory so readers can see
        // how far the collection was bounded.
        var manifest=new{toolName="Dorrovia Forensics Collection Tool",toolVersion="1.0.0",caseId=config.CaseId,examiner=config.Examiner,startedUtc=started,endedUtc=Shared.Utc(),status,modules=Steps,files=Files,limits=new{totalBytes=Budget,fileBytes=100L*1024*1024,files=5000},limitations="Live logical triage, not a forensic disk image. Reads create system activity and can affect access metadata. Copies can change during collection. Registry exports lack key LastWrite timestamps. Only selected sources were examined. No network upload is performed."};
        Shared.WriteJson(Path.Combine(Root,"manifest.json"),manifest);
        // Every value inserted into the HTML passes through Shared.Html first.
        string html=Shared.ReportHead("Dorrovia collection report")+"<p>Case <strong>"+Shared.Html(config.CaseId)+"</strong> · Examiner "+Shared.Html(config.Examiner)+"</p><p>"+Shared.Html(started)+" — "+Shared.Html(Shared.Utc())+" · <strong>"+Shared.Html(status)+"</strong></p><p>"+Shared.Html(manifest.limitations)+"</p><h2>Module results</h2><table><tr><th>Module</th><th>Result</th><th>Details / scope</th></tr>";
        // Collect validated each step id against Module.All, so First finds a match. A failed step
        // shows its error message, and any other step shows the module's note.
        foreach(var step in Steps){Module m=Module.All.First(x=>x.Id==step.module);html+="<tr><td>"+Shared.Html(m.Name)+"</td><td>"+Shared.Html(step.status)+"</td><td>"+Shared.Html(step.detail ?? m.Note)+"</td></tr>";}
        html+="</table><h2>How to review this case</h2><ol><li>Read manifest.json and the module gaps before drawing conclusions.</li><li>Check SHA256SUMS.txt against collected files.</li><li>Use supported parsers on copies. Keep raw records and parser versions.</li><li>Separate collection activity from earlier activity.</li></ol><p><a href='https://www.vendor.example/guides/'>Dorrovia artefact guides</a> · <a href='https://www.vendor.example/desktop/'>Tool documentation</a></p>";
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(Path.Combine(Root,"report.html"),html,new System.Text.UTF8Encoding(false));
        File.WriteAllText(Path.Combine(Root,"README.txt"),"Dorrovia Forensics Collection Tool 1.0.0"+Environment.NewLine+"Read report.html, manifest.json and module stderr files. SHA256SUMS.txt hashes every completed output except itself. Copy metadata and per-file results are in manifest.json. Partial files can remain after cancellation or error and are clearly identified. The archive hash is written beside the ZIP. Outputs remain local; handle the case according to its agreed scope.");
        Emit("Finalising report and SHA-256 inventory.");
        // Checksums are written after the report and README so that both are covered.
        Shared.WriteSums(Root);
        // Sealing comes right after the checksums, so later Emit lines leave collection.log as it
        // was hashed.
        sealedCase = true; progress(92);
        // The ZIP is built beside the case folder rather than inside it, and only when requested
        // and not cancelled. A failed ZIP is only logged, and the case folder is still returned as
        // complete.
        if(config.Zip&&!cancel.IsCancellationRequested){try{Emit("Creating case archive…");string z=Root+".zip";System.IO.Compression.ZipFile.CreateFromDirectory(Root,z,System.IO.Compression.CompressionLevel.Optimal,false);File.WriteAllText(z+".sha256",Shared.Hash(z)+"  "+Path.GetFileName(z)+Environment.NewLine);Emit("Archive and archive hash saved.");}catch(Exception x){Emit("Case folder complete, but ZIP failed: "+x.Message);}}
        // Root is returned whatever the final status is, including after a cancelled run.
        progress(100);Emit("Finished: "+status+". Read report.html before interpreting the evidence.");return Root;
    }
}}
