/*
 * Checks an update receipt and a phone seed file installed beside the app against the running
 * build. It then either accepts a release already cached in the profile's update folder, or
 * publishes the release found beside the setup file and checks the cache. One semaphore serializes
 * calls, so two provisioning runs never inspect or publish the cache at once. The method returns
 * false when the receipt, seed, setup file or its manifest is absent. It returns true once the
 * cached Windows and Android packages pass size and SHA-256 checks, and throws when data is
 * present but does not agree.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace CyreMex.Windows;
internal static class NativeAutomaticRelease {
 internal const string ReceiptName = ".cyremex-update-source.json";
 internal const string SeedName = "cyremex-android-seed.json";
 static readonly SemaphoreSlim gate = new(1,1);
 internal static async Task<bool> ProvisionAsync(AppConfiguration configuration,CancellationToken cancellationToken){
  // The wait sits outside the try, so a cancelled wait never reaches the finally and never
  // releases a slot it did not take.
  await gate.WaitAsync(cancellationToken);
  try{
   var receiptFile=Path.Combine(configuration.BaseDirectory,ReceiptName); var seedFile=Path.Combine(configuration.BaseDirectory,SeedName);
   // A missing receipt or seed means there is nothing to provision, which is a quiet false and not
   // an error.
   if(!File.Exists(receiptFile) || !File.Exists(seedFile)) return false;
   using var receipt=await ReadAsync(receiptFile,cancellationToken); using var seed=await ReadAsync(seedFile,cancellationToken);
   var installedBuild=ContentUpdateStore.BundledBuild(configuration);
   var receiptRoot=receipt.RootElement; var seedRoot=seed.RootElement;
   // Both documents must name the same schema, product, native version and build as the bundled
   // build, and the seed must also carry the pinned certificate digest. A missing property throws
   // KeyNotFoundException out of GetProperty.
   if(receiptRoot.GetProperty("schemaVersion").GetInt32()!=1 || receiptRoot.GetProperty("product").GetString()!="CyreMex" || receiptRoot.GetProperty("channel").GetString()!="development" || receiptRoot.GetProperty("nativeVersion").GetString()!=AppConfiguration.NativeVersion || receiptRoot.GetProperty("buildId").GetString()!=installedBuild || seedRoot.GetProperty("schemaVersion").GetInt32()!=1 || seedRoot.GetProperty("product").GetString()!="CyreMex" || seedRoot.GetProperty("nativeVersion").GetString()!=AppConfiguration.NativeVersion || seedRoot.GetProperty("buildId").GetString()!=installedBuild || seedRoot.GetProperty("certificateSha256").GetString()!=NativeSelectedRelease.AndroidCertificate)
    throw new InvalidOperationException("The installed update information could not be verified. Your kitchen is kept.");
   var setup=receiptRoot.GetProperty("setupPath").GetString()??""; var setupHash=receiptRoot.GetProperty("sha256").GetString()??"";
   // The setup path must be absolute and not start with a double backslash. The hash must be
   // exactly 64 uppercase hex digits, because later checks compare it ordinally with the package
   // hash.
   if(!Path.IsPathFullyQualified(setup)||setup.StartsWith("\\\\",StringComparison.Ordinal)||!Regex.IsMatch(setupHash,"^[A-F0-9]{64}$")||receiptRoot.GetProperty("bytes").GetInt64()<=0)
    throw new InvalidOperationException("The installed update source could not be verified. Your kitchen is kept.");
   var activeManifest=Path.Combine(configuration.ProfileDirectory,"Updates","Releases","cyremex-update.json");
   if(File.Exists(activeManifest)){
    NativeSelectedRelease.RequireOwned(Path.GetDirectoryName(activeManifest)!);
    using var existing=await ReadAsync(activeManifest,cancellationToken);
    var current=NativeUpdatePackage.Parse(existing.RootElement.GetRawText());
    var sameInstalled=current.BuildId==installedBuild && current.NativeVersion==AppConfiguration.NativeVersion;
    var newer=current.NewerThan(AppConfiguration.NativeVersion,installedBuild);
    // A cache for the installed build must also match the receipt hash, the size and the seed. A
    // newer cache only has to pass the file checks. If the installed-build cache fails, control
    // falls through and republishes it from the source folder. If a newer cache fails, the method
    // throws, so a newer release is never overwritten.
    if(sameInstalled||newer)try{
     if(sameInstalled && (current.Sha256!=setupHash||current.Bytes!=receiptRoot.GetProperty("bytes").GetInt64()||!MatchesSeed(existing.RootElement.GetProperty("downloads").GetProperty("android"),seedRoot)))
      throw new InvalidOperationException("The cached package does not match its installed release.");
     await VerifyCacheAsync(Path.GetDirectoryName(activeManifest)!,existing.RootElement,current,cancellationToken);return true;
    }catch(Exception ex) when(ex is IOException or InvalidOperationException or KeyNotFoundException or FormatException or JsonException){
     if(newer) throw new InvalidOperationException("The newer update package could not be verified. It was kept without installing or replacing it. Your kitchen is kept.",ex);
    }
   }
   // The release manifest is expected in the same folder as the setup file named by the receipt.
   var source=Path.GetDirectoryName(Path.GetFullPath(setup))!; var manifest=Path.Combine(source,"cyremex-update.json");
   if(!File.Exists(setup)||!File.Exists(manifest)) return false;
   using var release=await ReadAsync(manifest,cancellationToken); var package=NativeUpdatePackage.Parse(release.RootElement.GetRawText());
   var android=release.RootElement.GetProperty("downloads").GetProperty("android");
   if(package.NativeVersion!=AppConfiguration.NativeVersion||package.BuildId!=installedBuild||package.FileName!=Path.GetFileName(setup)||package.Sha256!=setupHash||package.Bytes!=receiptRoot.GetProperty("bytes").GetInt64()||!MatchesSeed(android,seedRoot))
    throw new InvalidOperationException("The automatic update package does not match this installation. Your kitchen is kept.");
   // Publishing comes first, and the check then reads the copies in the profile folder, not the
   // source files.
   await NativeSelectedRelease.PublishAsync(configuration,source,package,cancellationToken);
   await VerifyCacheAsync(Path.GetDirectoryName(activeManifest)!,release.RootElement,package,cancellationToken);return true;
  }finally{gate.Release();}
 }
 /// <summary>
 /// The Android digest is uppercased before comparison and the seed digest is not, so "ab12…" in
 /// the manifest matches only "AB12…" in the seed. A null manifest digest never matches.
 /// </summary>
 static bool MatchesSeed(JsonElement android,JsonElement seed)=>android.GetProperty("sha256").GetString()?.ToUpperInvariant()==seed.GetProperty("sha256").GetString()&&android.GetProperty("bytes").GetInt64()==seed.GetProperty("bytes").GetInt64()&&android.GetProperty("versionCode").GetInt32()==seed.GetProperty("versionCode").GetInt32();
 static async Task VerifyCacheAsync(string directory,JsonElement manifest,NativeUpdatePackage windows,CancellationToken cancellationToken){
  // The Windows setup file is checked first, through the package's own VerifyAsync, before any
  // Android field is read.
  await windows.VerifyAsync(Path.Combine(directory,windows.FileName),cancellationToken);
  var android=manifest.GetProperty("downloads").GetProperty("android"); var name=android.GetProperty("fileName").GetString()??"";var digest=android.GetProperty("sha256").GetString()??"";var bytes=android.GetProperty("bytes").GetInt64();
  // The version name and file name are built from the Windows native version, so both platforms
  // must ship the same version. Unlike the receipt hash, the digest may be in either case here.
  // The size cap is 512 × 1024 × 1024 = 536,870,912 bytes.
  if(android.GetProperty("url").GetString()!="/api/ai-updates/download/android"||android.GetProperty("packageId").GetString()!="com.caldevo.ai"||android.GetProperty("versionName").GetString()!=windows.NativeVersion+"-development"||android.GetProperty("versionCode").GetInt32()<=0||android.GetProperty("certificateSha256").GetString()?.ToLowerInvariant()!=NativeSelectedRelease.AndroidCertificate||name!="CyreMex-Android-INDEPENDENT-DEVELOPMENT-"+windows.NativeVersion+".apk"||!Regex.IsMatch(digest,"^[a-fA-F0-9]{64}$")||bytes<=0||bytes>512L*1024*1024)throw new InvalidOperationException("The cached Android update information could not be verified.");
 // FileShare.Read keeps other writers out while the file is open, so the bytes that get hashed are
 // the bytes that were measured.
 var path=Path.Combine(directory,name);UpdatePaths.RequireRealAncestors(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
 // The length check short-circuits, so a file of the wrong size is never hashed.
 if(stream.Length!=bytes||!Convert.ToHexString(await SHA256.HashDataAsync(stream,cancellationToken)).Equals(digest,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The cached Android update failed its integrity check.");
}
 /// <summary>
 /// Files that are empty or larger than 64 KiB are rejected before parsing, and nesting beyond 12
 /// levels fails the parse. The caller owns and disposes the returned document.
 /// </summary>
 static async Task<JsonDocument> ReadAsync(string file,CancellationToken cancellationToken){UpdatePaths.RequireRealAncestors(file);using var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length<1||stream.Length>65536)throw new InvalidOperationException("The installed update information could not be verified.");return await JsonDocument.ParseAsync(stream,new JsonDocumentOptions{MaxDepth=12},cancellationToken);}
}
