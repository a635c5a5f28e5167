/*
 * Tests drive CertInst.exe end to end: Start copies the built executable into a fresh temporary
 * folder and launches it through sh and mono, Run waits for it to exit, and Log reads back the
 * event log entries written into that folder. Stored checks the outcome by comparing the bundled
 * .cer files byte for byte with the files in Mono's machine certificate stores. Each run gets its
 * own folder, so logs from different runs never mix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Lannoro.CertInst.Tests
{
  // Runs the built CertInst.exe with mono as a setup does, as root, against Mono's LocalMachine
  // certificate store; each run logs into a fresh local event log folder.
  public class ProgramTests
  {
    static readonly string src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src"));
    const string root = "CN=Seltalia Software GmbH Root CA, O=Seltalia Software GmbH";
    const string publisher = "CN=Seltalia Software GmbH, O=Seltalia Software GmbH";

    // Starts CertInst.exe, copied into a new folder that any user may write, with its event log there.
    static (Process process, string dir) Start(string args, string prefix = "")
    {
      var dir = Directory.CreateTempSubdirectory().FullName;
      // 0x1FF is octal 777, so the unelevated test, running as nobody, can still create its log
      // under this folder.
      File.SetUnixFileMode(dir, (UnixFileMode)0x1FF);
      File.Copy(Path.Combine(src, "bin/Release/net48/CertInst.exe"), Path.Combine(dir, "CertInst.exe"));
      // Running through sh -c lets a prefix such as setpriv come before mono on the same command
      // line.
      var info = new ProcessStartInfo("sh", $"-c \"{prefix} mono {dir}/CertInst.exe {args}\"");
      info.Environment["MONO_EVENTLOG_TYPE"] = "local:" + dir + "/log";
      return (Process.Start(info), dir);
    }

    // Runs to the end and returns the exit code and the log entries in order.
    static (int code, string[] log) Run(string args, string prefix = "")
    {
      var (process, dir) = Start(args, prefix);
      process.WaitForExit();
      return (process.ExitCode, Log(dir));
    }

    static string[] Log(string dir)
    {
      var app = Path.Combine(dir, "log/Application");
      if (!Directory.Exists(app))
        return new string[0];
      // Entry files are named by number and sorted as integers, so 10.log follows 9.log rather
      // than 1.log.
      return Directory.GetFiles(app, "*.log").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
        .Select(File.ReadAllText).ToArray();
    }

    static bool Stored(string store, string cer)
    {
      var bytes = File.ReadAllBytes(Path.Combine(src, "Resources", cer + ".cer"));
      var path = Path.Combine("/usr/share/.mono/certs", store);
      // Any file in the store with identical bytes counts as a match, whatever its name.
      return Directory.GetFiles(path).Any(f => File.ReadAllBytes(f).SequenceEqual(bytes));
    }

    static void AssertLog(string[] log, string format)
    {
      // Exactly two entries are expected, root certificate first and publisher second, each ending
      // in a NUL character; EntryType 4 is Information.
      Assert.Equal(2, log.Length);
      Assert.EndsWith("\n" + string.Format(format, root) + "\0", log[0]);
      Assert.EndsWith("\n" + string.Format(format, publisher) + "\0", log[1]);
      Assert.All(log, e => Assert.Contains("EntryType: 4\n", e));
    }

    [Fact]
    public void InstallAndUninstallBothCertificates()
    {
      // The result is ignored; this only clears certificates left by earlier runs.
      Run("uninstall");
      var (code, log) = Run("install");
      Assert.Equal(0, code);
      AssertLog(log, "Install {0} succeed");
      Assert.True(Stored("Trust", "Seltalia Software GmbH Root CA"));
      Assert.True(Stored("TrustedPublisher", "Seltalia Software GmbH"));
      // A repeated install must log a skip for each certificate.
      AssertLog(Run("install").log, "Install {0} skipped (already installed)");

      (code, log) = Run("uninstall");
      Assert.Equal(0, code);
      AssertLog(log, "Uninstall {0} succeed");
      Assert.False(Stored("Trust", "Seltalia Software GmbH Root CA"));
      Assert.False(Stored("TrustedPublisher", "Seltalia Software GmbH"));
      AssertLog(Run("uninstall").log, "Uninstall {0} skipped (not installed)");
    }

    [Fact]
    public void UnelevatedInstallReportsUnhandledException()
    {
      Run("uninstall");
      var (code, log) = Run("install", "setpriv --reuid=nobody --regid=nogroup --clear-groups");
      // Only the low byte of the exit code is compared, and 574 & 0xFF is 62.
      Assert.Equal(574 & 0xFF, code);
      var entry = Assert.Single(log);
      Assert.Contains("EntryType: 1\n", entry);
      Assert.Contains("\nUnhandled Exception\n\nSystem.UnauthorizedAccessException", entry);
    }

    [Fact]
    public void NoArgumentShowsUsageBox()
    {
      var (process, dir) = Start("");
      // xdotool waits for a window titled exactly CertInst.exe, focuses it and presses Return;
      // both it and CertInst.exe must finish within 30 seconds.
      var ok = Process.Start("xdotool", "search --sync --name ^CertInst.exe$ windowfocus --sync key Return");
      Assert.True(ok.WaitForExit(30000) && process.WaitForExit(30000));
      Assert.Equal(0, process.ExitCode);
      Assert.Empty(Log(dir));
    }

    [Fact]
    public void OpenUsageBoxIsAbortedAfterTimeout()
    {
      var (process, dir) = Start("");
      // The 150 second wait leaves room past the 120 second abort that the log entry reports.
      Assert.True(process.WaitForExit(150000));
      Assert.Equal(11, process.ExitCode);
      var entry = Assert.Single(Log(dir));
      Assert.Contains("EntryType: 2\n", entry);
      Assert.EndsWith("\nExecution of script aborted after 120 seconds.\0", entry);
    }
  }
}
