using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using MelriDex.Licensing;
using System.Threading;
using System.Runtime.InteropServices;

namespace MelriDex.Service
{
	///<summary>Windows Service Implemetation</summary>
	public class PrintServer : System.ServiceProcess.ServiceBase
	{
		private const bool m_bTestMode = false;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public PrintServer()
		{
			InitializeComponent();

            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
		}

		// The main entry point for the process
		static void Main()
		{
		    PrintServer svc = null;
            try
            {
                svc = new PrintServer();
                System.ServiceProcess.ServiceBase.Run(svc);
            }
            catch (System.Exception x)
            {
                // svc is still null if the constructor threw, so there is no event log to write to
                // and the process exits silently.
                if (svc != null)
                {
                    svc.EventLog.WriteEntry(
                        "An unexpected error has occurred: " + x.Message,
                        EventLogEntryType.Error);
                }
                Environment.Exit(-1);
            }
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			//
			// PrintServer
			// 
			this.ServiceName = "cynedex";
			components = new System.ComponentModel.Container();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// OnStart()
		/// Start printRuntime.
		/// </summary>
		protected override void OnStart(string[] args)
        {
            try
            {
                // The engine runs on its own thread so OnStart returns at once and the service
                // control manager sees the start as complete. IsBackground lets the process end
                // without waiting for it.
                System.Threading.Thread thread = new Thread(new System.Threading.ThreadStart(StartThreadProc));
                thread.IsBackground = true;
                thread.Start();
            }
            catch (System.Exception x)
            {
                this.EventLog.WriteEntry(
                        "Start command failed: " + x.Message,
                        EventLogEntryType.Error);
                System.Environment.Exit(-1);
            }
		}

		/// <summary>
		/// OnStop()
		/// Stop printRuntime.
		/// </summary>
		protected override void OnStop()
        {
            try
            {
                int result = PrintRuntime.Stop();
                if (result != 0)
                    throw new ExternalException("IPDSDLL.dll Stop returned error code " + result, result);
            }
            catch (System.Exception x)
            {
                this.EventLog.WriteEntry(
                    "Stop command failed: " + x.Message,
                    EventLogEntryType.Error);
                System.Environment.Exit(-1);
            }
		}

		/// <summary>
		/// OnShutdown()
		/// Shutdown printRuntime.
		/// </summary>
		protected override void OnShutdown()
		{
			// Shutdown reuses the stop path, so a failing Stop during shutdown also logs and
			// exits.
			this.OnStop();
		}

		private void StartThreadProc()
		{
			try
			{
			    using (LicensingManager manager = new LicensingManager())
			    {
			        // Run blocks this thread for as long as the native engine runs, so the
			        // LicensingManager stays undisposed until Run returns. A nonzero result is
			        // the engine's error code and goes to the handler below as an exception.
			        int result = PrintRuntime.Run(manager.GetLicenseInfo());
			        if (result != 0)
			            throw new ExternalException("IPDSDLL.dll Run returned error code " + result, result);
			    }
            }
			catch (System.Threading.ThreadAbortException)
			{
			    // The process is ending after a stop and the runtime aborts this background
			    // thread; that is no failure of Run.
			}
			catch (System.Exception x)
			{
			    // Full ToString is logged here, not just Message, so the stack trace from the
			    // worker thread is kept.
			    this.EventLog.WriteEntry("Failed\tto execute Run:\t" + x.ToString(), EventLogEntryType.Error);
                Environment.Exit(-1);
			}
		}

        private class PrintRuntime
        {
            /// <summary>
            /// The native entry points are bound by ordinal (#1, #2), not by name, so they must
            /// match the DLL's export ordinals.
            /// </summary>
            [DllImport("IPDSDLL.dll", EntryPoint = "#1")]
            public static extern int Run(string info);

            [DllImport("IPDSDLL.dll", EntryPoint = "#2")]
            public static extern int Stop();
        }

	}
}
