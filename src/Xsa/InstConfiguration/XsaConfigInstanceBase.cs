/*
 * Holds the one process-wide handle to the instrument configuration library and the two interfaces
 * it hands out: a read-only public interface and a maintenance interface obtained with an
 * authentication code. The keys are registered once per process by the static constructors, before
 * any instance exists. The first constructed instance becomes the singleton, loads or attaches to
 * the configuration, and gets both interfaces; later constructions only post a warning. All reads
 * and resets of the singleton go through one lock.
 */
using Keysight.SA.InstConfInterfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Xsa.Web.Config;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Client of the instrument config access API
    /// </summary>
    internal abstract class XsaConfigInstanceBase
    {
        #region Static code

        /// <summary>
        /// Singleton instance of class XsaConfigInstanceBase.
        /// </summary>
        private static XsaConfigInstanceBase _theInstance = null;

        /// <summary>
        /// Synchronization object for getting GlobalState
        /// </summary>
        private static object _stateLock = new object();

        /// <summary>
        /// lowest level code where setup gets executed before anything else is done
        /// </summary>
        static XsaConfigInstanceBase()
        {
            // must be first
            if (!MaintenanceSetup.ChallengeCodeInstSetupDone)
            {
                RegAndConfigHelper.ReportDebugStatus("Interface Setup", "Setup is out of order");
            }

            // Reading MaintenanceSetup above first runs its static constructor, which registers
            // the challenge-code key. The authentication key is registered here, and only then is
            // the done flag set that the instance constructor checks.
            MaintenanceSetup.SetupAuthKey(MaintenanceSetup.XsaConfigMaintenanceName, MangledKeyConstants.Key9_IF, MangledKeyConstants.Key9_BR);

            MaintenanceSetup.SetAuthInstDone();
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// Initializes the singleton on first call.  
        /// Subsequent calls only post a warning.
        /// </summary>
        protected XsaConfigInstanceBase(string currentConfig,
                                    string configFile,
                                    IRacHelper racHelper = null)
        {
            // This is set first so every report from the steps below goes through the supplied
            // helper; a null helper is stored as given.
            RegAndConfigHelper.Implementation = racHelper;
            // This should have been set up in static constructor above
            if (!MaintenanceSetup.AuthKeyInstSetupDone)
            {
                RegAndConfigHelper.ReportDebugStatus("Interface Setup", "Setup is out of order");
            }
            // The validator is added at most once, however many instances are constructed.
            if (!AuthenticationService.Instance.HasValidator(MaintenanceSetup.XsaConfigMaintenanceName))
            {
                AuthenticationService.Instance.AddValidator(MaintenanceSetup.XsaConfigMaintenanceName, MangledKeyConstants.Key9_IR);
            }

            lock (_stateLock)
            {
                // A second construction keeps the first instance. It posts a warning with the
                // current stack and returns, leaving this object's interface fields null.
                if (_theInstance != null)
                {
                    StackTrace stackTrace = new StackTrace(true);
                    RegAndConfigHelper.PostDebugWarning("XsaConfigInstanceBase.CreateInstance()", false,
                        "Singleton XsaConfigInstanceBase has already been created" + Environment.NewLine + Environment.NewLine +
                        "Stack Trace:" + Environment.NewLine + stackTrace.ToString(),
                        RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return;
                }

                // The public interface is always read-only.
                if (xSAConfigMaintenance.IsLoaded)
                {
                    // If the library already holds a loaded configuration, its read-only view is
                    // reused. Otherwise the configuration is created from currentConfig and
                    // configFile.
                    _publicInterface = (IxSAConfiguration)xSAConfigMaintenance.GetReadOnlyInterface();
                }
                else
                {
                    _publicInterface = (IxSAConfiguration)xSAConfigMaintenance.CreateInstance(currentConfig, configFile);
                }

                // get the challenge code...
                var challengeCode = xSAConfigMaintenance.GetChallengeCode();
                // The code is derived from this assembly's full name, the challenge code just
                // fetched and the maintenance name, and is then exchanged for the maintenance
                // interface.
                uint exeGeneratedAuthCode = AuthenticationService.Instance.GenerateAuthCode(Assembly.GetExecutingAssembly().FullName,
                     challengeCode, MaintenanceSetup.XsaConfigMaintenanceName);

                _maintenanceInterface = xSAConfigMaintenance.GetMaintenanceInterface(exeGeneratedAuthCode);

                // The instance is registered only once the interfaces are fetched, so a load that
                // throws leaves no half-set singleton and the next construction tries again.
                _theInstance = this;
            }
        }

        /// <summary>
        /// Gets access to the public interface to the config
        /// </summary>
        public IxSAConfiguration PublicInterface
        {
            get
            {
                lock (_stateLock)
                {
                    if (_theInstance == null)
                    {
                        RegAndConfigHelper.PostDebugWarning("XsaConfigInstanceBase.Instance", false,
                            "Singleton XsaConfigInstanceBase has not yet been created",
                            RegAndConfigHelper.PostInstErrorEnum.NoError);
                    }
                    // Reads the singleton's field rather than this object's, so any instance, even
                    // one rejected as a duplicate, returns the singleton's interface.
                    return _theInstance == null ? null : _theInstance._publicInterface;
                }
            }
        }

        /// <summary>
        /// Gets access to any non-public interface to the config
        /// </summary>
        public IxSAConfigMaintenance MaintenanceInterface
        {
            get
            {
                lock (_stateLock)
                {
                    if (_theInstance == null)
                    {
                        RegAndConfigHelper.PostDebugWarning("XsaConfigInstanceBase.Instance", false,
                            "Singleton XsaConfigInstanceBase has not yet been created",
                            RegAndConfigHelper.PostInstErrorEnum.NoError);
                    }
                    // Same rule as PublicInterface: the singleton's maintenance interface is
                    // returned.
                    return _theInstance == null ? null : _theInstance._maintenanceInterface;
                }
            }
        }

        protected static XsaConfigInstanceBase TheInstance
        {
            get
            {
                lock (_stateLock)
                {
                    return _theInstance;
                }
            }
        }

        protected static bool ConfigIsLoaded
        {
            get
            {
                lock (_stateLock)
                {
                    // Reports not loaded while no singleton exists, whatever the library's own
                    // state.
                    if (_theInstance == null)
                        return false;
                    return xSAConfigMaintenance.IsLoaded;
                }
            }
        }

        internal static void ResetStatics()
        {
            lock (_stateLock)
            {
                // Static constructors do not run again, so the key registration from the first
                // setup stays in place; only the singleton and the library's statics are cleared.
                if (_theInstance is IDisposable)
                    ((IDisposable)_theInstance).Dispose();
                _theInstance = null;
                InstConfigStaticResetter.Reset();
            }
        }

        #region Data members

        /// <summary>
        /// Keep a static lock object used to synchronize threads when accessing
        /// <seealso cref="_theInstance"/>
        /// </summary>
        protected static object StateLock
        {
            // Subclasses lock on this same object, so their work is serialized with the singleton
            // reads above.
            get { return _stateLock; }
        }

        private IxSAConfiguration _publicInterface;

        private IxSAConfigMaintenance _maintenanceInterface;

        #endregion

        public override string ToString()
        {
            return ToString(false, false);
        }

        public string ToString(bool verbose, bool includeProcessConfigs)
        {
            // With no public interface the text is "<null>"; otherwise it is a read-only summary
            // of model number, serial number and current process config.
            string txt = _publicInterface == null ? "<null>" :
                string.Format("[R/O] {0}, {1}, {2}", _publicInterface.ModelNumber, _publicInterface.SerialNumber, _publicInterface.CurrentProcessConfigName);

            if (_maintenanceInterface != null)
            {
                // When a maintenance interface exists, its own text replaces that summary
                // entirely.
                txt = _maintenanceInterface.ToString(verbose, includeProcessConfigs);
            }
            return txt;
        }

        #region MaintenanceBringupSteps

        /// <summary>
        /// Maintenance assembly bringup registers the challenge-code key and the
        /// authentication key under the maintenance interface name used for
        /// 'xSAConfigMaintenance'.  Both need to be done before anyone attempts
        /// to do any registry read/write.
        /// </summary>
        internal static class MaintenanceSetup
        {
            /// <summary>
            /// The challenge-code key, the authentication key and the validator are all registered
            /// under this single name.
            /// </summary>
            internal const string XsaConfigMaintenanceName = "xSAInstConfig-inst";

            internal static bool ChallengeCodeInstSetupDone { get; private set; }


            /// <summary>
            /// This is set only by SetAuthInstDone, after the outer class's static constructor has
            /// registered the authentication key.
            /// </summary>
            internal static bool AuthKeyInstSetupDone { get; private set; }

            static MaintenanceSetup()
            {
                SetupCCKey(XsaConfigMaintenanceName, MangledKeyConstants.Key9_HI, MangledKeyConstants.Key9_BF);
                // This is set once the challenge-code key is registered, on first use of this
                // class.
                ChallengeCodeInstSetupDone = true;
            }

            internal static void SetupAuthKey(string name, int[] ifKey, byte[] brKey)
            {
                // Adds the key only if none exists under the name, so repeated calls change
                // nothing.
                if (!AuthenticationService.HasKeyEntry(name))
                {
                    AuthenticationService.AddKey(name, ifKey, brKey);
                }
            }

            private static void SetupCCKey(string name, int[] hi, byte[] bf)
            {
                // In order for the secret key to be mangled for storage, we need something
                // to ID it in relation to, so generate one to be the unique ID
                int mangleHashForKey = KeyMangler.GenericRandomSequence.Next();

                // A random ID is drawn on every call, but it is stored only when the name has no
                // key yet.
                if (!ChallengeCodeEntry.KeyExists(name))
                {
                    ChallengeCodeEntry.AddKey(name, mangleHashForKey, hi, bf);
                }
            }

            internal static void SetAuthInstDone()
            {
                AuthKeyInstSetupDone = true;
            }
        }

        #endregion
    }
}
