/*
 * Reads a signed feed manifest, compares it with the active manifest, and stages a new runtime
 * tree in a fresh attempt directory under the owned update root. PrepareAsync first re-hashes the
 * installed files that will change. It then copies files whose path and entry match the current
 * manifest, downloads the rest by hash, and re-verifies the whole staged tree before writing a
 * prepared marker. Every touched path passes through Safe, which rejects reparse points, and
 * ownership marker files guard both the update root and each attempt. Failed preparations are
 * removed by DiscardUnprepared, and PhaseProgress turns per-file completions into throttled
 * remaining-work reports.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace CyreMex.Windows;
internal sealed class ContentUpdateStore
{
 internal static readonly Uri Feed=new("https://content.example/updates/content/v1/windows-runtime/0.2.15/latest.json");
 internal const string BaselineName="content-update-baseline.json";
 internal const string OwnerText="CyreMex content updates v1";
 private readonly AppConfiguration configuration;
 public ContentUpdateStore(AppConfiguration configuration)=>this.configuration=configuration;
 internal AppConfiguration Configuration=>configuration;
 /// <summary>
 /// All update state lives under this directory beside the app; EnsureOwned creates it with an
 /// owner marker and RequireOwned refuses it without one.
 /// </summary>
 internal string Root=>Path.Combine(Configuration.BaseDirectory,".content-updates");
 internal string ActiveFile=>Path.Combine(Root,"active.json");
 internal string Journal=>Path.Combine(Root,"transaction.json");
 /// <summary>
 /// Only hashes accepted by ContentManifest.Hash may become part of the object URL; anything else
 /// throws instead of building a request.
 /// </summary>
 internal static Uri Blob(string hash)=>ContentManifest.Hash(hash)?new("https://content.example/updates/content/v1/objects/"+hash):throw ContentManifest.Invalid();
 /// <summary>
 /// Rejects empty files and files over 8,388,608 bytes before reading. It then checks that the
 /// number of bytes copied equals the length seen at open, so a file that changes size mid-read is
 /// refused.
 /// </summary>
 internal static byte[] Read(string path){Safe(path);using FileStream source=new(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(source.Length is < 1 or > 8_388_608)throw ContentManifest.Invalid();using MemoryStream destination=new();source.CopyTo(destination);if(destination.Length!=source.Length)throw ContentManifest.Invalid();return destination.ToArray();}
 /// <summary>
 /// The baseline is the signed manifest shipped next to the app and must pass RequireBaseline; it
 /// is the anchor for every later manifest check.
 /// </summary>
 internal ContentManifest Baseline(RSA key){ContentManifest value=ContentManifest.Parse(Read(Path.Combine(Configuration.BaseDirectory,BaselineName)),key);value.RequireBaseline();return value;}
  /// <summary>
  /// Falls back to the baseline when no update root or active file exists; an existing root must
  /// carry the owner marker first. With requireBuild, the manifest's BuildId must equal what
  /// ValidateRuntime returns.
  /// </summary>
  internal ContentManifest Current(ContentManifest baseline,RSA key,bool requireBuild=true){ContentManifest value=baseline; if(Directory.Exists(Root)){RequireOwned();if(File.Exists(ActiveFile))value=ContentManifest.Parse(Read(ActiveFile),key);}value.RequireActive(baseline);if(requireBuild&&Configuration.ValidateRuntime()!=value.BuildId)throw ContentManifest.Invalid();return value;}

 internal static string BundledBuild(AppConfiguration configuration)
 {
  // Without a bundled baseline file, the build id comes straight from ValidateRuntime rather than
  // from a verified manifest.
  if(!File.Exists(Path.Combine(configuration.BaseDirectory,BaselineName)))return configuration.ValidateRuntime();
  using RSA key=ContentManifest.PublicKey();
  return new ContentUpdateStore(configuration).Baseline(key).BuildId;
 }
 /// <summary>
 /// Returns null when the feed's payload hash equals the active one. Otherwise it returns the feed
 /// manifest only after RequireTarget accepts it against the baseline and the active manifest.
 /// Manifests are verified with the production key unless a test key is given.
 /// </summary>
 internal async Task<ContentManifest?> CheckAsync(HttpClient client,CancellationToken token,bool quiet=false,RSA? testKey=null)
 {
  using RSA? owned=testKey is null?ContentManifest.PublicKey():null;RSA key=testKey??owned!;ContentManifest baseline=Baseline(key);ContentManifest current=Current(baseline,key);
  ContentManifest target=ContentManifest.Parse(await ReadFeedAsync(client,token,quiet),key);
  if(target.PayloadSha256==current.PayloadSha256)return null;
  target.RequireTarget(baseline,current);return target;
 }
 internal static async Task<byte[]> ReadFeedAsync(HttpClient client,CancellationToken token,bool quiet=false)
 {
  // The non-quiet path hands reading and its size cap to ContentFeedReader.
  if(!quiet)return await ContentFeedReader.ReadAsync(client,Feed,ContentManifest.MaximumEnvelope,token);
  // Quiet checks get a four-second deadline linked to the caller's token, so either one cancels
  // the request.
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(4));
  using HttpResponseMessage response=await client.GetAsync(Feed,HttpCompletionOption.ResponseHeadersRead,deadline.Token);
  // A missing feed and any other non-200 status become HttpRequestException with user-facing text;
  // nothing local is changed before this point.
  if(response.StatusCode==HttpStatusCode.NotFound)throw new HttpRequestException("The changes-only update feed is unavailable. Your current app and kitchen are kept.");
  if(response.StatusCode!=HttpStatusCode.OK)throw new HttpRequestException("Changes-only updates could not be checked. Your kitchen is kept.");
  return await NativeUpdateInstaller.ReadLimitedAsync(response,ContentManifest.MaximumEnvelope,deadline.Token);
 }
  internal async Task<ContentPrepared> PrepareAsync(ContentManifest target,HttpClient client,IProgress<ContentProgress>? progress,CancellationToken token)
  {
   using RSA key=ContentManifest.PublicKey();return await PrepareAsync(target,key,async(file,destination,copied,cancellation)=>
  {
   using HttpResponseMessage response=await client.GetAsync(Blob(file.Sha256),HttpCompletionOption.ResponseHeadersRead,cancellation);
   // The server must answer 200 with a Content-Length exactly equal to the manifest size.
   // CopyVerifiedAsync then enforces the same length and the SHA-256 while streaming.
   if(response.StatusCode!=HttpStatusCode.OK||response.Content.Headers.ContentLength is not {} transferLength||transferLength!=file.Bytes)throw ContentManifest.Invalid();
   using Stream input=await response.Content.ReadAsStreamAsync(cancellation);
   await CopyVerifiedAsync(input,destination,file,cancellation,copied);
  },progress,token);
  }

 /// <summary>
 /// Adapts a download delegate without a progress callback; the per-byte progress argument is
 /// dropped, so only whole-file completions are reported.
 /// </summary>
 internal Task<ContentPrepared> PrepareAsync(ContentManifest target,RSA key,Func<ContentFile,string,CancellationToken,Task> download,IProgress<ContentProgress>? progress,CancellationToken token)
  =>PrepareAsync(target,key,async(file,destination,_,cancellation)=>await download(file,destination,cancellation),progress,token);

 private async Task<ContentPrepared> PrepareAsync(ContentManifest target,RSA key,Func<ContentFile,string,Action<long>?,CancellationToken,Task> download,IProgress<ContentProgress>? progress,CancellationToken token)
 {
  // Baseline and active manifests are re-read here rather than trusted from CheckAsync, so a
  // target is re-checked against the state at preparation time.
  ContentManifest baseline=Baseline(key),current=Current(baseline,key);target.RequireTarget(baseline,current);
  Dictionary<string,ContentFile> old=current.Files.ToDictionary(f=>f.Path,StringComparer.Ordinal);
  // A file is retained only when the active manifest has the same path and the entries compare
  // equal; any difference in hash or size puts it in the changed set.
  ContentFile[] retained=target.Files.Where(file=>old.TryGetValue(file.Path,out ContentFile existing)&&existing==file).ToArray();
  HashSet<string> retainedPaths=retained.Select(f=>f.Path).ToHashSet(StringComparer.Ordinal);
  ContentFile[] changed=target.Files.Where(file=>!retainedPaths.Contains(file.Path)).ToArray();
  var currentFiles=new PhaseProgress(progress,ContentProgressPhase.CheckCurrentFiles,current.Files.Count);
  currentFiles.Start();
  // Inventory walks the whole installed tree and still fails on unexpected or missing files.
  // Retained files are only counted through the callback, while the rest are hashed, so the phase
  // still reaches current.Files.Count.
  await VerifyFileHashesAsync(CollectInventory(Configuration.RuntimeDirectory,current,token,true,file=>{if(retainedPaths.Contains(file.Path))currentFiles.FileComplete();}).Where(entry=>!retainedPaths.Contains(entry.File.Path)),token,()=>currentFiles.FileComplete());
  // An existing journal blocks preparation because an earlier update has not finished recovering.
  VerifyBuildId(Configuration.RuntimeDirectory,current);EnsureOwned();if(File.Exists(Journal))throw new InvalidOperationException("An earlier update must finish recovering before another update can start.");
  // Needs the full target size plus a 64 MiB margin on the update root's drive; for example, 100
  // MiB of target files requires 164 MiB free.
  long required=target.Files.Sum(f=>f.Bytes)+64L*1024*1024;DriveInfo drive=new(Path.GetPathRoot(Root)!);if(drive.AvailableFreeSpace<required)throw new InvalidOperationException("There is not enough free space to prepare the update and retain rollback. Your kitchen is kept.");
  // The "N" Guid format gives 32 lowercase hex characters, the exact name shape DiscardUnprepared
  // and RequireAttempt accept.
  string attempt=Path.Combine(Root,"attempts",Guid.NewGuid().ToString("N"));Safe(attempt);Directory.CreateDirectory(attempt);
  // CreateNew fails if the marker already exists. Its text ties the marker to this attempt's name,
  // which DiscardUnprepared checks before deleting anything.
  string staging=Path.Combine(attempt,".staging-owner");Safe(staging);using(var owner=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None)){owner.Write(Encoding.UTF8.GetBytes(OwnerText+":"+Path.GetFileName(attempt)));owner.Flush(true);}
  try
  {
   string runtime=Path.Combine(attempt,"runtime");Directory.CreateDirectory(runtime);
   // Both manifests are written via Atomic, which is why target.json.new and previous.json.new are
   // tolerated during cleanup.
   Atomic(Path.Combine(attempt,"target.json"),target.Envelope);Atomic(Path.Combine(attempt,"previous.json"),current.Envelope);
   var localCopy=new PhaseProgress(progress,ContentProgressPhase.CopyUnchangedFiles,retained.Length);
   localCopy.Start();
   // ResolvePath validates every target path up front, so a bad path aborts before any copy or
   // download starts.
   Dictionary<string,string> destinations=target.Files.ToDictionary(file=>file.Path,file=>ResolvePath(runtime,file.Path),StringComparer.Ordinal);
   // Directories are created once, serially, before the parallel copy, so concurrent workers never
   // race on creating the same parent.
   foreach(string directory in destinations.Values.Select(Path.GetDirectoryName).Distinct(StringComparer.Ordinal))
   {
    token.ThrowIfCancellationRequested();Safe(directory!);Directory.CreateDirectory(directory!);
   }
   // Local copies run up to 24 at a time; each re-hashes the source while writing, so an installed
   // file that changed after inventory is caught.
   await Parallel.ForEachAsync(retained,new ParallelOptions{MaxDegreeOfParallelism=24,CancellationToken=token},async(file,cancellation)=>
   {
    cancellation.ThrowIfCancellationRequested();
    string source=Resolve(Configuration.RuntimeDirectory,file.Path);
    using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,64*1024,true);
    await CopyVerifiedAsync(input,destinations[file.Path],file,cancellation);
    localCopy.FileComplete();
   });
   var transfer=new PhaseProgress(progress,ContentProgressPhase.DownloadChangedFiles,changed.Length,changed.Sum(f=>f.Bytes));
   transfer.Start();
   // Downloads run one at a time so the byte-level progress refers to a single file in flight.
   foreach(ContentFile file in changed)
   {
    token.ThrowIfCancellationRequested();
    string destination=destinations[file.Path];Safe(destination);
    // transfer.FileBytes receives the running byte count of the current file so remaining bytes
    // shrink during a download, not only at its end.
    await download(file,destination,transfer.FileBytes,token);
    transfer.FileComplete(file.Bytes);
   }
   var updatedFiles=new PhaseProgress(progress,ContentProgressPhase.CheckUpdatedFiles,target.Files.Count);
   updatedFiles.Start();
   // The staged tree must match the target exactly, with no extra files, no .next/cache and a
   // matching BUILD_ID.
   await VerifyInventoryAsync(runtime,target,token,verified:()=>updatedFiles.FileComplete());
    // If the active manifest changed while staging, the staged result was built from stale inputs
    // and is refused.
    if(Current(baseline,key).PayloadSha256!=current.PayloadSha256)throw ContentManifest.Invalid();
   // The prepared marker is written last; its presence makes RequireAttempt accept the attempt and
   // makes DiscardUnprepared leave it alone.
   Atomic(Path.Combine(attempt,"prepared"),Encoding.UTF8.GetBytes(OwnerText));
   return new ContentPrepared(attempt,target);
  }
  catch
  {
   // Cleanup failures are swallowed so the original exception is the one rethrown.
   try{DiscardUnprepared(attempt,target);}catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or InvalidOperationException){}
   throw;
  }
 }
 /// <summary>
 /// Returns false, without deleting anything, when the attempt is absent, already prepared, a
 /// journal exists, the owner marker is missing or mismatched, or any entry is not accounted for.
 /// </summary>
 internal bool DiscardUnprepared(string attempt,ContentManifest target)
 {
  RequireOwned();
  string root=Path.GetFullPath(attempt).TrimEnd(Path.DirectorySeparatorChar);
  // The attempt must be a 32-hex-character folder directly under attempts, compared
  // case-insensitively, so this method cannot delete elsewhere.
  if(!Regex.IsMatch(Path.GetFileName(root),"^[a-f0-9]{32}$")||!Path.GetDirectoryName(root)!.Equals(Path.Combine(Root,"attempts"),StringComparison.OrdinalIgnoreCase))
   throw ContentManifest.Invalid();
  Safe(root);if(!Directory.Exists(root))return false;
  string preparedMarker=Path.Combine(root,"prepared");
  string owner=Path.Combine(root,".staging-owner");
  Safe(preparedMarker);Safe(owner);Safe(Journal);
  if(File.Exists(preparedMarker)||Directory.Exists(preparedMarker)||File.Exists(Journal)||Directory.Exists(Journal)||
   !File.Exists(owner)||File.ReadAllText(owner)!=OwnerText+":"+Path.GetFileName(root))return false;
  HashSet<string> allowedFiles=new(target.Files.Select(file=>"runtime/"+file.Path),StringComparer.Ordinal);
  foreach(string implicitFile in new[]{".staging-owner","target.json","target.json.new","previous.json","previous.json.new","prepared.new"})
   allowedFiles.Add(implicitFile);
  HashSet<string> allowedDirectories=new(StringComparer.Ordinal){"runtime"};
  // Every ancestor of an allowed file becomes an allowed directory; for example,
  // "runtime/a/b/c.js" adds "runtime/a/b", then "runtime/a", then "runtime".
  foreach(string allowed in allowedFiles)
  {
   int separator=allowed.LastIndexOf('/');
   while(separator>0)
   {
    allowedDirectories.Add(allowed[..separator]);
    separator=allowed.LastIndexOf('/',separator-1);
   }
  }
  // The tree is fully scanned before any deletion, so an unexpected entry leaves the attempt
  // untouched.
  List<string> files=new(),directories=new();Stack<string> pending=new();pending.Push(root);
  while(pending.Count>0)
  {
   string directory=pending.Pop();Safe(directory);
   foreach(string entry in Directory.EnumerateFileSystemEntries(directory))
   {
    Safe(entry);
    string relative=Path.GetRelativePath(root,entry).Replace('\\','/');
    if(Directory.Exists(entry))
    {
     if(!allowedDirectories.Contains(relative))return false;
     directories.Add(entry);pending.Push(entry);
    }
    else
    {
     if(!allowedFiles.Contains(relative))return false;
     // The owner marker is kept out of the delete list and removed last, so an interrupted cleanup
     // still leaves a marked, recognisable attempt.
     if(!relative.Equals(".staging-owner",StringComparison.Ordinal))files.Add(entry);
    }
   }
  }
  foreach(string file in files){Safe(file);File.Delete(file);}
  // Longest paths first deletes children before their parents, since Directory.Delete here
  // requires an empty directory.
  foreach(string directory in directories.OrderByDescending(path=>path.Length)){Safe(directory);Directory.Delete(directory);}
  Safe(owner);File.Delete(owner);Safe(root);Directory.Delete(root);
  return true;
 }
 internal static async Task CopyVerifiedAsync(Stream input,string destination,ContentFile file,CancellationToken token,Action<long>? copied=null)
 {
  Safe(destination);using IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
  // CreateNew refuses to overwrite an existing destination, so each staged file is written exactly
  // once.
  using FileStream output=new(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true);
  byte[] buffer=System.Buffers.ArrayPool<byte>.Shared.Rent(65536);
  try
  {
   long received=0;int count;
   while((count=await input.ReadAsync(buffer.AsMemory(0,65536),token))>0)
   {
    // Input is rejected as soon as it exceeds the expected size, before more data reaches disk.
    received+=count;if(received>file.Bytes)throw ContentManifest.Invalid();
    hash.AppendData(buffer,0,count);await output.WriteAsync(buffer.AsMemory(0,count),token);copied?.Invoke(received);
   }
   // The hash is compared as lowercase hex, so manifest hashes must be lowercase to match. A
   // failed file stays on disk for DiscardUnprepared to remove.
   if(received!=file.Bytes||Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()!=file.Sha256)throw ContentManifest.Invalid();
   await output.FlushAsync(token);
   // Flush(true) asks the OS to write the file to disk before the copy counts as complete.
   output.Flush(true);
  }
  finally{System.Buffers.ArrayPool<byte>.Shared.Return(buffer);}
 }
  internal static async Task VerifyInventoryAsync(string directory,ContentManifest manifest,CancellationToken token,bool allowOwnedCache=false,Action? verified=null)
  {
   await VerifyFileHashesAsync(CollectInventory(directory,manifest,token,allowOwnedCache),token,verified);VerifyBuildId(directory,manifest);
  }

 private static List<(string FullName,ContentFile File)> CollectInventory(string directory,ContentManifest manifest,CancellationToken token,bool allowOwnedCache,Action<ContentFile>? observedFile=null)
 {
  // Paths compare ordinally, so a file whose name differs only in case from its manifest entry
  // fails as unexpected.
  Dictionary<string,ContentFile> expected=manifest.Files.ToDictionary(f=>f.Path,StringComparer.Ordinal);HashSet<string> seen=new(StringComparer.Ordinal);
  List<(string FullName,ContentFile File)> files=new(expected.Count);Stack<DirectoryInfo> pending=new();pending.Push(new DirectoryInfo(directory));
  while(pending.Count>0)
  {
   token.ThrowIfCancellationRequested();DirectoryInfo current=pending.Pop();Safe(current.FullName);
   foreach(FileSystemInfo entry in current.EnumerateFileSystemInfos())
   {
    token.ThrowIfCancellationRequested();
    // Any reparse point inside the tree fails the check rather than being followed.
    if((entry.Attributes&FileAttributes.ReparsePoint)!=0)throw ContentManifest.Invalid();
    string relative=Path.GetRelativePath(directory,entry.FullName).Replace(Path.DirectorySeparatorChar,'/');
    if(entry is DirectoryInfo childDirectory)
    {
     if(relative.Equals(".next/cache",StringComparison.OrdinalIgnoreCase))
     {
      // The cache directory is tolerated only when the caller allows it and the name matches in
      // exact case; it is never descended into or hashed.
      if(!allowOwnedCache||relative!=".next/cache")throw ContentManifest.Invalid();
      Safe(entry.FullName);
     }
     else pending.Push(childDirectory);
     continue;
    }
    // A file not in the manifest, or seen twice, fails the check.
    if(!expected.TryGetValue(relative,out ContentFile? file)||!seen.Add(relative))throw ContentManifest.Invalid();
    files.Add((entry.FullName,file));
    observedFile?.Invoke(file);
   }
  }
  // After the walk, a count below the manifest means a file is missing.
  if(seen.Count!=expected.Count)throw ContentManifest.Invalid();return files;
 }

 private static async Task VerifyFileHashesAsync(IEnumerable<(string FullName,ContentFile File)> files,CancellationToken token,Action? verified)
 {
  // Hashing runs up to 12 files at once; the length check runs first so a size mismatch skips
  // hashing.
  await Parallel.ForEachAsync(files,new ParallelOptions{MaxDegreeOfParallelism=12,CancellationToken=token},async(entry,cancellation)=>
  {
   cancellation.ThrowIfCancellationRequested();Safe(entry.FullName);
   using FileStream input=new(entry.FullName,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);
   if(input.Length!=entry.File.Bytes||Convert.ToHexString(await SHA256.HashDataAsync(input,cancellation)).ToLowerInvariant()!=entry.File.Sha256)throw ContentManifest.Invalid();
   verified?.Invoke();
  });
  token.ThrowIfCancellationRequested();
 }

 private static void VerifyBuildId(string directory,ContentManifest manifest)
 {
  byte[] identity=File.ReadAllBytes(Resolve(directory,".next/BUILD_ID"));
  // The BUILD_ID bytes must equal the UTF-8 build id exactly, so a trailing newline in the file
  // fails the check.
  if(!identity.SequenceEqual(Encoding.UTF8.GetBytes(manifest.BuildId)))throw ContentManifest.Invalid();
 }


 /// <summary>
 /// Only a missing root is initialised; an existing root without the marker still fails in
 /// RequireOwned.
 /// </summary>
 internal void EnsureOwned(){Safe(Root);if(!Directory.Exists(Root)){Directory.CreateDirectory(Root);Atomic(Path.Combine(Root,"owner"),Encoding.UTF8.GetBytes(OwnerText));}RequireOwned();}
 internal void RequireOwned(){Safe(Root);string owner=Path.Combine(Root,"owner");Safe(owner);if(!File.Exists(owner)||File.ReadAllText(owner)!=OwnerText)throw ContentManifest.Invalid();}
 /// <summary>
 /// Returns the normalised attempt path only for a correctly named attempt whose prepared marker
 /// holds the owner text.
 /// </summary>
 internal string RequireAttempt(string attempt){RequireOwned();string root=Path.GetFullPath(attempt).TrimEnd(Path.DirectorySeparatorChar);if(!Regex.IsMatch(Path.GetFileName(root),"^[a-f0-9]{32}$")||!Path.GetDirectoryName(root)!.Equals(Path.Combine(Root,"attempts"),StringComparison.OrdinalIgnoreCase))throw ContentManifest.Invalid();Safe(root);string prepared=Path.Combine(root,"prepared");Safe(prepared);if(File.ReadAllText(prepared)!=OwnerText)throw ContentManifest.Invalid();return root;}
 internal static string Resolve(string directory,string path){string full=ResolvePath(directory,path);Safe(full);return full;}
 /// <summary>
 /// Joins a manifest path under the directory and requires the full result to stay below it; for
 /// example, "a/b.json" under "C:\x\runtime" gives "C:\x\runtime\a\b.json".
 /// </summary>
 private static string ResolvePath(string directory,string path){ContentManifest.RequirePath(path);string root=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;string full=Path.GetFullPath(Path.Combine(root,path.Replace('/',Path.DirectorySeparatorChar)));if(!full.StartsWith(root,StringComparison.Ordinal))throw ContentManifest.Invalid();return full;}
 /// <summary>
 /// Walks from the path up through every ancestor and throws if any existing one is a reparse
 /// point; parts not yet created are skipped.
 /// </summary>
 internal static void Safe(string path){string? current=Path.GetFullPath(path);while(current is not null){try{if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw ContentManifest.Invalid();}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}current=Directory.GetParent(current)?.FullName;}}
 /// <summary>
 /// Writes and flushes a ".new" sibling, then moves it over the target, so readers see either the
 /// old bytes or the complete new ones.
 /// </summary>
 internal static void Atomic(string path,byte[] bytes){Safe(path);string temporary=path+".new";Safe(temporary);using(FileStream output=new(temporary,FileMode.Create,FileAccess.Write,FileShare.None)){output.Write(bytes);output.Flush(true);}Safe(path);File.Move(temporary,path,true);}
 internal static void Json(string path,object value)=>Atomic(path,JsonSerializer.SerializeToUtf8Bytes(value));
/// <summary>
/// Shared by parallel workers, so every counter update and report happens under the gate lock.
/// </summary>
private sealed class PhaseProgress
{
  private readonly IProgress<ContentProgress>? progress;
  private readonly object gate=new();
  private readonly ContentProgressPhase phase;
  private readonly int filesTotal;
  private readonly long bytesTotal;
  private long lastReport;
  private int filesCompleted;
  private long bytesCompleted;

  public PhaseProgress(IProgress<ContentProgress>? progress,ContentProgressPhase phase,int filesTotal,long bytesTotal=0)
  {
   this.progress=progress;this.phase=phase;this.filesTotal=filesTotal;this.bytesTotal=bytesTotal;
   // Starting the clock at construction delays the first throttled report by at least 250 ms.
   lastReport=Stopwatch.GetTimestamp();
  }

  /// <summary>
  /// The start report shows the whole phase as remaining.
  /// </summary>
  internal void Start()=>progress?.Report(new ContentProgress(phase,filesTotal,filesTotal,bytesTotal,bytesTotal));

  internal void FileComplete(long bytes=0)
  {
   lock(gate)
   {
    filesCompleted++;bytesCompleted+=bytes;Report();
   }
  }

  internal void FileBytes(long bytes)
  {
   lock(gate)Report(bytes);
  }

  private void Report(long currentFileBytes=0)
  {
   // Reports are throttled to one every 250 ms, except when the last file completes, so the final
   // state is always reported.
   if(filesCompleted!=filesTotal&&Stopwatch.GetElapsedTime(lastReport).TotalMilliseconds<250)return;
   lastReport=Stopwatch.GetTimestamp();
   // Remaining bytes also subtract the in-flight file's progress; with 1000 total, 400 completed
   // and 150 of the current file received, 450 are reported.
   progress?.Report(new ContentProgress(phase,filesTotal-filesCompleted,filesTotal,bytesTotal-bytesCompleted-currentFileBytes,bytesTotal));
  }
 }
}
