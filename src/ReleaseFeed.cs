/*
 * Fetches and authenticates release manifests and downloads the package each one describes. Latest
 * reads the signed envelope with a size cap and passes it to Verify, which checks an RSA SHA-256
 * signature over the base64 payload. Verify then validates the manifest fields and requires the
 * package URL to share the feed's host and path prefix. Download streams the package to disk,
 * enforcing the manifest's exact size and a time limit, and finally compares its SHA-256 with the
 * signed hash. Every HTTP request goes through Open.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Net;
using System.Threading;

namespace DesktopUpdates {
 public sealed class Release { public int schema {get;set;} public string version {get;set;} public string url {get;set;} public string sha256 {get;set;} public long size {get;set;} public string notes {get;set;} }
 public sealed class Envelope { public string payload {get;set;} public string signature {get;set;} }
 public static class ReleaseFeed {
  /// <summary>
  /// The serializer's 65536 limit also serves as the byte cap for raw feed data in Latest and
  /// Verify.
  /// </summary>
  public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536 };
  private const string PublicKey = "<RSAKeyValue><Modulus>vP+L4Mom2p6KAr9KdGZ//4SkfhHl0vRCnpz9Ox4oNlNujeDLpfqiVBYy5jCOwX08rzMEoyPd9iBUoymMerx7Q6iXr3xebZnLqB+LsAl3pWYjfFG6JAPK4i3SKTdFtlYYW2sje0e9qYHKXiwdBbGI4Fgs7zhCIiuq49wtpm1XbgeTOeg1+98WLzNAauVuI9lHtb70+LGYcsJ6or0rHcFy8UMV3VATnG5oRRzEkC+FMpHATQggZ1Rfbgx8bX1HMKkZHk3KNO2AsJYiV8zi0TP7HtIoQBRw8bA9b7p0hwT8D7EXLIhMKxyUiGN0g6E9MrCaO88wRNSrf4k+CvGL+ZovhAWdHxwyKhTKEsTGN5uVlScgweLA51Q7WyWq+gEP6hPALszSrFvsxtUqUAzpwfPk+b06Z97v4x3zKC2/dAGlRvBnDPYpklIIGSBq2tk0MGH8NCFT+McBnMVVeWlHRgb7x+Jkj6j/3+0HBBzlxBAzuUburcM9HWEeidbp2dzqHio9</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  /// <summary>
  /// The signature covers the exact payload bytes, so the manifest is parsed only after they
  /// verify.
  /// </summary>
  public static Release Verify(byte[] bytes, string publicKey, string feed) {
   if (bytes.Length > Json.MaxJsonLength) throw new InvalidDataException("Updateinformation ist zu gross.");
   var envelope = Json.Deserialize<Envelope>(Encoding.UTF8.GetString(bytes));
   var payload = Convert.FromBase64String(envelope.payload); var signature = Convert.FromBase64String(envelope.signature);
   using(var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
    // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the SHA-256 of the
    // payload.
    if(!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Signatur der Aktualisierung ist ungültig. [UPDATE-SIGNATURE]"); }
   var release = Json.Deserialize<Release>(Encoding.UTF8.GetString(payload));
   // Version must be three numeric parts of one to five digits, such as 2.10.0. The hash must be
   // 64 lowercase hex characters, to match Download's output. Size must lie between 1 byte and 512
   // MiB (536,870,912 bytes).
   if(release.schema != 1 || !Regex.IsMatch(release.version ?? "", @"^\d{1,5}\.\d{1,5}\.\d{1,5}$") || !Regex.IsMatch(release.sha256 ?? "", @"^[a-f0-9]{64}$") || release.size < 1 || release.size > 512L * 1048576L || (release.notes ?? "").Length > 4000) throw new InvalidDataException("Updateinformation ist unvollständig. [UPDATE-MANIFEST]");
   var uri = new Uri(release.url); var source = new Uri(feed);
   // The package must come over https from the same host and port as the feed, under
   // /desktop-updates/, with no credentials, query or fragment.
   if(source.Scheme != "https" || uri.Scheme != "https" || uri.Authority != source.Authority || !uri.AbsolutePath.StartsWith("/desktop-updates/", StringComparison.Ordinal) || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "") throw new InvalidDataException("Downloadadresse ist nicht freigegeben. [UPDATE-ORIGIN]");
   return release;
  }
  /// <summary>
  /// Uses TLS 1.2 only, turns off automatic redirects, sets 15-second timeouts and rejects any
  /// status other than 200.
  /// </summary>
  public static HttpWebResponse Open(string url) { ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; var req=(HttpWebRequest)WebRequest.Create(url); req.AllowAutoRedirect=false; req.Timeout=15000; req.ReadWriteTimeout=15000; req.UserAgent="Baustellenplaner-Update/1"; var response=(HttpWebResponse)req.GetResponse(); if(response.StatusCode!=HttpStatusCode.OK){response.Dispose(); throw new IOException("Downloadserver liefert keine gültige Antwort. [UPDATE-HTTP]");} return response; }
  public static Release Latest() {
   using(var response=Open("https://updates.example/desktop-updates/stable.json"))
   using(var stream=response.GetResponseStream()){using(var ms=new MemoryStream()){var buffer=new byte[8192];int count;while((count=stream.Read(buffer,0,buffer.Length))>0){ms.Write(buffer,0,count); if(ms.Length>Json.MaxJsonLength)throw new InvalidDataException("Updateinformation ist zu gross.");}
    return Verify(ms.ToArray(), PublicKey, "https://updates.example/desktop-updates/stable.json");}}
  }
  public static void Download(Release release, string destination, Action<int,string> progress, CancellationToken cancel) {
   using(var response=Open(release.url))
   using(var stream=response.GetResponseStream())
   using(var file=new FileStream(destination,FileMode.CreateNew)) {
    // The 15-minute deadline is checked once per chunk, so a single stalled read is limited only
    // by the 15-second read timeout.
    var buffer=new byte[65536]; long total=0; var deadline=DateTime.UtcNow.AddMinutes(15);
    int count;
    while((count=stream.Read(buffer,0,buffer.Length))>0){
     cancel.ThrowIfCancellationRequested(); if(DateTime.UtcNow>deadline) throw new TimeoutException("Downloadzeit überschritten.");
     // Aborts as soon as the body exceeds the signed size. As an example of progress, 3 MiB
     // received of a 12 MiB package reports 300/12 = 25.
     total+=count; if(total>release.size) throw new InvalidDataException("Paketgrösse stimmt nicht.");
     file.Write(buffer,0,count); progress((int)(total*100/release.size),"Programmpaket herunterladen …");
    }
    if(total!=release.size) throw new InvalidDataException("Download ist unvollständig.");
   }
   // The hash is computed only after the write stream above is closed, by reading the finished
   // file back from disk.
   using(var sha=SHA256.Create()) using(var file=File.OpenRead(destination)){
    var actual=BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant();
    if(actual!=release.sha256) throw new InvalidDataException("Paketprüfung fehlgeschlagen. [UPDATE-HASH]");
   }
  }
 }
}
