using System.Security.Cryptography;
using System.Management;
using System.IO.Compression;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Revival
{
	public class Chunk { public string hash, rawHash; public long size, rawSize; }
	public class Entry { public string path, hash; public long size; public bool seed; public List<Chunk> chunks; }
	public class Release { public int schema, sequence, minLauncher; public string version; public List<Entry> files; }
	/// <summary>
	/// The payload is kept as a string beside its signature, so the signed manifest text is not
	/// reserialized.
	/// </summary>
	public class Envelope { public string payload, signature; }
	/// <summary>
	/// Each change records whether the file existed beforehand, so rolling back an interrupted
	/// update can tell restoring a file from deleting one.
	/// </summary>
	public class Change { public string path; public bool existed, remove; }
	public class Journal { public List<Change> changes; }
}
