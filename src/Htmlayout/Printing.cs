/*
 * Managed front for printing implemented inside the runtime host: each extern marked InternalCall
 * runs native code. Printer opens a named printer with a paper width, height and orientation,
 * reports its pixels per inch and controls jobs by id. GetJobStatus returns a bit mask read with
 * the JOB_STATUS_ constants. PrintDocument is created against a Printer and a DocumentSetting,
 * keeps a reference to that printer, and exposes loading, measuring, page count and per-page
 * printing.
 */
using System;
using System.Runtime.CompilerServices;


namespace Htmlayout {
	/// <summary>
	/// Parameterless exception with no message of its own.
	/// </summary>
	public class PrintException : System.Exception {
		public PrintException() :base() { }
	}

	public class Printer : IDisposable {

		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern Printer(string printerName, short width, short height, bool landscape = false);
		IntPtr printer = IntPtr.Zero;

		/// <summary>
		/// Same values as the Windows spooler's JOB_NOTIFY_FIELD_ ids; these are plain ids, unlike
		/// the status bit flags below.
		/// </summary>
		public const uint JOB_NOTIFY_FIELD_STATUS = 10U;
		public const uint JOB_NOTIFY_FIELD_PAGES_PRINTED = 21U;
		//
		// Summary:
		//     The print job is paused.
		public const uint JOB_STATUS_PAUSED = 1U;
		//
		// Summary:
		//     An error is associated with the job.
		public const uint JOB_STATUS_ERROR = 2U;
		//
		// Summary:
		//     The job is being deleted.
		public const uint JOB_STATUS_DELETING = 4U;
		//
		// Summary:
		//     The spooler is spooling the job.
		public const uint JOB_STATUS_SPOOLING = 8U;
		/// <summary>
		/// Each status constant is a distinct power of two, so several can be set at once: a status
		/// of 24 (8 | 16) means spooling and printing.
		/// </summary>
		public const uint JOB_STATUS_PRINTING = 16U;
		public const uint JOB_STATUS_OFFLINE = 32U;
		//
		// Summary:
		//     The printer is out of paper.
		public const uint JOB_STATUS_PAPEROUT = 64U;
		//
		// Summary:
		//     The job has been printed.
		public const uint JOB_STATUS_PRINTED = 128U;
		//
		// Summary:
		//     The job has been deleted.
		public const uint JOB_STATUS_DELETED = 256U;
		public const uint JOB_STATUS_BLOCKED_DEVQ = 512U;
		/// <summary>
		/// Test bits with (status &amp; JOB_STATUS_USER_INTERVENTION) != 0 rather than equality,
		/// since other bits may be set too.
		/// </summary>
		public const uint JOB_STATUS_USER_INTERVENTION = 1024U;
		//
		// Summary:
		//     The job has been restarted.
		public const uint JOB_STATUS_RESTART = 2048U;
		//
		// Summary:
		//     The job has completed.
		public const uint JOB_STATUS_COMPLETE = 4096U;
		public const uint JOB_STATUS_RETAINED = 8192U;
		//
		// Summary:
		//     The job is being rendered locally on the client side.
		public const uint JOB_STATUS_RENDERING_LOCALLY = 16384U;

		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern int PixelPerInchX();
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern int PixelPerInchY();

		/// <summary>
		/// StartJob returns an int; the job-control calls below each take an int job id.
		/// </summary>
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern int	StartJob(string jobName);
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern void	EndJob();
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern void	PauseJob(int jobId);
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern void	ResumeJob(int jobId);
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern void	DeleteJob(int jobId);
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern void	RestartJob(int jobId);
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern uint	GetJobStatus(int jobId);
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern string Name();

		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		extern void Destroy();

		~Printer() { Dispose(false); } // finalizer

		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		/// <summary>
		/// Both Dispose() and the finalizer route here, and Destroy runs only while the handle is
		/// non-zero; GC.SuppressFinalize keeps the finalizer from running again after an explicit
		/// Dispose.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (printer != IntPtr.Zero)
				Destroy();
		}

	}

	public class PrintDocument : IDisposable {
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern void	Load(string url);
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern int	PageCount();
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern void	Measure();
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern void	PrintPage(int pageNo, PrintDocument foreGroundDoc = null);
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern Element DOM();
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		public extern int OffsetY(int pageNo);


		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		private static extern IntPtr Create(Printer printer, ref DocumentSetting setting);
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		extern void Destroy();

		/// <summary>
		/// Create receives the setting by ref and returns the native document handle; the Printer
		/// is kept so the Printer property returns it until disposal.
		/// </summary>
		public PrintDocument(Printer printer, DocumentSetting setting)
		{
			doc = Create(printer, ref setting);
			this.printer = printer;
		}
		IntPtr doc  = IntPtr.Zero;
		Printer printer = null;
		public Printer Printer{get{ return printer; }}

		~PrintDocument() { Dispose(false); } // finalizer

		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		/// <summary>
		/// Destroy is called only while doc holds a handle. Disposing drops the Printer reference
		/// but does not dispose the Printer, which remains the caller's to release.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (doc != IntPtr.Zero)
			{
					Destroy();
					printer = null;
			}
		}
	}

}
