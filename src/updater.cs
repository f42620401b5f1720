/*
 * Checks an RSA-signed release manifest, then builds a versioned client folder in which each
 * listed file has the listed size and SHA-256 hash. Run holds an exclusive lock file while Install
 * works. Install looks for each file in the current build, the last verified build and a seed
 * folder, and downloads zip packs for any file it cannot find. It puts found and downloaded files
 * together in a staging folder and moves that folder into place, with rollback if the move fails.
 * The manifest is saved last, and when the network fails the cached copy is used instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace QuavoLia
{
 public sealed class Updater
 {
  internal const string Official = "http://203.0.113.10:8090/";
  /// <summary>
  /// 12 × 1048576 bytes. It caps both the manifest download size and the number of characters the
  /// XML reader accepts.
  /// </summary>
  const int ManifestLimit = 12582912;
  readonly Uri origin;

  readonly string home;
  readonly string seed;
  readonly Action<string,int> progress;
  public Updater(string url,string folder,string existing,Action<string,int> status)
  {
   origin = new Uri(url); home = Path.GetFullPath(folder);
   seed = Path.GetFullPath(existing); progress = status;
  }
  static string Hash(Stream stream)
  {
   // Gives 64 lower-case hex digits with no dashes, the same form that Hex expects and that the
   // manifest stores.
   using(var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
  }
  static readonly Regex Hex = new Regex("^[0-9a-f]{64}$");
  static bool Valid(string file,long bytes,string hash)
  {
   // The cheap length check comes first, so a file of the wrong size is never hashed.
   if(!File.Exists(file) || new FileInfo(file).Length != bytes) return false;
   using(var fs=File.OpenRead(file)) return Hash(fs)==hash;
  }
  static XElement Xml(byte[] bytes)
  {
   // DTDs are rejected and no resolver is set, so the manifest cannot pull in external content or
   // expand entities.
   using(var stream=new MemoryStream(bytes))
   using(var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=ManifestLimit}))
   return XElement.Load(reader);
  }
  XElement Verify(byte[] envelope)
  {
   var signed = Xml(envelope);
   // The signature covers the raw bytes of the inner data document. That document is only parsed
   // after the signature check passes.
   byte[] data = Convert.FromBase64String((string)signed.Element("data"));
   byte[] sig = Convert.FromBase64String((string)signed.Element("signature"));
   using(var rsa=new RSACryptoServiceProvider()) using(var key=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("quavolia.public")))
   {
    rsa.PersistKeyInCsp = false;
    rsa.FromXmlString(key.ReadToEnd());
    if(!rsa.VerifyData(data,"SHA256",sig)) throw new InvalidDataException("Esta publicação não tem assinatura válida do QuavoLia.");
   }
   var release = Xml(data);
   long version;
   // The root element must be "release" and must carry a version that parses as a positive
   // integer.
   if(release.Name!="release" || !long.TryParse((string)release.Attribute("version"),out version) || version<1) throw new InvalidDataException("Versão inválida.");
   return release;
  }
  void Download(string path,Stream output,long maxBytes)
  {
   var req = (HttpWebRequest)WebRequest.Create(new Uri(origin,path));
   // With redirects off, every request stays on the origin host. Any redirect response fails the
   // OK check below.
   req.Timeout=20000; req.ReadWriteTimeout=30000; req.AllowAutoRedirect=false; req.Proxy=null;
   using(var res=(HttpWebResponse)req.GetResponse())
   {
    // When the length is unknown, ContentLength is -1 and passes this check. The running total in
    // the loop still enforces the cap.
    if(res.StatusCode!=HttpStatusCode.OK || res.ContentLength>maxBytes) throw new InvalidDataException("Resposta inesperada do servidor de atualizações.");
    using(var input=res.GetResponseStream())
    {
     var buffer=new byte[131072]; int n; long total=0;
     while((n=input.Read(buffer,0,buffer.Length))>0)
     {
      total+=n; if(total>maxBytes) throw new InvalidDataException("Download maior que o tamanho publicado.");
      output.Write(buffer,0,n);
     }
    }
   }
  }
  static string SafeName(string name)
  {
   // Each '/'-separated segment must be non-empty and not "." or "..". It must have no trailing
   // space or dot, no invalid characters, and not be a reserved device name. For example,
   // "modules/con.txt" is rejected.
   if(string.IsNullOrEmpty(name) || name.Contains("\\") || name.Split('/').Any(s=>s==""||s=="."||s==".."||s.TrimEnd(' ','.')!=s||s.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(s,"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\\.|$)",RegexOptions.IgnoreCase)))
    throw new InvalidDataException("Caminho inválido no pacote.");
   // Only the listed executables, init.lua, and paths under modules/ or data/ may be written.
   if(!name.StartsWith("modules/") && !name.StartsWith("data/") && name!="init.lua" && name!="otclient_dx.exe" && name!="otclient_gl.exe") throw new InvalidDataException("Arquivo fora do client.");
   return name.Replace('/',Path.DirectorySeparatorChar);
  }
  static void Unpack(string zip,string dest,List<XElement> files,HashSet<string> missing)
  {
   // ToDictionary throws if the pack lists the same path twice.
   var wanted = files.ToDictionary(x=>(string)x.Attribute("p"),StringComparer.Ordinal);
   var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   using(var archive = ZipFile.OpenRead(zip))
   {
    foreach(var entry in archive.Entries)
    {
     XElement meta;
     // Every entry must be listed in the pack and appear only once, and its uncompressed length
     // must equal the listed size n.
     if(!wanted.TryGetValue(entry.FullName,out meta) || !found.Add(entry.FullName) || entry.Length!=(long)meta.Attribute("n")) throw new InvalidDataException("Conteúdo inesperado no pacote.");
     // Entries that were found locally are still checked against the pack but are not extracted.
     if(!missing.Contains(entry.FullName)) continue;
     string target=Path.Combine(dest,SafeName(entry.FullName));
     Directory.CreateDirectory(Path.GetDirectoryName(target));
     // CreateNew throws if the target already exists in staging.
     using(var input=entry.Open()) using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write)) input.CopyTo(output);
     if(!Valid(target,(long)meta.Attribute("n"),(string)meta.Attribute("h"))) throw new InvalidDataException("Arquivo danificado: "+entry.FullName);
    }
   }
   // Because every entry matched a distinct listed path, equal counts mean the archive holds every
   // file the pack lists.
   if(found.Count!=wanted.Count) throw new InvalidDataException("Pacote incompleto.");
  }
  static void Save(string dest,byte[] content)
  {
   // The temporary file sits beside the destination, so Replace or Move stays on the same volume.
   var temporary=dest+"."+Guid.NewGuid().ToString("N")+".tmp";
   File.WriteAllBytes(temporary,content);
   if(File.Exists(dest)) File.Replace(temporary,dest,null);
   else File.Move(temporary,dest);
  }
  public Edition Run()
  {
   Directory.CreateDirectory(home);
   // FileShare.None makes a second concurrent run fail to open the lock. The lock is held until
   // Install returns.
   using(new FileStream(Path.Combine(home,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) return Install();
  }
  Edition Install()
  {
   var local=Path.Combine(home,"release.xml"); byte[] bytes; bool offline=false;
   progress("Conectando à distribuição do QuavoLia",0);
   try { using(var memory=new MemoryStream()) { Download("release.xml",memory,ManifestLimit); bytes=memory.ToArray(); } }
   catch(WebException) { if(!File.Exists(local)) throw; bytes=File.ReadAllBytes(local); offline=true; }
   var release=Verify(bytes); string version=(string)release.Attribute("version"); string lastVerified=null;
   // The cached manifest is verified again, and a release older than it is refused. lastVerified
   // names the build folder of that cached version.
   if(File.Exists(local)) { var previous=Verify(File.ReadAllBytes(local)); long previousVersion=(long)previous.Attribute("version"); if(previousVersion>(long)release.Attribute("version")) throw new InvalidDataException("A distribuição retornou uma versão anterior à instalada."); lastVerified=Path.Combine(home,"build-"+previousVersion); }
   string folder=Path.Combine(home,"build-"+version); string staging=Path.Combine(home,"preparando-"+Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(staging); bool changed=false;
   try {
    var packs=release.Elements("pack").ToList(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var downloads=new Dictionary<XElement,HashSet<string>>(); int total=packs.Sum(p=>p.Elements("f").Count()); int checkedCount=0;
    if(total==0) throw new InvalidDataException("Publicação vazia.");
    bool hasCompleteInstall=Directory.Exists(folder);
    foreach(var pack in packs)
    {
     string id=(string)pack.Attribute("id");
     if(!Hex.IsMatch(id) || (long)pack.Attribute("size")<=0) throw new InvalidDataException("Pacote inválido.");
     var missing=new HashSet<string>(StringComparer.Ordinal);
     foreach(var f in pack.Elements("f"))
     {
      string rel=(string)f.Attribute("p"); string safe=SafeName(rel); string hash=(string)f.Attribute("h"); long size=(long)f.Attribute("n");
      if(!seen.Add(rel) || !Hex.IsMatch(hash) || size<0) throw new InvalidDataException("Registro de arquivo inválido.");
      string source=null;
      // Search order is the target build, then the last verified build, then the seed folder.
      // Distinct drops the repeat when the release version equals the cached one.
      foreach(var candidate in new[]{hasCompleteInstall?folder:null,lastVerified,seed}.Where(v=>v!=null).Distinct())
      {
       string path=Path.Combine(candidate,safe); if(!Valid(path,size,hash)) continue; source=path; break;
      }
      if(source==null) { missing.Add(rel); changed=true; }
      else if(!hasCompleteInstall || !string.Equals(source,Path.Combine(folder,safe),StringComparison.OrdinalIgnoreCase)) changed=true;
      // The matched path, or none, is stored on the element, and the copy step reads it back.
      f.SetAttributeValue("local",source);
      checkedCount++;
      // Verification fills 0–40% of the progress bar. For example, 24 of 96 files checked gives
      // 24*40/96 = 10.
      if(checkedCount%24==0 || checkedCount==total) progress("Verificando arquivos  ·  "+checkedCount+" / "+total,checkedCount*40/total);
     }
     if(missing.Count>0) downloads.Add(pack,missing);
    }
    if(!seen.Contains("init.lua") || !seen.Contains("otclient_gl.exe") || !seen.Contains("otclient_dx.exe")) throw new InvalidDataException("Client incompleto.");
    if(!hasCompleteInstall || changed)
    {
     if(offline && downloads.Count>0) throw new IOException("A reparação requer conexão com a VPS.");
     long downloaded=0,downloadSize=downloads.Keys.Sum(p=>(long)p.Attribute("size"));
     foreach(var item in downloads)
     {
      string id=(string)item.Key.Attribute("id"),archive=Path.Combine(staging,"download.tmp");
      // Downloads fill 40–90%. For example, 50 MB of 200 MB gives 40 + 50*50/200 = 52. Max guards
      // against a total of zero.
      progress("Baixando a atualização  ·  "+(downloaded/1048576)+" / "+(downloadSize/1048576)+" MB",40+(int)(50*downloaded/Math.Max(1,downloadSize)));
      using(var output=File.Create(archive)) Download("pacotes/"+id+".zip",output,(long)item.Key.Attribute("size"));
      // A pack's id is the SHA-256 of its zip file and its size is the zip's byte count, so a
      // truncated or altered zip fails here.
      if(!Valid(archive,(long)item.Key.Attribute("size"),id)) throw new InvalidDataException("O pacote recebido está incompleto. Tente novamente.");
      Unpack(archive,staging,item.Key.Elements("f").ToList(),item.Value); File.Delete(archive); downloaded+=(long)item.Key.Attribute("size");
     }
     progress("Preparando os arquivos verificados",93);
     // Found and missing files never overlap, so these copies never clash with the extracted
     // files. Hashing again after each copy catches a source file that changed since it was
     // verified.
     foreach(var f in packs.SelectMany(p=>p.Elements("f"))) { string source=(string)f.Attribute("local"); if(source==null) continue; string dest=Path.Combine(staging,SafeName((string)f.Attribute("p"))); Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.Copy(source,dest,false); if(!Valid(dest,(long)f.Attribute("n"),(string)f.Attribute("h"))) throw new IOException("Um arquivo mudou durante a atualização. Tente novamente."); }
     string previous=staging+"-anterior";
     // The old build is moved aside before the swap and moved back if placing staging fails.
     if(hasCompleteInstall) Directory.Move(folder,previous);
     try { Directory.Move(staging,folder); } catch { if(hasCompleteInstall) Directory.Move(previous,folder); throw; }
     if(hasCompleteInstall) TryRemove(previous);
    }
    // The manifest is saved only once the build is in place, so the cached version always has a
    // matching folder.
    Save(local,bytes);
    // Substring(6) strips "build-". Every numbered build except the current and last verified ones
    // is removed.
    foreach(var old in Directory.GetDirectories(home,"build-*")) { long oldVersion; if(old!=folder && old!=lastVerified && long.TryParse(Path.GetFileName(old).Substring(6),out oldVersion)) TryRemove(old); }
    progress(offline?"Client verificado  ·  distribuição offline":"Client atualizado",100);
    return new Edition{Folder=folder,Version=version,Manifest=release,Offline=offline};
   }
   finally { TryRemove(staging); }
  }
  /// <summary>
  /// Cleanup is best effort: an IO or access error leaves the folder behind without failing the
  /// update.
  /// </summary>
  static void TryRemove(string path) { try { if(Directory.Exists(path)) Directory.Delete(path,true); } catch(IOException) {} catch(UnauthorizedAccessException) {} }
 }
}
