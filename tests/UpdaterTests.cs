using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Each test runs the real updater under Mono in a folder of its own, against the stand-in
// server and viewer. One class, so the tests don't run at once: the updater closes every viewer.
public class UpdaterTests : IDisposable
{
	static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
	/// <summary>
	/// dir is the install folder and rel is the folder the server publishes; xUnit builds a new
	/// instance for each test, so every test gets its own empty pair.
	/// </summary>
	readonly string dir = Temp(), rel = Temp();
	/// <summary>
	/// Filled by output callbacks on other threads, so every access locks the list itself.
	/// </summary>
	readonly List<string> served = new List<string>();
	readonly List<Process> started = new List<Process>();

	static string Temp()
	{
		string d = Path.Combine(Path.GetTempPath(), "pelterel-test-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(d);
		return d;
	}

	/// <summary>
	/// Polls every 200 ms and gives false once more than ms has passed with f still false; the
	/// default of 30000 ms allows about 150 tries.
	/// </summary>
	static bool Until(Func<bool> f, int ms = 30000)
	{
		var w = Stopwatch.StartNew();
		while (!f())
		{
			if (w.ElapsedMilliseconds > ms) return false;
			Thread.Sleep(200);
		}
		return true;
	}

	Process Launch(string exe, string args, string cwd)
	{
		var p = new Process { StartInfo = new ProcessStartInfo(exe, args) { WorkingDirectory = cwd, UseShellExecute = false, RedirectStandardOutput = true } };
		// Only lines starting with "/" are kept, which are the request paths the server echoes;
		// its banner lines are dropped.
		p.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("/")) lock (served) served.Add(e.Data); };
		p.Start();
		p.BeginOutputReadLine();
		started.Add(p);
		return p;
	}

	// the viewers running from the test's folder, by the path they were started with
	int[] Viewers()
	{
		string exe = Path.Combine(dir, "PELTERELReplay.exe");
		var ids = new List<int>();
		foreach (string d in Directory.GetDirectories("/proc"))
		{
			int id;
			// The cmdline file holds NUL-separated arguments, the first being the program path; a
			// process that exits between listing and reading throws, and is skipped.
			try { if (int.TryParse(Path.GetFileName(d), out id) && File.ReadAllText(d + "/cmdline").Split('\0')[0] == exe) ids.Add(id); }
			catch { }
		}
		return ids.ToArray();
	}

	string[] Served()
	{
		lock (served) return served.ToArray();
	}

	// Sets up the folder and the release, serves it and starts the updater.
	Process Run(string installed, string published, bool viewer = true, bool running = false)
	{
		if (viewer) File.Copy(Path.Combine(bin, "PELTERELReplay.exe"), Path.Combine(dir, "PELTERELReplay.exe"));
		File.Copy(Path.Combine(bin, "PELTERELUpdater.exe"), Path.Combine(dir, "PELTERELUpdater.exe"));
		if (installed != null) File.WriteAllText(Path.Combine(dir, "version.txt"), installed);
		File.Copy(Path.Combine(bin, "PELTERELReplay.exe"), Path.Combine(rel, "PELTERELReplay.exe"));
		if (published != null) File.WriteAllText(Path.Combine(rel, "version.txt"), published);
		// Port 0 lets the system choose a free port; the listener is stopped so the server can
		// bind that port.
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		File.WriteAllText(Path.Combine(dir, "PELTERELUpdater.exe.config"),
			"<configuration><appSettings><add key=\"Site\" value=\"http://127.0.0.1:" + port + "\"/></appSettings></configuration>");
		// No key file is passed, so the release is signed with a freshly made key.
		Launch("mono", "\"" + Path.Combine(bin, "UpdateServer.exe") + "\" \"" + rel + "\" " + port, rel);
		Assert.True(Until(() =>
		{
			try { new TcpClient("127.0.0.1", port).Close(); return true; }
			catch { return false; }
		}));
		if (running) Launch(Path.Combine(dir, "PELTERELReplay.exe"), "", dir);
		return Launch("mono", "PELTERELUpdater.exe", dir);
	}

	public void Dispose()
	{
		foreach (Process p in started)
			try { p.Kill(); } catch { }
		// Viewers started by the updater are not in started, so they are found through /proc.
		foreach (int id in Viewers())
			try { Process.GetProcessById(id).Kill(); } catch { }
		Directory.Delete(dir, true);
		Directory.Delete(rel, true);
	}

	[Fact]
	public void AlreadyNewestOpensTheViewer()
	{
		Run("1.10", "1.9");
		Assert.True(Until(() => Viewers().Length > 0));
		Assert.Equal(new[] { "/api/version" }, Served());
	}

	[Fact]
	public void ViewerMissingAsksNoServer()
	{
		Process u = Run("1.0", "1.1", viewer: false);
		// Passes only if, for the whole 8 s, the updater neither exits nor makes any request.
		Assert.False(Until(() => u.HasExited || Served().Length > 0, 8000));
	}

	[Fact]
	public void NoPublishedVersionStopsThere()
	{
		Run("1.0", null);
		Assert.True(Until(() => Served().Length > 0));
		// Gives any further request time to show up before checking that only one was made.
		Thread.Sleep(3000);
		Assert.Equal(new[] { "/api/version" }, Served());
		Assert.Empty(Viewers());
	}

	[Fact]
	public void ReleaseNotSignedWithTheReleaseKeyIsRefused()
	{
		// A null installed version writes no version.txt, and a viewer is already running.
		Run(null, "1.1", running: true);
		Assert.True(Until(() => Viewers().Length > 0));
		int[] open = Viewers();
		Assert.True(Until(() => Served().Contains("/api/sig")));
		// The viewer that was open has been closed by the time the signature is fetched.
		Assert.DoesNotContain(open[0], Viewers());
		Thread.Sleep(3000);
		Assert.Equal(new[] { "/api/version", "/api/sig" }, Served());
		// Nothing was added to the install folder: no version.txt and no files from the release.
		Assert.Equal(new[] { "PELTERELReplay.exe", "PELTERELUpdater.exe", "PELTERELUpdater.exe.config" },
			Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
	}
}
