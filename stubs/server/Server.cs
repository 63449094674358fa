// Stand-in for the update server: publishes a client folder as a signed release, as
// shared/update-protocol.md describes, and serves it on 127.0.0.1 until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Revival;

public static class Server {
 static int sequence;
 // Server.exe FOLDER PORT VERSION MINLAUNCHER [SEED...]
 public static void Main(string[] a){using(Start(a[0],int.Parse(a[1]),a[2],int.Parse(a[3]),a.Skip(4).ToArray())){Console.WriteLine("Serving "+a[0]+" on http://127.0.0.1:"+a[1]+"/");Thread.Sleep(Timeout.Infinite);}}
 public static HttpListener Start(string folder,int port,string version,int minLauncher,params string[] seeds){
  folder=Path.GetFullPath(folder);var chunks=new Dictionary<string,byte[]>();
  var release=new Release{schema=1,sequence=sequence=Math.Max(sequence+1,(int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()),minLauncher=minLauncher,version=version,files=new List<Entry>()};
  foreach(var p in Directory.GetFiles(folder,"*",SearchOption.AllDirectories)){var bytes=File.ReadAllBytes(p);var e=new Entry{path=p.Substring(folder.Length+1).Replace('\\','/'),hash=Hash(bytes),size=bytes.Length,chunks=new List<Chunk>()};e.seed=seeds.Contains(e.path);release.files.Add(e);
   for(int i=0;i<bytes.Length;i+=1<<20){var raw=new ArraySegment<byte>(bytes,i,Math.Min(1<<20,bytes.Length-i)).ToArray();var m=new MemoryStream();using(var g=new GZipStream(m,CompressionMode.Compress))g.Write(raw,0,raw.Length);var zip=m.ToArray();var c=new Chunk{hash=Hash(zip),size=zip.Length,rawHash=Hash(raw),rawSize=raw.Length};chunks[c.hash]=zip;e.chunks.Add(c);}}
  var payload=Updater.Json().Serialize(release);string key;byte[] signature;
  using(var r=new StreamReader(typeof(Server).Assembly.GetManifestResourceStream("private-key.xml")))key=r.ReadToEnd();
  using(var rsa=RSA.Create()){rsa.FromXmlString(key);signature=rsa.SignData(Encoding.UTF8.GetBytes(payload),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);}
  var envelope=Encoding.UTF8.GetBytes(Updater.Json().Serialize(new Envelope{payload=payload,signature=Convert.ToBase64String(signature)}));
  var listener=new HttpListener();listener.Prefixes.Add("http://127.0.0.1:"+port+"/");listener.Start();
  new Thread(()=>{for(HttpListenerContext c;;)try{try{c=listener.GetContext();}catch{return;}string path=c.Request.Url.AbsolutePath;byte[] body=path=="/release.json"?envelope:chunks.TryGetValue(path.Replace("/chunks/",""),out var b)?b:null;
   if(body==null){c.Response.StatusCode=404;c.Response.Close();}else c.Response.Close(body,false);}catch{}}){IsBackground=true}.Start();
  return listener;
 }
 static string Hash(byte[] b){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
}
