/*
 * Updates an installed viewer in place from a small dialog. Main builds the window and, once it is
 * shown, starts Run on a background thread that does all the network and file work. Run reads the
 * local version file and asks the server for the latest version, then closes running viewer
 * processes. It then checks an RSA signature over the release's version and SHA-256 hash,
 * downloads and hashes the zip, and extracts it over the install folder. The worker touches the
 * controls only through Ui, which marshals onto the UI thread; Say and Done report progress, and
 * Done also enables Close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// PELTEREL Replay Viewer updater. Run it from the Replay Viewer's folder:
// it checks the update server, closes the viewer, downloads the newest
// build over the existing files, and opens the viewer again.
static class Updater
{
	/// <summary>
	/// Base address for every request; the "Site" app setting overrides the built-in default.
	/// </summary>
	static readonly string Site = ConfigurationManager.AppSettings["Site"] ?? "https://updates.example";
	/// <summary>
	/// Modulus and exponent of the release public key, base64-encoded and imported by SigOk; only
	/// signatures from the matching private key are accepted.
	/// </summary>
	const string ReleaseKeyN = "qbal4eQTvCLUitEDPLKVRALUOcxJOslu+ks3LBeOnQzT2E0xuX1D8iQ9suZbcfZdpx06Zhxx1JbwIvWuuKigmNtL/a0UqD+uXh6wR0lHd//FmWDIZCOOIjPP/FyKBU10ceNxGmEcXo/jujWiIq9sNAJs9IAAuvEnX39DIfh5aGNqbzZ78FqbQyL1s8zchsdqdMdlHUbeVSAXbx44DI/TCAstCPZUKvMI7k2lX2MhiAVi/Y7mtKUWV4FpK0mbf35vfX3T+Kn6sYdIyKYqJwJrV35ogf/gAG8K7L1sSDWJdt0dD1bEKDuYKeBwpxL2Unbf9mM1Ljh3EfwwgQK9OMSlYOjwup2vhcxeCVyKv3Ingw698tiuclyJX0cDrlsX2Kz72nFfMt6+F374aTpEODkq7cmDkyQy986+Q5IiuN0+CWO2yI0+0brFkDE5BdpcE1aYRFcCS5+qQ1BaMEig5CqnrbhKmWqZxdAGBBIOrWem45NwBWLIcDurF7ennUlnWuIX";
	const string ReleaseKeyE = "AQAB";

	/// <summary>
	/// Shared between Main, which creates the controls, and the worker thread, which changes them
	/// only through Ui.
	/// </summary>
	static Form win;
	static Label msg;
	static ProgressBar bar;
	static Button btn;

	[STAThread]
	static void Main()
	{
		// Forces TLS 1.2 for every WebClient request made later by the worker.
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		Application.EnableVisualStyles();
		win = new Form
		{
			Text = "PELTEREL Replay Viewer - Updater",
			ClientSize = new Size(460, 150),
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			StartPosition = FormStartPosition.CenterScreen,
			BackColor = Color.FromArgb(14, 18, 26),
			ForeColor = Color.White,
			Font = new Font("Segoe UI", 10f)
		};
		msg = new Label { Left = 20, Top = 18, Width = 420, Height = 44, Text = "Checking for updates..." };
		bar = new ProgressBar { Left = 20, Top = 70, Width = 420, Height = 16, Style = ProgressBarStyle.Marquee };
		btn = new Button { Left = 340, Top = 104, Width = 100, Height = 30, Text = "Close", FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Enabled = false };
		btn.Click += (s, e) => win.Close();
		win.Controls.AddRange(new Control[] { msg, bar, btn });
		// Starting the worker only after Shown means the window handle exists, so Invoke calls
		// from Run have a target.
		win.Shown += (s, e) => new Thread(Run) { IsBackground = true }.Start();
		Application.Run(win);
	}

	static void Ui(Action a)
	{
		// Invoke blocks until the action has run on the UI thread; exceptions, such as after the
		// form is closed, are swallowed so the worker carries on.
		try { win.Invoke(a); } catch { }
	}
	static void Say(string t)
	{
		Ui(() => msg.Text = t);
	}
	static void Done(string t)
	{
		Ui(delegate
		{
			msg.Text = t;
			bar.Style = ProgressBarStyle.Continuous;
			// Filling the bar and enabling Close mark a final state that the user can dismiss.
			bar.Value = bar.Maximum;
			btn.Enabled = true;
		});
	}

	static void Run()
	{
		// The install folder is the updater's own folder, so the updater must sit next to the
		// viewer.
		string dir = AppDomain.CurrentDomain.BaseDirectory;
		string viewer = Path.Combine(dir, "PELTERELReplay.exe");
		string work = null;
		bool closed = false;
		try
		{
			if (!File.Exists(viewer))
			{
				Done("Put this updater in the Replay Viewer's folder (next to PELTERELReplay.exe) and run it again.");
				return;
			}
			// A missing version file counts as "0", so any published version looks newer and the
			// update proceeds.
			string current = File.Exists(Path.Combine(dir, "version.txt"))
				? File.ReadAllText(Path.Combine(dir, "version.txt")).Trim() : "0";

			string info;
			using (var c = new WebClient())
			{
				c.Headers["user-agent"] = "pelterel-updater";
				info = c.DownloadString(Site + "/api/version");
			}
			// The reply is matched by regex rather than parsed as JSON; "latest" is preferred and
			// "version" is the fallback key.
			Match m = Regex.Match(info, "\"latest\"\\s*:\\s*\"([^\"]+)\"");
			if (!m.Success) m = Regex.Match(info, "\"version\"\\s*:\\s*\"([^\"]+)\"");
			string latest = m.Success ? m.Groups[1].Value : null;
			if (latest == null)
			{
				Done("Couldn't reach the update server. Check your internet and try again.");
				return;
			}
			// An equal or newer local version skips the update and only launches the viewer.
			if (Compare(current, latest) >= 0)
			{
				Done("You already have the newest version (" + current + ").");
				Start(viewer);
				return;
			}

			// the viewer has to be closed before its files can be replaced
			foreach (Process p in Process.GetProcessesByName("PELTERELReplay"))
			{
				Say("Closing the Replay Viewer...");
				try
				{
					p.CloseMainWindow();
					// Each viewer gets a close request and five seconds before being killed;
					// errors such as an already exited process are ignored.
					if (!p.WaitForExit(5000)) p.Kill();
					p.WaitForExit(5000);
				}
				catch { }
			}
			// From here on a failure must reopen the viewer because it was shut down; the catch
			// block checks this flag.
			closed = true;

			// which file to take, its hash, and a signature over both -
			// nothing is installed unless the signature checks out
			string sig;
			using (var c = new WebClient())
			{
				c.Headers["user-agent"] = "pelterel-updater";
				sig = c.DownloadString(Site + "/api/sig");
			}
			string pver = Field(sig, "version"), phash = Field(sig, "sha256"), psig = Field(sig, "sig");
			// The signed message binds product tag, version and hash, so a signature for one
			// release cannot vouch for another; the version must also equal the one announced
			// earlier.
			if (pver != latest || phash == null || psig == null || !SigOk("pelterel-viewer-win|" + pver + "|" + phash, psig))
			{
				Done("This update couldn't be verified, so it wasn't installed. Try again later, or download it from updates.example.");
				Start(viewer);
				return;
			}

			// Unique temp folder per run, named with the first 8 hex digits of a new GUID.
			work = Path.Combine(Path.GetTempPath(), "pelterel-update-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(work);
			string zip = Path.Combine(work, "viewer.zip");

			Ui(delegate
			{
				bar.Style = ProgressBarStyle.Continuous;
				bar.Value = 0;
			});
			using (var c = new WebClient())
			{
				c.Headers["user-agent"] = "pelterel-updater";
				// The async download provides progress events; the worker blocks on this event
				// until the completion callback has recorded any error.
				var fin = new ManualResetEvent(false);
				Exception err = null;
				c.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
				{
					// Shifting right by 20 gives whole megabytes, e.g. 52,428,800 bytes shows as
					// 50; an unknown total shows "?".
					Say(string.Format("Downloading version {0}...  {1} / {2} MB", latest, e.BytesReceived >> 20,
						e.TotalBytesToReceive > 0 ? (e.TotalBytesToReceive >> 20).ToString() : "?"));
					// Clamped to 0..Maximum because setting Value outside the bar's range throws.
					Ui(() => bar.Value = Math.Max(0, Math.Min(bar.Maximum, e.ProgressPercentage)));
				};
				c.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e)
				{
					err = e.Error;
					fin.Set();
				};
				c.DownloadFileAsync(new Uri(Site + "/download"), zip);
				fin.WaitOne();
				if (err != null) throw err;
			}

			string actual;
			using (var fs = File.OpenRead(zip))
			using (var sha = SHA256.Create())
				actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
			if (actual != phash)
			{
				try { Directory.Delete(work, true); } catch { }
				Done("The download doesn't match the signed release, so it wasn't installed. Try again in a minute.");
				Start(viewer);
				return;
			}

			Say("Installing...");
			string tmp = Path.Combine(work, "x");
			ZipFile.ExtractToDirectory(zip, tmp);
			// An archive without the viewer executable at its root is rejected before any
			// installed file is touched.
			if (!File.Exists(Path.Combine(tmp, "PELTERELReplay.exe")))
				throw new Exception("the download looks broken - try again");

			// overwrite the install folder with the new files; a file that
			// stays locked after several retries stops the update
			string self = Process.GetCurrentProcess().MainModule.FileName;
			foreach (string f in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories))
			{
				// Path relative to the extraction root, e.g. tmp\sub\a.dll becomes sub\a.dll.
				string rel = f.Substring(tmp.Length + 1);
				string dest = Path.GetFullPath(Path.Combine(dir, rel));
				// Entries whose full path resolves outside the install folder, e.g. through "..",
				// are skipped.
				if (!dest.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)) continue;
				Directory.CreateDirectory(Path.GetDirectoryName(dest));
				// this updater is running as this file - park the old copy so its
				// replacement can be put in place while it is still open
				if (string.Equals(Path.GetFullPath(dest), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase))
				{
					string old = self + ".old";
					try { if (File.Exists(old)) File.Delete(old); } catch { }
					// If the running updater cannot be renamed, its replacement is skipped and the
					// current copy stays.
					try { File.Move(self, old); } catch { continue; }
				}
				for (int n = 0; ; n++)
				{
					// Each copy gets up to 11 attempts 500 ms apart; the eleventh failure rethrows
					// and ends the update.
					try { File.Copy(f, dest, true); break; }
					catch { if (n >= 10) throw; Thread.Sleep(500); }
				}
			}
			try { Directory.Delete(work, true); } catch { }

			Done("Updated to version " + latest + ". Opening the Replay Viewer...");
			Start(viewer);
			// The pause leaves the success message readable before the window closes itself.
			Thread.Sleep(1500);
			Ui(() => win.Close());
		}
		catch (Exception ex)
		{
			// Cleanup failure, including when no temp folder was created yet, is ignored.
			try { Directory.Delete(work, true); } catch { }
			Done("The update didn't finish: " + ex.Message + "\nYou can always download it again from updates.example.");
			if (closed) Start(viewer);
		}
	}

	// pick one text field out of the signature response
	static string Field(string json, string name)
	{
		// Captures the quoted value up to the next quote; a missing key or empty value gives null.
		Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"([^\"]+)\"");
		return m.Success ? m.Groups[1].Value : null;
	}

	// the server's answer has to be signed with the release key, which ships
	// inside this updater, so a spoofed server can't push a modified file
	static bool SigOk(string msg, string sig)
	{
		try
		{
			using (var rsa = RSA.Create())
			{
				rsa.ImportParameters(new RSAParameters
				{
					Modulus = Convert.FromBase64String(ReleaseKeyN),
					Exponent = Convert.FromBase64String(ReleaseKeyE)
				});
				// PKCS#1 v1.5 over the SHA-256 hash of the UTF-8 message; bad base64 or key data
				// lands in the catch and counts as unverified.
				return rsa.VerifyData(Encoding.UTF8.GetBytes(msg), Convert.FromBase64String(sig),
					HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			}
		}
		catch { return false; }
	}

	static void Start(string exe)
	{
		try
		{
			// The working directory is the viewer's folder, so it starts as if launched from
			// there; launch failures are ignored.
			Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) });
		}
		catch { }
	}

	// -1 when a is older than b, 0 when equal, 1 when newer
	static int Compare(string a, string b)
	{
		string[] pa = a.Split('.');
		string[] pb = b.Split('.');
		// Missing or unparsable parts count as 0, so "1.2" equals "1.2.0"; parts compare
		// numerically, so "1.10" is newer than "1.9" (10 against 9 returns 1).
		for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
		{
			int x = 0, y = 0;
			if (i < pa.Length) int.TryParse(pa[i], out x);
			if (i < pb.Length) int.TryParse(pb[i], out y);
			if (x != y) return x.CompareTo(y);
		}
		return 0;
	}
}
