/*
 * STAND-IN for the instrument configuration library's public interfaces
 * (Keysight.SA.InstConfInterfaces), which are not available here. Only the members this program
 * calls are present. The configuration behind them is loaded by xSAConfigMaintenance.
 */
using System;
using System.Collections.Generic;
using Xsa.InstConfiguration;

namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>
    /// Read-only view of the instrument configuration
    /// </summary>
    public interface IxSAConfiguration
    {
        string ModelNumber { get; }
        string SerialNumber { get; }
        string CurrentProcessConfigName { get; }
        IxSAFamilyConfiguration CurrentFamilyConfig { get; }
    }

    /// <summary>
    /// Maintenance view of the instrument configuration, handed out for a valid auth code
    /// </summary>
    public interface IxSAConfigMaintenance
    {
        /// <summary>Family configs keyed by product family</summary>
        IReadOnlyDictionary<string, IFamilyConfigMaintenance> FamilyConfigs { get; }
        /// <summary>Process configs keyed by name</summary>
        IReadOnlyDictionary<string, IProcessConfigMaintenance> Configs { get; }
        string ToString(bool verbose, bool includeProcessConfigs);
    }

    public interface IxSAFamilyConfiguration
    {
        string ProductFamily { get; }
        string ModelNumber { get; }
    }

    /// <summary>
    /// Receives the configuration library's diagnostic reports
    /// </summary>
    public interface IRacHelper
    {
        void OnProductNameValueAccessError(string unknownMsg);
        void PostDebugWarning(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError);
        void PostDebugException(string codeSegment, string msg, Exception ex, bool assert, RegAndConfigHelper.PostInstErrorEnum postInstError);
        void ReportDebugStatus(string codeSegment, string msg);
    }

    public static class ProductNames
    {
        /// <summary>
        /// Family given when no configured family matches the model number
        /// </summary>
        public const string CatchAllFamily = "Unknown";

        /// <summary>
        /// The family of the process config whose HostIdModel is the model number, else of the
        /// family whose ModelNumber it is, else the catch-all family, reported to onError.
        /// </summary>
        public static string GetProductFamilyFromModelNumber(string modelNumber, Action<string> onError)
        {
            InstConfig config = xSAConfigMaintenance.Loaded;
            if (config != null)
            {
                foreach (IProcessConfigMaintenance processConfig in config.Configs.Values)
                {
                    if (processConfig.HostIdModel == modelNumber)
                        return processConfig.ProductFamily;
                }
                foreach (IFamilyConfigMaintenance familyConfig in config.FamilyConfigs.Values)
                {
                    if (familyConfig.ModelNumber == modelNumber)
                        return familyConfig.ProductFamily;
                }
            }
            onError(string.Format("Model number '{0}' matches no product family; the catch-all '{1}' was used", modelNumber, CatchAllFamily));
            return CatchAllFamily;
        }
    }
}
