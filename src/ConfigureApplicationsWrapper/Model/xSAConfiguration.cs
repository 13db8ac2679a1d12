/*
 * Concrete singleton over the shared instrument-configuration base. CreateInstance builds it once
 * with a reporter that writes to Trace and the event log. The static accessors then read the
 * public or maintenance interface of whatever instance the base holds.
 */
using Keysight.SA.InstConfInterfaces;
using Xsa.InstConfiguration;
using System.Diagnostics.CodeAnalysis;

namespace ConfigureApplicationsWrapper.Model
{
    /// <summary>
    /// Client of the instrument config access API
    /// </summary>
    internal class xSAConfiguration : XsaConfigInstanceBase
    {
        private xSAConfiguration(string currentConfig, string configFile, IRacHelper statusReporter)
            : base(currentConfig, configFile, statusReporter)
        {
        }

        internal static xSAConfiguration CreateInstance(string currentConfig, string configFile = null)
        {
            // The held instance is reused only when it is of this type. Otherwise a new one is
            // built, and the base constructor registers it only if no instance is held yet.
            xSAConfiguration instance = TheInstance as xSAConfiguration;
            if (instance == null)
                instance = new xSAConfiguration(currentConfig, configFile, new ConfigAppsRacHelper());
            return instance;
        }

        internal static IxSAConfiguration Instance
        {
            get { return TheInstance.PublicInterface; }
        }

        internal static IxSAConfigMaintenance MaintenanceInstance
        {
            get { return TheInstance.MaintenanceInterface; }
        }

        internal static bool IsLoaded
        {
            get { return ConfigIsLoaded; }
        }

        /// <summary>
        /// Remove the (singleton) instance.  This is mostly needed for unit testing.  It does have
        /// to be called when the information changes though.
        /// </summary>
        internal static void Reset()
        {
            // After this, the next CreateInstance builds and loads a new instance.
            ResetStatics();
        }
    }
}
