/*
 * Lists connection instances from the manager and opens, updates, reports on and stops sessions
 * through an injected transport, checking every JSON reply against a strict shape before it
 * becomes a model. Each public method goes through SendAsync, which serializes the body, caps the
 * reply size, accepts only 200 or 201 and rejects repeated property names. The caller then walks
 * the document with small helpers (Rows, Text, Id, Remaining, Counter) that throw the same
 * contract exception for any malformed or out-of-range value. Session replies that carry a private
 * grant also yield a configuration string, executable lists and per-application grants.
 */
using System.Text;
using System.Text.Json;
namespace BelneDor.Services.Api;
public sealed class LauncherBeshkanApi : ILauncherBeshkanApi
{
 private readonly ILauncherApiTransport _transport;
 /// <summary>
 /// 524_288 bytes is 512 KiB, passed to the transport as the reply size limit on every call.
 /// </summary>
 private const int MaximumBytes=524_288;
 public LauncherBeshkanApi(ILauncherApiTransport transport){_transport=transport;}
 /// <summary>
 /// Builds instances, then services, then applications, with array caps of 100, 200 and 500 per
 /// level; one bad element fails the whole list rather than being skipped.
 /// </summary>
 public async Task<IReadOnlyList<BeshkanInstance>> GetConnectionsAsync(string token,CancellationToken ct)
 {
  using var document=await SendAsync(HttpMethod.Get,"beshkan/connections",null,token,ct);
  var root=document.RootElement;
  var data=root.GetProperty("data");
  var result=new List<BeshkanInstance>();
  foreach(var instance in Rows(data,"instances",100))
  {
   var services=new List<BeshkanService>();
   foreach(var service in Rows(instance,"services",200))
   {
    // A configuration in a service listing is refused; configuration text is only read from
    // session replies through PrivateConfiguration.
    if(service.TryGetProperty("configuration",out _))throw Invalid();
    var protocol=Text(service,"protocol",16);
    if(protocol is not "vless" and not "http" and not "wireguard")throw Invalid();
    var host=Text(service,"endpoint_host",253);
    var port=service.GetProperty("port").GetInt32();
    if(Uri.CheckHostName(host)==UriHostNameType.Unknown||port is < 1 or > 65_535)throw Invalid();
    var applications=new List<BeshkanApplication>();
    foreach(var application in Rows(service,"applications",500))
    {
     var slug=Text(application,"slug",96);
     if(slug.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'))throw Invalid();
     applications.Add(new(Id(application,"id"),slug,Text(application,"name_fa",160),OptionalText(application,"name_en",160),Executables(application)));
    }
    services.Add(new(Id(service,"id"),Text(service,"name",160),protocol,OptionalText(service,"country_code",4),OptionalText(service,"region_code",80),host,port,applications,service.TryGetProperty("allow_unencrypted_vless",out var unencrypted)&&unencrypted.GetBoolean()));
   }
   var multi=instance.TryGetProperty("multi_application_sessions",out var multiElement)&&multiElement.GetBoolean();
   // The per-session limit is read only when multi is true and otherwise stays 1; multi with no
   // limit field also gives 1, and multi with 12 fails the 1 to 8 range.
   var maximum=multi&&instance.TryGetProperty("max_applications_per_session",out var maximumElement)?maximumElement.GetInt32():1;
   if(maximum is <1 or >8)throw Invalid();
   result.Add(new(Id(instance,"id"),Text(instance,"name",160),Remaining(instance),services,multi,maximum));
  }
  return result;
 }
 /// <summary>
 /// With session null this opens a new multi-application session; with a session id it changes that
 /// session's selection under an expected revision. The request needs 1 to 8 distinct non-empty
 /// application ids, and a revision of at least 1 when updating.
 /// </summary>
 public async Task<BeshkanSession> StartManyAsync(Guid instance,Guid service,IReadOnlyList<Guid> applications,Guid? session,int selectionRevision,string token,CancellationToken ct)
 {
  if(applications.Count<1||applications.Count>8||applications.Any(id=>id==Guid.Empty)||applications.Distinct().Count()!=applications.Count||session==Guid.Empty||(session is not null&&selectionRevision<1))throw Invalid();
  // Anonymous members serialize under these snake_case names; the update form adds session_id and
  // expected_selection_revision.
  object body=session is Guid id?new{instance_id=instance,service_id=service,application_ids=applications,session_id=id,expected_selection_revision=selectionRevision}:new{instance_id=instance,service_id=service,application_ids=applications};
  using var document=await SendAsync(HttpMethod.Post,"beshkan/sessions",body,token,ct);
  var data=document.RootElement.GetProperty("data");
  var result=Session(data,true);
  var grantOrder=Rows(data,"application_ids",8).Select(row=>row.GetGuid()).ToArray();
  // The raw revision is checked here because Session quietly falls back to 1 when it is missing. A
  // new session must come back at revision 1. Both the application_ids list and the grant list
  // must match the request order. An update must echo the same session id with the revision
  // exactly one higher, so sending 3 requires 4.
  if(!data.TryGetProperty("selection_revision",out var revisionElement)
   ||!revisionElement.TryGetInt32(out var revision)
   ||revision<1
   ||(session is null&&revision!=1)
   ||Id(data,"instance_id")!=instance
   ||Id(data,"service_id")!=service
   ||!grantOrder.SequenceEqual(applications)
   ||!result.Applications.Select(x=>x.Id).SequenceEqual(applications)
   ||(session is Guid expectedSession&&(result.Id!=expectedSession||result.SelectionRevision!=selectionRevision+1)))throw Invalid();
  return result;
 }
 public async Task<BeshkanSession> StartAsync(Guid instance,Guid service,Guid application,string token,CancellationToken ct)
 {
  // Single-application form: sends application_id rather than a list and checks that all three ids
  // are echoed.
  using var document=await SendAsync(HttpMethod.Post,"beshkan/sessions",new{instance_id=instance,service_id=service,application_id=application},token,ct);
  var data=document.RootElement.GetProperty("data");
  var result=Session(data,true);
  if(Id(data,"instance_id")!=instance||Id(data,"service_id")!=service||Id(data,"application_id")!=application)throw Invalid();
  return result;
 }
 public async Task<BeshkanSession> ReportAsync(Guid session,long uploaded,long downloaded,string token,CancellationToken ct)
 {
  if(session==Guid.Empty||uploaded<0||downloaded<0)throw Invalid();
  using var document=await SendAsync(HttpMethod.Put,$"beshkan/sessions/{session:D}/usage",new{uploaded_bytes=uploaded,downloaded_bytes=downloaded},token,ct);
  // Parsed without a private grant, so configuration, executables and application grants come back
  // empty.
  var result=Session(document.RootElement.GetProperty("data"),false);
  if(result.Id!=session)throw Invalid();
  return result;
 }
 public async Task StopAsync(Guid session,string token,CancellationToken ct)
 {
  using var document=await SendAsync(HttpMethod.Delete,$"beshkan/sessions/{session:D}",null,token,ct);
  var data=document.RootElement.GetProperty("data");
  // A stop only counts when the same session id is echoed and continue is false.
  if(Id(data,"session_id")!=session||data.GetProperty("continue").GetBoolean())throw Invalid();
 }
 private async Task<JsonDocument> SendAsync(HttpMethod method,string path,object? value,string token,CancellationToken ct)
 {
  // A null value sends no body; otherwise the anonymous object goes out as UTF-8 JSON.
  var response=await _transport.SendAsync(method,path,value is null?null:new ReadOnlyMemory<byte>(JsonSerializer.SerializeToUtf8Bytes(value)),token,MaximumBytes,ct).ConfigureAwait(false);
  if(response.StatusCode is not (System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.Created))throw new LauncherApiException("manager_request_failed");
  // The caller owns the returned document and disposes it with using. A parse failure becomes
  // invalid_beshkan_json, while a duplicate key becomes invalid_beshkan_contract.
  try{var document=JsonDocument.Parse(response.Body);RejectDuplicates(document.RootElement);return document;}
  catch(JsonException ex){throw new LauncherApiException("invalid_beshkan_json",innerException:ex);}
 }
 private static BeshkanSession Session(JsonElement data,bool privateGrant)
 {
  if(!DateTimeOffset.TryParse(Text(data,"expires_at",64),out var expires))throw Invalid();
  var configuration=privateGrant?PrivateConfiguration(data):null;
  // SelectionRevision becomes 1 when missing or not positive. Counters become 0 when absent.
  // Application grants are read only when a private-grant reply has the field.
  var session=new BeshkanSession{Id=Id(data,"session_id"),ExpiresAt=expires,Continue=data.GetProperty("continue").GetBoolean(),RemainingBytes=Remaining(data),Configuration=configuration,AllowUnencryptedVless=privateGrant&&data.TryGetProperty("allow_unencrypted_vless",out var allow)&&allow.GetBoolean(),Executables=privateGrant?Executables(data):Array.Empty<BeshkanExecutable>(),Applications=privateGrant&&data.TryGetProperty("applications",out _)?ApplicationGrants(data):Array.Empty<BeshkanApplicationGrant>(),SelectionRevision=data.TryGetProperty("selection_revision",out var revision)&&revision.TryGetInt32(out var value)&&value>0?value:1,UploadedBytes=Counter(data,"uploaded_bytes"),DownloadedBytes=Counter(data,"downloaded_bytes")};
  return session;
 }
 private static IReadOnlyList<BeshkanApplicationGrant> ApplicationGrants(JsonElement data)
 {
  var rows=Rows(data,"applications",8).Select(row=>new BeshkanApplicationGrant(Id(row,"id"),Executables(row))).ToArray();
  // Allows up to 8 grants, each with its own checked executable list; an empty list or repeated id
  // throws.
  if(rows.Length==0||rows.Select(row=>row.Id).Distinct().Count()!=rows.Length)throw Invalid();
  return rows;
 }
 private static long Counter(JsonElement data,string key)
 {
  // An absent counter is 0; a present one must be a non-negative integer that fits in a long.
  if(!data.TryGetProperty(key,out var value))return 0;
  if(!value.TryGetInt64(out var result)||result<0)throw Invalid();
  return result;
 }
 private static string PrivateConfiguration(JsonElement data)
 {
  var value=data.GetProperty("configuration").GetString()??throw Invalid();
  // Accepts 1 to 8192 characters, allowing only tab, LF and CR among control characters.
  if(value.Length is < 1 or > 8_192||value.Any(c=>char.IsControl(c)&&c is not '\t' and not '\n' and not '\r'))throw Invalid();
  if(!value.StartsWith("[Interface]",StringComparison.OrdinalIgnoreCase)&&(!value.StartsWith("vless://",StringComparison.Ordinal)&&!value.StartsWith("http://",StringComparison.Ordinal)||value.Any(char.IsControl)))throw Invalid();
  return value;
 }
 /// <summary>
 /// Names that are refused as launch targets regardless of case: browsers, shells and script hosts,
 /// download tools, interpreters, rundll32 and several proxy clients.
 /// </summary>
 private static readonly HashSet<string> DeniedExecutables=new(StringComparer.OrdinalIgnoreCase)
 {
  "chrome.exe","msedge.exe","firefox.exe","opera.exe","brave.exe","iexplore.exe","browser.exe","chromium.exe","vivaldi.exe","tor.exe","waterfox.exe","cmd.exe","powershell.exe","pwsh.exe","wscript.exe","cscript.exe","curl.exe","wget.exe","python.exe","pythonw.exe","node.exe","rundll32.exe","xray.exe","mihomo.exe","sing-box.exe","clash.exe","psplay.exe","psplay-route.exe"
 };
 /// <summary>
 /// Up to 32 rows, each with role primary or child. File names must be unique ignoring case, and at
 /// least one row must be primary.
 /// </summary>
 internal static IReadOnlyList<BeshkanExecutable> Executables(JsonElement data)
 {
  var result=new List<BeshkanExecutable>();
  foreach(var row in Rows(data,"executables",32))
  {
   var name=Text(row,"file_name",160);
   var role=Text(row,"role",16);
   if(!IsSafeExecutableName(name)||role is not "primary" and not "child")throw Invalid();
   result.Add(new(name,role,row.GetProperty("required").GetBoolean()));
  }
  if(result.Count==0||!result.Any(x=>x.Role=="primary")||result.Select(x=>x.FileName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=result.Count)throw Invalid();
  return result;
 }
 /// <summary>
 /// The allowed set has no path separators, so "..\a.exe" fails on the backslash; length over 4
 /// rules out ".exe" alone. "Game (x64).exe" passes, and "CMD.EXE" fails through the deny list.
 /// </summary>
 internal static bool IsSafeExecutableName(string value)
  =>value.Length>4
   &&Encoding.UTF8.GetByteCount(value)<=128
   &&value.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)
   &&!value.StartsWith('.')
   &&!DeniedExecutables.Contains(value)
   &&value.All(c=>char.IsLetterOrDigit(c)||" _().+-".Contains(c))
   &&value.Trim()==value;
 private static IEnumerable<JsonElement> Rows(JsonElement obj,string key,int cap)
 {
  var value=obj.GetProperty(key);
  // A missing key makes GetProperty throw KeyNotFoundException rather than the contract exception.
  if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()>cap)throw Invalid();
  return value.EnumerateArray();
 }
 /// <summary>
 /// The 36-character cap fits the hyphenated GUID form; the empty GUID is refused.
 /// </summary>
 private static Guid Id(JsonElement e,string key){if(!Guid.TryParse(Text(e,key,36),out var id)||id==Guid.Empty)throw Invalid();return id;}
 private static long? Remaining(JsonElement e)
 {
  var value=e.GetProperty("remaining_bytes");
  // The key must exist; a JSON null passes through as null.
  if(value.ValueKind==JsonValueKind.Null)return null;
  if(!value.TryGetInt64(out var number)||number<0)throw Invalid();
  return number;
 }
 /// <summary>
 /// An absent or null value gives an empty string; a present one gets the same checks as Text.
 /// </summary>
 private static string OptionalText(JsonElement e,string key,int cap)=>e.TryGetProperty(key,out var value)&&value.ValueKind!=JsonValueKind.Null?Text(e,key,cap):string.Empty;
 private static string Text(JsonElement e,string key,int cap)
 {
  var value=e.GetProperty(key).GetString();
  // Any control character is refused, so multi-line values never pass here.
  if(value is null||value.Length>cap||value.Any(char.IsControl))throw Invalid();
  return value;
 }
 private static void RejectDuplicates(JsonElement e)
 {
  if(e.ValueKind==JsonValueKind.Object)
  {
   var names=new HashSet<string>(StringComparer.Ordinal);
   // Ordinal comparison keeps "Id" and "id" distinct. Rejecting repeats stops one copy being
   // checked while another is used, since GetProperty silently picks one.
   foreach(var item in e.EnumerateObject()){if(!names.Add(item.Name))throw Invalid();RejectDuplicates(item.Value);}
  }
  else if(e.ValueKind==JsonValueKind.Array)foreach(var item in e.EnumerateArray())RejectDuplicates(item);
 }
 private static LauncherApiException Invalid()=>new("invalid_beshkan_contract");
}
