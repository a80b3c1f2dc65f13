// Stand-in for the PELTEREL update server, to try the updater on this machine.
// Usage: UpdateServer <release folder> <port> [private key file, RSA.ToXmlString(true)]
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Zips the release folder once at start, hashes and signs the zip, then answers /download,
/// /api/version and /api/sig on loopback until killed, printing each requested path and giving 404
/// elsewhere.
/// </summary>
static class UpdateServer
{
	static void Main(string[] args)
	{
		Console.WriteLine("Stand-in for the PELTEREL update server.");
		Console.WriteLine(args.Length > 2 ? "It signs with the key in " + args[2] + "." : "It signs with a key made now, not the release key.");
		string zip = Path.Combine(Path.GetTempPath(), "pelterel-release-" + Guid.NewGuid().ToString("N") + ".zip");
		ZipFile.CreateFromDirectory(args[0], zip);
		string hash, sig, vf = Path.Combine(args[0], "version.txt");
		string ver = File.Exists(vf) ? File.ReadAllText(vf).Trim() : null;
		using (var fs = File.OpenRead(zip))
		using (var sha = SHA256.Create())
			hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
		using (var rsa = RSA.Create())
		{
			if (args.Length > 2) rsa.FromXmlString(File.ReadAllText(args[2]));
			sig = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes("pelterel-viewer-win|" + ver + "|" + hash),
				HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}
		var l = new HttpListener();
		l.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
		l.Start();
		Console.WriteLine("Listening on http://127.0.0.1:" + args[1] + "/");
		for (;;)
		{
			HttpListenerContext c = l.GetContext();
			string path = c.Request.Url.AbsolutePath;
			Console.WriteLine(path);
			byte[] body = path == "/download" ? File.ReadAllBytes(zip)
				: path == "/api/version" ? Encoding.UTF8.GetBytes(ver == null ? "{}" : "{\"latest\":\"" + ver + "\"}")
				: path == "/api/sig" ? Encoding.UTF8.GetBytes("{\"version\":\"" + ver + "\",\"sha256\":\"" + hash + "\",\"sig\":\"" + sig + "\"}")
				: null;
			if (body == null) c.Response.StatusCode = 404;
			else
			{
				c.Response.ContentLength64 = body.Length;
				c.Response.OutputStream.Write(body, 0, body.Length);
			}
			c.Response.Close();
		}
	}
}
