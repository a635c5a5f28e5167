/*
 * Adds or removes two certificates, built from embedded resources, in the local machine's trusted
 * root and trusted publisher stores, choosing the action from a command-line word. Main first
 * attaches an unhandled-exception handler and starts an abort timer. It then runs the chosen
 * action on the root certificate before the publisher one. Each Try method checks the store
 * read-only and reopens it for writing only when a change is needed. It reports the outcome
 * through the Info, Warn and Error helpers, each of which writes a Windows event log entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using Lannoro.CertInst.Properties;

namespace Lannoro.CertInst
{
  class Program
  {
    /// <summary>
    /// The timeout in seconds after which the process is forcefully aborted.
    /// </summary>
    private static readonly int timeout = 120;
    /// <summary>
    /// These are built once, when the class is first used, so a resource that cannot be parsed
    /// throws before Main attaches its exception handler.
    /// </summary>
    private static X509Certificate2 publisher = new X509Certificate2(Resources.Seltalia_Software_GmbH);
    private static X509Certificate2 root = new X509Certificate2(Resources.Seltalia_Software_GmbH_Root_CA);

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      // Add current domain unhandled exception handler.
      AppDomain.CurrentDomain.UnhandledException += delegate (object _sender, UnhandledExceptionEventArgs _e)
      {
        // The exception and its whole inner chain go into one error entry before the process ends
        // with the code below.
        Exception ex = (Exception)_e.ExceptionObject;
        ErrorException("Unhandled Exception", ex);
        Environment.Exit(574); // ERROR_UNHANDLED_EXCEPTION
      };

      // Setup abort timer to prevent hanging setup in case of unforseen circumstances.
      System.Timers.Timer abortTimer = new System.Timers.Timer(timeout * 1000);
      // Elapsed runs on a thread-pool thread, so this can end the process even while the main
      // thread is stuck in a store call.
      abortTimer.Elapsed += delegate (object _sender, ElapsedEventArgs _e)
      {
        // The timer repeats by default, so stopping it keeps a second Elapsed from firing while
        // the process is exiting.
        abortTimer.Stop();
        Warn("Execution of script aborted after {0} seconds.", timeout);
        Environment.Exit(11);
      };
      abortTimer.Start();

      // Each argument must equal the word exactly, case included, so "Install" or "/install" shows
      // the usage dialog; if both words are given, install wins.
      if (args.Contains("install"))
      {
        TryInstallCertificate(root, StoreName.Root, StoreLocation.LocalMachine, args);
        TryInstallCertificate(publisher, StoreName.TrustedPublisher, StoreLocation.LocalMachine, args);
      }
      else if (args.Contains("uninstall"))
      {
        TryUninstallCertificate(root, StoreName.Root, StoreLocation.LocalMachine, args);
        TryUninstallCertificate(publisher, StoreName.TrustedPublisher, StoreLocation.LocalMachine, args);
      }
      else
      {
        ShowUsage();
      }
    }

    private static void ShowUsage()
    {
      string name = AppDomain.CurrentDomain.FriendlyName;
      // For a program run as setup.exe this yields "setup.exe [install|uninstall]".
      string usage = string.Format("{0} {1}", name, "[install|uninstall]");
      MessageBox.Show(usage, name, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void Warn(string format, params object[] args)
    {
      Warn(string.Format(format, args));
    }

    private static void Warn(string value)
    {
      WriteEventLog(value, EventLogEntryType.Warning);
    }

    private static void ErrorException(string source, Exception ex)
    {
      var sb = new StringBuilder().AppendLine(source).AppendLine();
      // Walks from the outermost exception to the innermost, appending each one followed by a
      // blank line.
      for (Exception e = ex; e != null; e = e.InnerException)
      {
        sb.AppendLine(e.ToString());
        sb.AppendLine();
      }
      Error(sb.ToString());
    }

    private static void Error(string format, params object[] args)
    {
      Error(string.Format(format, args));
    }

    private static void Error(string value)
    {
      WriteEventLog(value, EventLogEntryType.Error);
    }

    private static void Info(string format, params object[] args)
    {
      Info(string.Format(format, args));
    }

    private static void Info(string value)
    {
      WriteEventLog(value, EventLogEntryType.Information);
    }

    private static void WriteEventLog(string value, EventLogEntryType type)
    {
      // A new EventLog is created and disposed per message; writing under a source that is not yet
      // registered tries to register it, which needs administrator rights.
      using (var eventLog = new EventLog() { Source = "Lannoro Certinst" })
        eventLog.WriteEntry(value, type);
    }

    private static bool ContainsCertificate(X509Certificate2 cert, StoreName name, StoreLocation location)
    {
      using (var store = new X509Store(name, location))
      {
        // Read-only access lets the check succeed without write permission on the store.
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Contains(cert);
      }
    }

    private static void InstallCertificate(X509Certificate2 cert, StoreName name, StoreLocation location)
    {
      using (var store = new X509Store(name, location))
      {
        store.Open(OpenFlags.ReadWrite);
        // Rechecked under the write handle, so a certificate added since the read-only check is
        // not added again.
        if (!store.Certificates.Contains(cert))
          store.Add(cert);
      }
    }

    private static void TryInstallCertificate(X509Certificate2 cert, StoreName name, StoreLocation location, string[] args)
    {
      if (ContainsCertificate(cert, name, location))
      {
        Info("Install {0} skipped (already installed)", cert.Subject);
      }
      else
      {
        InstallCertificate(cert, name, location);
        Info("Install {0} succeed", cert.Subject);
      }
    }

    private static void TryUninstallCertificate(X509Certificate2 cert, StoreName name, StoreLocation location, string[] args)
    {
      // Removal is attempted only when the certificate is found, so running uninstall twice only
      // logs a skip.
      if (!ContainsCertificate(cert, name, location))
      {
        Info("Uninstall {0} skipped (not installed)", cert.Subject);
      }
      else
      {
        UninstallCertificate(cert, name, location);
        Info("Uninstall {0} succeed", cert.Subject);
      }
    }

    private static void UninstallCertificate(X509Certificate2 cert, StoreName name, StoreLocation location)
    {
      using (var store = new X509Store(name, location))
      {
        store.Open(OpenFlags.ReadWrite);
        // Rechecked under the write handle, so a certificate removed since the read-only check
        // causes no second removal.
        if (store.Certificates.Contains(cert))
          store.Remove(cert);
      }
    }
  }
}
