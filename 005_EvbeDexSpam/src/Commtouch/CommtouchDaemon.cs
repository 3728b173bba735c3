using System;
using System.Threading;

namespace EvbeDex.Spam.Commtouch
{
	/// <summary>
	/// The main singleton interface between SmarterMail and Commtouch.
	/// Delegates all Antispam &amp; Outbreak Defense tasks to Commtouch.
	/// </summary>
	public sealed class CommtouchDaemon : ICommtouchDaemon
	{
		/// <summary>
		/// License information to use with Commtouch
		/// </summary>
		public static CommtouchLicenseDetails LicenseDetails { get; set; }

		/// <summary>
		/// Guards access to the COM object and the initialization state.
		/// </summary>
		private static readonly object CheckLock = new object();
		private static bool initialized = false;
		private static CommtouchInitializationResult initializationResult = null;
		private ASAPCOMLib.ASAPMain _commtouch;	//internal member, used in a thread-safe manner & ensure it has been initialized!

		#region Singleton
		private static volatile CommtouchDaemon instance;

		/// <summary>
		/// Private constructor for singleton - CommtouchDaemon instance can only be retrieved through the Instance property.
		/// </summary>
		private CommtouchDaemon() { }

		/// <summary>
		/// Thread-safe internal/private interface to the Commtouch component
		/// </summary>
		internal ASAPCOMLib.ASAPMain CommtouchInterface
		{
			get
			{
				lock (CheckLock)
					return _commtouch;
			}
		}

		/// <summary>
		/// Singleton instance of CommtouchDaemon - thread-safe interface to Commtouch.
		/// </summary>
		public static CommtouchDaemon Instance
		{
			get
			{
				//Create the singleton, if it does not already exist
				if (instance == null)
				{
					//lock #1, so only 1 thread can get in here at 1 time
					lock (typeof(CommtouchDaemon))
					{

						//another check, to make sure a previous thread didn't already create it
						if (instance == null)
						{
							instance = new CommtouchDaemon();
							// The instance is already stored before this check, so a later call
							// returns it even though this call threw.
							if (LicenseDetails == null)
								throw new InvalidOperationException("Commtouch license details are not set");
						}
					}
				}

				return instance;
			}
		}
		#endregion

		/// <summary>
		/// Reinitialize (synchronize) Commtouch Antispam.
		/// When an error occurs, failure is returned, otherwise all submissions were successful.
		/// </summary>
		public CommtouchInitializationResult Reinitialize()
		{
			// Clearing the flag forces Initialize to build a new COM object and resynchronize
			// patterns.
			initialized = false;

			lock (typeof(CommtouchDaemon))
			{
				lock (CheckLock)
					return Initialize();
			}
		}

		private CommtouchInitializationResult Initialize()
		{
			// A successful earlier initialization is reused; an errored one is retried.
			if (initialized && !initializationResult.IsErrored)
				//we only want to initialize once
				return initializationResult;

			// Prepare the initialization string
			string tempDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string initString = string.Format("ServerAddress={0};LicenseKey={1};TempDir={2}",
				LicenseDetails.ResolverAddress,
				LicenseDetails.CommtouchLicenseKey,
				tempDirectory);

			initializationResult = new CommtouchInitializationResult();

			// Attempt to initialize the AntiSpam engine
			try
			{
				// A new COM object replaces the old one; if Initialize or SynchronizePatterns
				// throws, the partly set up object stays assigned while initialized stays false.
				_commtouch = new ASAPCOMLib.ASAPMainClass();
				_commtouch.Initialize(initString);
				_commtouch.SynchronizePatterns();
				initialized = true;
			}
			catch (Exception ex)
			{
				initializationResult.ErrorText = ex.ToString();
				initializationResult.IsErrored = true;
			}

			return initializationResult;
		}
	}
}
