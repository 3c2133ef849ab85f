/*
 * Keeps the bootstrap documents on disk, encrypted through a secret protector (DPAPI by default).
 * Save validates, serializes and protects the data, writes it to a unique temp file with
 * write-through, applies a current-user ACL and then replaces the target. Load reverses these
 * steps, turning size, decrypt or JSON failures into bootstrap_cache_corrupt. Plain and protected
 * buffers are cleared once used.
 */
using System.Text.Json;
namespace BelneDor.Services.Api;
internal sealed class ProtectedLauncherBootstrapCacheStore : ILauncherBootstrapCacheStore
{
 private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// The 48 MiB cap is checked on both read and write.
 /// </summary>
 private const int MaximumProtectedBytes=48*1024*1024;
 private readonly string _path;private readonly ILauncherSecretProtector _protector;
 /// <summary>
 /// GetFullPath fixes a relative path against the current directory at construction time.
 /// </summary>
 public ProtectedLauncherBootstrapCacheStore(string? path=null,ILauncherSecretProtector? protector=null){_path=Path.GetFullPath(path??Path.Combine(ProductPaths.DataDirectory,"Api","bootstrap-cache.bin"));_protector=protector??new DpapiLauncherSecretProtector();}
 public LauncherRawDocuments? Load()
 {
  // No file means no cache; a present but unusable file throws instead.
  if(!File.Exists(_path))return null;
  var protectedBytes=File.ReadAllBytes(_path);
  if(protectedBytes.Length is < 1 or > MaximumProtectedBytes){Array.Clear(protectedBytes);throw new LauncherApiException("bootstrap_cache_corrupt");}
  byte[] plain;
  try{plain=_protector.Unprotect(protectedBytes);}
  catch(Exception ex){throw new LauncherApiException("bootstrap_cache_corrupt",innerException:ex);}
  finally{Array.Clear(protectedBytes);}
  try
  {
   var value=JsonSerializer.Deserialize<LauncherRawDocuments>(plain,JsonOptions);
   if(value is null)throw new LauncherApiException("bootstrap_cache_corrupt");
   return value.Validate();
  }
  catch(JsonException ex){throw new LauncherApiException("bootstrap_cache_corrupt",innerException:ex);}
  finally{Array.Clear(plain);}
 }
 public void Save(LauncherRawDocuments documents)
 {
  var value=documents.Validate();
  var directory=Path.GetDirectoryName(_path)??throw new LauncherApiException("bootstrap_cache_failed");
  Directory.CreateDirectory(directory);CurrentUserAcl.ApplyToDirectory(directory);
  var plain=JsonSerializer.SerializeToUtf8Bytes(value,JsonOptions);
  var protectedBytes=_protector.Protect(plain);
  if(protectedBytes.Length>MaximumProtectedBytes){Array.Clear(plain);Array.Clear(protectedBytes);throw new LauncherApiException("bootstrap_cache_too_large");}
  // The random suffix keeps the temp name unique beside the target, and CreateNew fails rather
  // than reuse an existing file.
  var temporary=_path+"."+Guid.NewGuid().ToString("N")+".new";
  try
  {
   using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,FileOptions.WriteThrough))
   {
    stream.Write(protectedBytes);stream.Flush(true);
   }
   // The ACL goes on before the move so the final path never holds looser permissions; the move
   // overwrites, and the ACL is applied again afterwards.
   CurrentUserAcl.ApplyToFile(temporary);File.Move(temporary,_path,true);CurrentUserAcl.ApplyToFile(_path);
  }
  finally
  {
   Array.Clear(plain);Array.Clear(protectedBytes);
   // After a successful move the temp name is gone, so this removes it only when a step failed.
   if(File.Exists(temporary))File.Delete(temporary);
  }
 }
 public void Delete(){if(File.Exists(_path))File.Delete(_path);}
}
