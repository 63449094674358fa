/*
 * Keeps a game folder in line with a signed release manifest fetched from the configured update
 * server. Latest downloads and checks the manifest, and Install takes those same bytes. Install
 * fetches the compressed chunks of every stale file into a cache, then rebuilds the files under a
 * journal so that an interrupted run is undone on the next call. The last installed manifest, the
 * journal, the backups and the chunk cache all live in a .revival folder inside the game folder.
 * Verify checks the folder against a manifest without writing anything.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Configuration;

namespace Revival
{
	public class Chunk { public string hash, rawHash; public long size, rawSize; }
	/// <summary>
	/// Seed files only have to exist: Stale never hashes them and Install never removes them, so
	/// local changes to them survive updates.
	/// </summary>
	public class Entry { public string path, hash; public long size; public bool seed; public List<Chunk> chunks; }
	public class Release { public int schema, sequence, minLauncher; public string version; public List<Entry> files; }
	public class Envelope { public string payload, signature; }
	public class Change { public string path; public bool existed, remove; }
	public class Journal { public List<Change> changes; }
	public class Updater
	{
		const int LauncherVersion=15;
		readonly string folder,publicKey,state;
		internal string server=ConfigurationManager.AppSettings["updates"];
		/// <summary>
		/// Receives a status message and a percent from 0 to 100; by default it does nothing.
		/// </summary>
		public Action<string,int> Report=(message,percent)=>{};
		public Updater(string folder,string publicKey){this.folder=Path.GetFullPath(folder);this.publicKey=publicKey;state=Path.Combine(this.folder,".revival");}
		public static JavaScriptSerializer Json()=>new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
		public byte[] Latest(){byte[] latest;using(var web=new WebClient())latest=web.DownloadData(server+"release.json");Open(latest);return latest;}
		public void Install(byte[] latest,bool resume){
			string pending=Path.Combine(state,"pending.json"),backup=Path.Combine(state,"backup"),cache=Path.Combine(state,"chunks");
			// Rolls back an interrupted install first. Files that existed are restored from
			// backup, and files the run created are deleted; a file marked as existing but with no
			// backup is left as it is.
			if(File.Exists(pending)){foreach(var c in Json().Deserialize<Journal>(File.ReadAllText(pending)).changes)if(c.existed&&File.Exists(Path.Combine(backup,c.path)))Copy(Path.Combine(backup,c.path),Game(c.path));else if(!c.existed&&File.Exists(Game(c.path)))File.Delete(Game(c.path));File.Delete(pending);}
			var release=Open(latest);var write=release.files.Where(Stale).ToList();
			// Files to delete are the non-seed entries of the installed manifest whose path the
			// new release no longer lists.
			var remove=(Installed()?.files??new List<Entry>()).Where(o=>!o.seed&&!release.files.Any(f=>f.path==o.path)).ToList();
			// Chunks shared by several files are fetched once, keyed by their compressed hash.
			var chunks=write.SelectMany(f=>f.chunks).GroupBy(c=>c.hash).Select(g=>g.First()).ToList();
			Directory.CreateDirectory(cache);Report("Downloading update...",0);
			using(var web=new WebClient())for(int i=0;i<chunks.Count;i++){string p=Path.Combine(cache,chunks[i].hash);
				// With resume, a cached chunk is reused only if its size and hash still match.
				// Each download is checked before it is cached.
				if(!resume||!File.Exists(p)||!Matches(File.OpenRead(p),chunks[i].hash,chunks[i].size)){var data=web.DownloadData(server+"chunks/"+chunks[i].hash);if(!Matches(new MemoryStream(data),chunks[i].hash,chunks[i].size))throw new IOException("A download was damaged. Retry the update check.");File.WriteAllBytes(p,data);}
				// Integer division: with 3 chunks the reports are 33, 66 and 100.
				int percent=(i+1)*100/chunks.Count;Report("Downloading update... "+percent+"%",percent);}
			Report("Installing update...",100);
			var journal=new Journal{changes=write.Select(f=>new Change{path=f.path}).Concat(remove.Select(f=>new Change{path=f.path,remove=true})).ToList()};
			// The journal is saved before any backup or write, so a crash from here on is rolled
			// back at the start of the next Install.
			journal.changes.ForEach(c=>c.existed=File.Exists(Game(c.path)));File.WriteAllText(pending,Json().Serialize(journal));
			foreach(var c in journal.changes)if(c.existed)Copy(Game(c.path),Path.Combine(backup,c.path));
			foreach(var f in write){Directory.CreateDirectory(Path.GetDirectoryName(Game(f.path)));
				// Each file is built by appending its decompressed chunks in order, each checked
				// against its raw hash and size, and then the whole file is checked against its
				// own hash.
				using(var o=File.Create(Game(f.path)))foreach(var c in f.chunks)using(var g=new GZipStream(File.OpenRead(Path.Combine(cache,c.hash)),CompressionMode.Decompress))using(var m=new MemoryStream()){g.CopyTo(m);var raw=m.ToArray();if(!Matches(new MemoryStream(raw),c.rawHash,c.rawSize))throw Damaged(f.path);o.Write(raw,0,raw.Length);}
				if(!Matches(File.OpenRead(Game(f.path)),f.hash,f.size))throw Damaged(f.path);}
			foreach(var f in remove)if(File.Exists(Game(f.path)))File.Delete(Game(f.path));
			// Saving the signed manifest bytes and then removing the journal marks the install
			// complete; the backups and the cache are dropped only after that.
			File.WriteAllBytes(Path.Combine(state,"release.json"),latest);File.Delete(pending);
			foreach(var d in new[]{backup,cache})if(Directory.Exists(d))Directory.Delete(d,true);
		}
		public Release Verify(byte[] latest){var release=Open(latest);var f=release.files.FirstOrDefault(Stale);if(f!=null)throw Damaged(f.path);return release;}
		Release Open(byte[] data){
			var envelope=Json().Deserialize<Envelope>(Encoding.UTF8.GetString(data));
			// The signature covers the UTF-8 bytes of the payload string and is checked with RSA
			// PKCS#1 v1.5 over SHA-256 against the XML public key.
			using(var rsa=RSA.Create()){rsa.FromXmlString(publicKey);if(!rsa.VerifyData(Encoding.UTF8.GetBytes(envelope.payload),Convert.FromBase64String(envelope.signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new IOException("This update is not signed by the game's publisher.");}
			var release=Json().Deserialize<Release>(envelope.payload);
			if(release.schema!=1)throw new IOException("This update has a format the launcher does not know.");
			if(release.minLauncher>LauncherVersion)throw new IOException("This update needs a newer launcher. Download the latest launcher, then try again.");
			// With no installed manifest the comparison is null, which counts as false, so a first
			// install passes; an equal sequence is accepted.
			if(Installed()?.sequence>release.sequence)throw new IOException("This update is older than the installed client.");
			return release;
		}
		/// <summary>
		/// Reads the saved manifest's payload without checking its signature again.
		/// </summary>
		Release Installed(){string p=Path.Combine(state,"release.json");return File.Exists(p)?Json().Deserialize<Release>(Json().Deserialize<Envelope>(File.ReadAllText(p)).payload):null;}
		string Game(string path)=>Path.Combine(folder,path);
		bool Stale(Entry f)=>!File.Exists(Game(f.path))||!f.seed&&!Matches(File.OpenRead(Game(f.path)),f.hash,f.size);
		/// <summary>
		/// Disposes the given stream. A size mismatch skips the hash, which is compared as
		/// lowercase hex.
		/// </summary>
		static bool Matches(Stream s,string hash,long size){using(s)using(var sha=SHA256.Create())return s.Length==size&&BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant()==hash;}
		static void Copy(string from,string to){Directory.CreateDirectory(Path.GetDirectoryName(to));File.Copy(from,to,true);}
		static IOException Damaged(string path)=>new IOException(path+" is missing or damaged. Retry the update check.");
	}
}
