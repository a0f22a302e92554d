/*
 * Tests ReleaseFeed: Verify accepts a release only when its envelope is signed by the given RSA
 * key, its fields keep the manifest rules and its URL lies under the feed's origin, and each
 * refusal carries a bracketed tag. Download keeps a file only when size, hash and HTTP status
 * match. --check without a valid feed prints nothing and exits 2.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace DesktopUpdates {
 public class ReleaseFeedTests {
  const string Feed="https://updates.example/desktop-updates/stable.json";
  [Fact] public void VerifyAcceptsOnlyASignedCompleteReleaseFromTheFeedsOrigin(){
   // Each run makes a fresh key pair, and Verify gets only the public half as XML.
   using(var rsa=new RSACryptoServiceProvider(2048)){ var key=rsa.ToXmlString(false);
    // signed builds a release that is valid for Feed and lets change alter it. It serializes the
    // release as the payload, signs those payload bytes with SHA-256, and wraps payload and
    // signature, both in base64, in an Envelope.
    Func<Action<Release>,byte[]> signed=delegate(Action<Release> change){ var release=new Release{schema=1,version="2.14.0",url="https://updates.example/desktop-updates/2.14.0.zip",sha256=new string('a',64),size=1000}; change(release);
     var payload=Encoding.UTF8.GetBytes(ReleaseFeed.Json.Serialize(release)); return Encoding.UTF8.GetBytes(ReleaseFeed.Json.Serialize(new Envelope{payload=Convert.ToBase64String(payload),signature=Convert.ToBase64String(rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256")))})); };
    Func<byte[],string,string> refused=delegate(byte[] bytes,string feed){ return Assert.Throws<InvalidDataException>(()=>ReleaseFeed.Verify(bytes,key,feed)).Message; };
    Assert.Equal("2.14.0",ReleaseFeed.Verify(signed(delegate{}),key,Feed).version);
    // Moving the payload of a size 1001 release into the envelope signed for size 1000 breaks the
    // signature.
    var changed=ReleaseFeed.Json.Deserialize<Envelope>(Encoding.UTF8.GetString(signed(delegate{}))); changed.payload=ReleaseFeed.Json.Deserialize<Envelope>(Encoding.UTF8.GetString(signed(r=>r.size=1001))).payload;
    Assert.Contains("[UPDATE-SIGNATURE]",refused(Encoding.UTF8.GetBytes(ReleaseFeed.Json.Serialize(changed)),Feed));
    // Each change keeps a valid signature but breaks one field: schema 2, a two-part version, an
    // uppercase hash, size 0, a size one byte over 512 MiB, or notes of 4001 characters.
    foreach(var change in new Action<Release>[]{r=>r.schema=2,r=>r.version="2.14",r=>r.sha256=new string('A',64),r=>r.size=0,r=>r.size=512L*1048576L+1,r=>r.notes=new string('n',4001)}) Assert.Contains("[UPDATE-MANIFEST]",refused(signed(change),Feed));
    // The refused package URLs differ from the feed in scheme, host, port or folder, or they add
    // user info, a query or a fragment.
    foreach(var url in new[]{"http://updates.example/desktop-updates/2.14.0.zip","https://other.example/desktop-updates/2.14.0.zip","https://updates.example:8443/desktop-updates/2.14.0.zip","https://updates.example/other/2.14.0.zip","https://user:pw@updates.example/desktop-updates/2.14.0.zip","https://updates.example/desktop-updates/2.14.0.zip?a=1","https://updates.example/desktop-updates/2.14.0.zip#a"}) Assert.Contains("[UPDATE-ORIGIN]",refused(signed(r=>r.url=url),Feed));
    // A feed that is itself served over http is refused even when the release is otherwise valid.
    Assert.Contains("[UPDATE-ORIGIN]",refused(signed(delegate{}),"http://updates.example/desktop-updates/stable.json"));
    // A body of 65537 zero bytes is refused, and the message is not checked.
    refused(new byte[65537],Feed);
   }
  }
  [Fact] public void DownloadKeepsOnlyTheAnnouncedBytes(){
   // dest hands out a new file name on each call, since Download refuses a file that already
   // exists.
   var package=Helper.Package(Helper.Files); var root=Helper.Root(); int n=0; Func<string> dest=()=>Path.Combine(root,(n++)+".zip");
   var release=Helper.Release("1.0.0",package); var file=dest(); int percent=0; ReleaseFeed.Download(release,file,delegate(int p,string text){percent=p;},CancellationToken.None);
   Assert.Equal(package,File.ReadAllBytes(file)); Assert.Equal(100,percent);
   Action<Release,string> fails=delegate(Release r,string tag){ Assert.Contains(tag,Assert.ThrowsAny<Exception>(()=>ReleaseFeed.Download(r,dest(),delegate{},CancellationToken.None)).Message); };
   // An empty tag only requires some exception, here for an announced size one byte short or one
   // byte over.
   fails(new Release{url=release.url,size=release.size,sha256=new string('0',64)},"[UPDATE-HASH]"); fails(new Release{url=release.url,size=release.size-1,sha256=release.sha256},""); fails(new Release{url=release.url,size=release.size+1,sha256=release.sha256},"");
   // A 202 response with the right bytes is still refused.
   fails(new Release{url=Helper.Serve(package,202),size=release.size,sha256=release.sha256},"[UPDATE-HTTP]");
   // Downloading onto an existing file throws and leaves its bytes untouched.
   Assert.Throws<IOException>(()=>ReleaseFeed.Download(release,file,delegate{},CancellationToken.None)); Assert.Equal(package,File.ReadAllBytes(file));
  }
  [Fact] public void CheckWithoutAValidFeedPrintsNothingAndExitsTwoAlsoThroughTheLauncher(){
   // The built program and the launcher copy in an installed root both print no output and exit
   // with 2.
   Assert.Equal(new[]{"","2"},Helper.Program(Path.Combine(Helper.Bin,"DesktopUpdate.exe"),"--check"));
   var root=Helper.Root(); Helper.Installed(root);
   Assert.Equal(new[]{"","2"},Helper.Program(Path.Combine(root,"DesktopUpdate.exe"),"--check"));
  }
 }
}
