/*
 * Stores encrypted receipt backups on a removable drive or another computer's share, builds a
 * scale connection report, and defines the saved scale settings. Prepare checks the folder, gives
 * the medium a marker identity and protects the key with Windows data protection. Enable writes
 * those settings to the configuration file. SaveRequest splits a request into documents and passes
 * each to Save. Save re-checks the medium, names each file by the SHA-256 of its plain text,
 * writes it through a temporary file, and reads it back to confirm it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Solnevik.Scale;

namespace Solnevik.Desktop;
/// <summary>
/// The marker file's GUID content identifies one backup medium. Aad serves both as the Windows data
/// protection entropy and as the AES-GCM associated data, so both Key and Decrypt need the same
/// bytes.
/// </summary>
internal static class ReceiptBackup{private const string Marker=".solnevik-receipts-target-v1";private static readonly byte[] Aad=Encoding.UTF8.GetBytes("solnevik-receipt-backup-v1");
 public static string ConfigPath(AppOptions options)=>Path.Combine(options.DataDirectory,"receipt-backup.json");
 /// <summary>
 /// A missing configuration file means backup is off and gives null. A file holding the JSON
 /// literal null throws instead.
 /// </summary>
 public static ReceiptBackupSettings? Settings(AppOptions options)=>!File.Exists(ConfigPath(options))?null:JsonSerializer.Deserialize<ReceiptBackupSettings>(File.ReadAllText(ConfigPath(options)))??throw new InvalidDataException();
 /// <summary>
 /// CurrentUser scope means only the same Windows account can unprotect the stored key.
 /// </summary>
 public static byte[] Key(ReceiptBackupSettings settings)=>ProtectedData.Unprotect(Convert.FromBase64String(settings.ProtectedKey),Aad,DataProtectionScope.CurrentUser);
 /// <summary>
 /// The path must be fully qualified and must exist. Every directory from the folder up to its root
 /// is checked, and any one carrying the reparse-point attribute, such as a junction or symbolic
 /// link, is refused.
 /// </summary>
 public static void ValidateFolder(string folder,AppOptions options){var full=Path.GetFullPath(folder);if(!Path.IsPathFullyQualified(folder)||!Directory.Exists(full))throw new IOException("Носитель недоступен");for(var cursor=new DirectoryInfo(full);cursor!=null;cursor=cursor.Parent)if((cursor.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Папка не должна быть ссылкой");
 // In test mode with a loopback origin, any path containing a ".local" directory segment skips the
 // device-type checks below.
 if(options.Test&&options.Origin.IsLoopback&&full.Contains(Path.DirectorySeparatorChar+".local"+Path.DirectorySeparatorChar))return;
 // A network share must belong to another machine: the machine name, loopback names and any host
 // resolving to a loopback address or to one of this computer's own addresses are refused. A local
 // path must be on a removable drive.
 if(full.StartsWith(@"\\")){var host=full[2..].Split('\\')[0];var local=host.Equals(Environment.MachineName,StringComparison.OrdinalIgnoreCase)||host is "localhost" or "." or "127.0.0.1" or "::1";if(local)throw new IOException("Выберите другое устройство");var addresses=Dns.GetHostAddresses(host);if(addresses.Any(IPAddress.IsLoopback)||addresses.Intersect(Dns.GetHostAddresses(Dns.GetHostName())).Any())throw new IOException("Папка находится на этом компьютере");}
 else if(new DriveInfo(Path.GetPathRoot(full)!).DriveType!=DriveType.Removable)throw new IOException("Нужен съёмный USB-носитель или папка другого компьютера по сети");}
 /// <summary>
 /// Any key other than 32 bytes is refused, as is plain text over 32,000,000 UTF-8 bytes. Each call
 /// draws a fresh 12-byte nonce and produces a 16-byte tag. Base64 turns 32,000,000 bytes into
 /// 42,666,668 characters, which stays under Decrypt's 45,000,000 limit.
 /// </summary>
 public static byte[] Encrypt(string raw,byte[] key){var bytes=Encoding.UTF8.GetBytes(raw);if(key.Length is not 32 or<0||bytes.Length> 32_000_000)throw new InvalidDataException();var nonce=RandomNumberGenerator.GetBytes(12);var tag=new byte[16];var encrypted=new byte[bytes.Length];using var aes=new AesGcm(key,16);aes.Encrypt(nonce,bytes,encrypted,tag,Aad);return JsonSerializer.SerializeToUtf8Bytes(new{format="solnevik-receipt-backup-v1",nonce=Convert.ToBase64String(nonce),tag=Convert.ToBase64String(tag),data=Convert.ToBase64String(encrypted)});}
 /// <summary>
 /// A wrong key, tampered data, a changed tag or different associated data makes AesGcm.Decrypt
 /// throw rather than return altered text. A missing property throws from GetProperty.
 /// </summary>
 public static string Decrypt(byte[] data,byte[] key){if(data.Length>45_000_000)throw new InvalidDataException();using var document=JsonDocument.Parse(data);var root=document.RootElement;if(root.GetProperty("format").GetString()!="solnevik-receipt-backup-v1")throw new InvalidDataException();var encrypted=Convert.FromBase64String(root.GetProperty("data").GetString()!);var bytes=new byte[encrypted.Length];using var aes=new AesGcm(key,16);aes.Decrypt(Convert.FromBase64String(root.GetProperty("nonce").GetString()!),encrypted,Convert.FromBase64String(root.GetProperty("tag").GetString()!),bytes,Aad);return Encoding.UTF8.GetString(bytes);}
 /// <summary>
 /// CreateNew fails if the path already exists. WriteThrough and Flush(true) push the bytes to the
 /// disk before the method returns.
 /// </summary>
 public static void DurableNew(string path,byte[] bytes){using var file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough);file.Write(bytes);file.Flush(true);}
 /// <summary>
 /// The checks run again on every save because the medium can be swapped. After the device
 /// directory is created it is validated again, so a reparse point inside the tree is caught.
 /// </summary>
 public static string Save(AppOptions options,ReceiptBackupSettings settings,string raw){ValidateFolder(settings.Folder,options);if(File.ReadAllText(Path.Combine(settings.Folder,Marker))!=settings.TargetId)throw new IOException("Подключён другой носитель");var key=Key(settings);var digest=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));var deviceDirectory=Path.Combine(settings.Folder,"SolnevikReceipts",settings.ShopId,settings.DeviceId);Directory.CreateDirectory(deviceDirectory);ValidateFolder(deviceDirectory,options);
  // The name is the content hash, so identical text maps to the same file and is not written
  // twice. The existing copy must still decrypt to the same text.
  var path=Path.Combine(deviceDirectory,digest+".solnevik");if(File.Exists(path)){if(Decrypt(File.ReadAllBytes(path),key)!=raw)throw new IOException("Копия повреждена");return path;}
  // The unique .partial name keeps a half-written file from appearing under the final name. Move
  // without overwrite throws if another writer created the path in between. The reopen with
  // Flush(true) and the decrypting read-back confirm the stored copy.
  var bytes=Encrypt(raw,key);var temporary=path+"."+Guid.NewGuid().ToString("N")+".partial";DurableNew(temporary,bytes);File.Move(temporary,path);using(var check=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.Read,4096,FileOptions.WriteThrough))check.Flush(true);if(Decrypt(File.ReadAllBytes(path),key)!=raw)throw new IOException("Проверка копии не прошла");return path;}
 /// <summary>
 /// Shop and device must be hyphenated GUIDs. An existing marker is reused, so a medium keeps its
 /// identity when prepared again. The marker content must itself parse as such a GUID.
 /// </summary>
 public static ReceiptBackupSettings Prepare(AppOptions options,string folder,string shop,string device,byte[] key){if(!Guid.TryParseExact(shop,"D",out _)||!Guid.TryParseExact(device,"D",out _))throw new InvalidDataException();ValidateFolder(folder,options);var marker=Path.Combine(folder,Marker);if(!File.Exists(marker))DurableNew(marker,Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("D")));var target=File.ReadAllText(marker);if(!Guid.TryParseExact(target,"D",out _))throw new InvalidDataException();return new(Path.GetFullPath(folder),target,shop,device,Convert.ToBase64String(ProtectedData.Protect(key,Aad,DataProtectionScope.CurrentUser)));}
 /// <summary>
 /// The settings go to a temporary file that then replaces the configuration, so the file is
 /// swapped in one step.
 /// </summary>
 public static void Enable(AppOptions options,ReceiptBackupSettings settings){var file=ConfigPath(options);var temporary=file+"."+Guid.NewGuid().ToString("N")+".partial";DurableNew(temporary,JsonSerializer.SerializeToUtf8Bytes(settings));File.Move(temporary,file,true);}
 /// <summary>
 /// The payload context must match the request context as exact JSON text, so reformatted but equal
 /// JSON is refused. Each prior entry is saved as its own recovery document with one operation,
 /// then the receipt is saved. If any save throws, the rest are skipped and earlier files stay.
 /// </summary>
 public static void SaveRequest(AppOptions options,ReceiptBackupSettings settings,JsonElement request){var context=request.GetProperty("context");if(context.GetProperty("shopId").GetString()!=settings.ShopId||context.GetProperty("deviceId").GetString()!=settings.DeviceId)throw new InvalidDataException("Настройка относится к другой кассе");var payload=request.GetProperty("payload");if(payload.GetProperty("format").GetString()!="solnevik-receipt-protection-v1"||payload.GetProperty("context").GetRawText()!=context.GetRawText())throw new InvalidDataException();foreach(var prior in payload.GetProperty("prior").EnumerateArray())Save(options,settings,JsonSerializer.Serialize(new{version="solnevik-next-recovery-v2",context,occurredAt=prior.GetProperty("command").GetProperty("occurredAt"),operations=new[]{prior}}));Save(options,settings,JsonSerializer.Serialize(new{version="solnevik-receipt-review-v1",context,state="prepared-before-local-commit",diagnostic=payload.GetProperty("prepared"),receipt=payload.GetProperty("receipt")}));}}

internal static class ScaleConnectionReport{
 /// <summary>
 /// The address delegate is read at click time, so the report uses the current value. Any failure
 /// to write is shown to the user and not rethrown.
 /// </summary>
 internal static Button Button(Form owner,AppOptions options,Func<string> address){var button=MainWindow.CreateActionButton("Сохранить отчёт подключения");button.Click+=(_,_)=>{using var dialog=new SaveFileDialog{Filter="Отчёт подключения (*.json)|*.json",FileName="Solnevik-весы-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".json"};if(dialog.ShowDialog(owner)!=DialogResult.OK)return;try{File.WriteAllText(dialog.FileName,Create(options,address()));}catch{MessageBox.Show(owner,"Не удалось сохранить отчёт. Выберите доступную папку.","Solnevik");}};return button;}
 /// <summary>
 /// In test mode no snapshot is taken and adapters stays empty. A snapshot error is recorded only
 /// by its exception type name.
 /// </summary>
 internal static string Create(AppOptions options,string address){var adapters=Array.Empty<Solnevik.Scale.ScaleAdapter>();string? snapshotError=null;if(!options.Test)try{adapters=ScaleNetworkAccess.Snapshot();}catch(Exception error){snapshotError=error.GetType().Name;}
  // A route is looked up only outside test mode and for a non-blank address.
  ScaleNetwork? route=null;string? routeError=null;if(!options.Test&&!string.IsNullOrWhiteSpace(address))try{route=ScaleNetworkAccess.Route(address,ScaleNetworkAccess.Networks(adapters),null);}catch(Exception error){routeError=ScaleDiagnosticLog.Code(error);}
  var folder=RongtaBundle.DirectoryIn(AppContext.BaseDirectory);
  // A missing driver file gets present false and a null hash.
  var files=new[]{"rtslabelscale.dll","borlndmm.dll","SYSTEM.CFG"}.Select(name=>{var path=Path.Combine(folder,name);return new{name,present=File.Exists(path),sha=File.Exists(path)?Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))):null};}).ToArray();
  // deviceAddress is filled only when LocalAddress accepts the address, otherwise it is null. The
  // serializer options are a copy of ScaleExchange.Json with indentation added.
  return JsonSerializer.Serialize(new{version="solnevik-scale-connection-report-v1",createdAt=DateTimeOffset.UtcNow,software=typeof(ScaleConnectionReport).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,operatingSystem=Environment.OSVersion.VersionString,test=options.Test,
   deviceAddress=ScaleExchange.LocalAddress(address??"")?address:null,helperPort=5001,adapters,
   snapshotError,route,routeError,driverFiles=files,
   events=ScaleDiagnosticLog.Read(options.DataDirectory)},new JsonSerializerOptions(ScaleExchange.Json){WriteIndented=true});}}

/// <summary>
/// QueueIdentity is declared again only to attach the JsonIgnore attribute, so a null value is left
/// out of the written JSON.
/// </summary>
internal sealed record ScaleSettings(string ShopId,string Address,string DriverDirectory,bool LabelChecked,bool NewLabelChecked=false,int LabelId=0,int AcceptedNewLabelId=0,bool AutoSync=false,string AutoDeviceId="",string AutoPrefix="",string? HardwareAddress=null,string? QueueIdentity=null){[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string? QueueIdentity{get;init;}=QueueIdentity;
 /// <summary>
 /// Without a QueueIdentity, the target is the JSON of every field except HardwareAddress and
 /// QueueIdentity. Two settings that differ only in HardwareAddress therefore give the same target.
 /// </summary>
 internal string QueueTarget()=>QueueIdentity??JsonSerializer.Serialize(new{ShopId,Address,DriverDirectory,LabelChecked,NewLabelChecked,LabelId,AcceptedNewLabelId,AutoSync,AutoDeviceId,AutoPrefix},ScaleExchange.Json);}
