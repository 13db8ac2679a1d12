/*
 * STAND-IN for the instrument configuration library (Xsa.InstConfiguration), which is not
 * available here. Only the members this program calls are present. The configuration is a plain
 * XML file (see InstConfig.xml beside this file); the maintenance view is handed out only for an
 * auth code that the project's own AuthenticationService validates.
 */
using Keysight.SA.InstConfInterfaces;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xsa.Web.Config;

namespace Xsa.InstConfiguration
{
    public interface IFamilyConfigMaintenance : IxSAFamilyConfiguration
    {
    }

    public interface IProcessConfigMaintenance
    {
        string ProductFamily { get; }
        string HostIdModel { get; }
    }

    internal class FamilyConfig : IFamilyConfigMaintenance
    {
        public string ProductFamily { get; set; }
        public string ModelNumber { get; set; }
    }

    internal class ProcessConfig : IProcessConfigMaintenance
    {
        public string Name { get; set; }
        public string ProductFamily { get; set; }
        public string HostIdModel { get; set; }
    }

    /// <summary>
    /// The loaded configuration; it is itself the maintenance view
    /// </summary>
    internal class InstConfig : IxSAConfigMaintenance
    {
        private Dictionary<string, IFamilyConfigMaintenance> _familyConfigs = new Dictionary<string, IFamilyConfigMaintenance>();
        private Dictionary<string, IProcessConfigMaintenance> _configs = new Dictionary<string, IProcessConfigMaintenance>();

        public string ModelNumber { get; private set; }
        public string SerialNumber { get; private set; }
        public string CurrentProcessConfigName { get; private set; }

        public IReadOnlyDictionary<string, IFamilyConfigMaintenance> FamilyConfigs { get { return _familyConfigs; } }
        public IReadOnlyDictionary<string, IProcessConfigMaintenance> Configs { get { return _configs; } }

        /// <summary>
        /// The family of the current process config, else the only family, else null
        /// </summary>
        public IxSAFamilyConfiguration CurrentFamilyConfig
        {
            get
            {
                IProcessConfigMaintenance current;
                IFamilyConfigMaintenance family;
                if (CurrentProcessConfigName != null && _configs.TryGetValue(CurrentProcessConfigName, out current)
                    && _familyConfigs.TryGetValue(current.ProductFamily, out family))
                    return family;
                return _familyConfigs.Count == 1 ? _familyConfigs.Values.First() : null;
            }
        }

        /// <summary>
        /// Reads the file; one that is missing or cannot be read is reported and gives a
        /// configuration with no family.
        /// </summary>
        internal static InstConfig Load(string currentConfig, string configFile)
        {
            InstConfig config = new InstConfig();
            try
            {
                XElement root = XDocument.Load(configFile).Root;
                config.ModelNumber = (string)root.Attribute("ModelNumber");
                config.SerialNumber = (string)root.Attribute("SerialNumber");
                foreach (XElement family in root.Elements("Family"))
                {
                    config._familyConfigs[(string)family.Attribute("ProductFamily")] = new FamilyConfig
                    {
                        ProductFamily = (string)family.Attribute("ProductFamily"),
                        ModelNumber = (string)family.Attribute("ModelNumber")
                    };
                }
                foreach (XElement process in root.Elements("ProcessConfig"))
                {
                    config._configs[(string)process.Attribute("Name")] = new ProcessConfig
                    {
                        Name = (string)process.Attribute("Name"),
                        ProductFamily = (string)process.Attribute("ProductFamily"),
                        HostIdModel = (string)process.Attribute("HostIdModel")
                    };
                }
                // "N/A", or any name the file does not hold, keeps the file's current config.
                config.CurrentProcessConfigName = currentConfig != null && config._configs.ContainsKey(currentConfig)
                    ? currentConfig : (string)root.Attribute("CurrentProcessConfig");
                return config;
            }
            catch (Exception ex)
            {
                RegAndConfigHelper.PostDebugException("xSAConfigMaintenance.CreateInstance", "Cannot read the configuration file " + configFile,
                    ex, false, RegAndConfigHelper.PostInstErrorEnum.Error);
                return new InstConfig();
            }
        }

        public string ToString(bool verbose, bool includeProcessConfigs)
        {
            StringBuilder sb = new StringBuilder(string.Format("{0}, {1}, {2}", ModelNumber, SerialNumber, CurrentProcessConfigName));
            if (verbose)
            {
                foreach (IFamilyConfigMaintenance family in _familyConfigs.Values)
                    sb.AppendLine().AppendFormat("  Family {0}: {1}", family.ProductFamily, family.ModelNumber);
            }
            if (includeProcessConfigs)
            {
                foreach (ProcessConfig process in _configs.Values)
                    sb.AppendLine().AppendFormat("  Config {0}: {1}, {2}", process.Name, process.ProductFamily, process.HostIdModel);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Read-only view of a loaded configuration
    /// </summary>
    internal class ReadOnlyInstConfig : IxSAConfiguration
    {
        private InstConfig _config;

        internal ReadOnlyInstConfig(InstConfig config)
        {
            _config = config;
        }

        public string ModelNumber { get { return _config.ModelNumber; } }
        public string SerialNumber { get { return _config.SerialNumber; } }
        public string CurrentProcessConfigName { get { return _config.CurrentProcessConfigName; } }
        public IxSAFamilyConfiguration CurrentFamilyConfig { get { return _config.CurrentFamilyConfig; } }
    }

    public static class xSAConfigMaintenance
    {
        /// <summary>
        /// Validator and key name the maintenance auth codes are checked under
        /// </summary>
        private const string MaintenanceName = "xSAInstConfig-inst";

        private static object _stateLock = new object();
        private static InstConfig _config;

        static xSAConfigMaintenance()
        {
            // The same registration XsaConfigInstanceBase makes on the program's side.
            ChallengeCodeEntry.AddKey(MaintenanceName, KeyMangler.GenericRandomSequence.Next(), MangledKeyConstants.Key9_HI, MangledKeyConstants.Key9_BF);
            AuthenticationService.AddKey(MaintenanceName, MangledKeyConstants.Key9_IF, MangledKeyConstants.Key9_BR);
            AuthenticationService.Instance.AddValidator(MaintenanceName, MangledKeyConstants.Key9_IR);
        }

        internal static InstConfig Loaded
        {
            get { lock (_stateLock) { return _config; } }
        }

        public static bool IsLoaded
        {
            get { return Loaded != null; }
        }

        /// <summary>
        /// Loads configFile, or InstConfig.xml beside the running program when it is null
        /// </summary>
        public static IxSAConfiguration CreateInstance(string currentConfig, string configFile)
        {
            InstConfig config = InstConfig.Load(currentConfig, configFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstConfig.xml"));
            lock (_stateLock)
            {
                _config = config;
            }
            return GetReadOnlyInterface();
        }

        public static IxSAConfiguration GetReadOnlyInterface()
        {
            InstConfig config = Loaded;
            return config == null ? null : new ReadOnlyInstConfig(config);
        }

        /// <summary>
        /// Issues a challenge for the calling assembly's full name
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static uint GetChallengeCode()
        {
            return AuthenticationService.Instance.GenerateChallengeCode(Assembly.GetCallingAssembly().FullName);
        }

        /// <summary>
        /// The maintenance view, or null when the code does not validate for the calling assembly
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IxSAConfigMaintenance GetMaintenanceInterface(uint authCode)
        {
            if (AuthenticationService.Instance.ValidateAuthorizationCode(Assembly.GetCallingAssembly().FullName, authCode, MaintenanceName))
                return Loaded;
            RegAndConfigHelper.PostDebugException("xSAConfigMaintenance.GetMaintenanceInterface", "The auth code is not valid",
                null, false, RegAndConfigHelper.PostInstErrorEnum.Error);
            return null;
        }

        internal static void Reset()
        {
            lock (_stateLock)
            {
                _config = null;
            }
        }
    }

    public static class InstConfigStaticResetter
    {
        /// <summary>
        /// Unloads the configuration
        /// </summary>
        public static void Reset()
        {
            xSAConfigMaintenance.Reset();
        }
    }

    /// <summary>
    /// Forwards reports to Implementation, and writes them to Trace while none is set
    /// </summary>
    public static class RegAndConfigHelper
    {
        public enum PostInstErrorEnum
        {
            NoError,
            Error
        }

        public static IRacHelper Implementation { get; set; }

        public static void ReportDebugStatus(string codeSegment, string msg)
        {
            IRacHelper helper = Implementation;
            if (helper != null)
                helper.ReportDebugStatus(codeSegment, msg);
            else
                Trace.WriteLine(msg, codeSegment);
        }

        public static void PostDebugWarning(string codeSegment, bool assert, string msg, PostInstErrorEnum postInstError)
        {
            IRacHelper helper = Implementation;
            if (helper != null)
                helper.PostDebugWarning(codeSegment, msg, postInstError);
            else
                Trace.WriteLine(msg, codeSegment);
        }

        public static void PostDebugException(string codeSegment, string msg, Exception ex, bool assert, PostInstErrorEnum postInstError)
        {
            IRacHelper helper = Implementation;
            if (helper != null)
                helper.PostDebugException(codeSegment, msg, ex, assert, postInstError);
            else
                Trace.WriteLine(ex == null ? msg : msg + ": " + ex.Message, codeSegment);
        }

        public static void OnProductNameValueAccessError(string unknownMsg)
        {
            IRacHelper helper = Implementation;
            if (helper != null)
                helper.OnProductNameValueAccessError(unknownMsg);
            else
                Trace.WriteLine(unknownMsg, "ProductNames");
        }
    }

    public enum RegistryKeys
    {
        /// <summary>HKEY_LOCAL_MACHINE\SOFTWARE\Agilent</summary>
        HKLMAgt
    }

    public static class RegHelper
    {
        /// <summary>
        /// Reads valueName under HKEY_LOCAL_MACHINE\SOFTWARE\Agilent\keyName; a missing key or
        /// value gives false and defaultValue. Nothing is written.
        /// </summary>
        public static bool TryGetKeyValue<T>(RegistryKeys rootKey, string keyName, string valueName, out T value, T defaultValue, bool reportMissing)
        {
            // HKLMAgt is the only root key.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Agilent\" + keyName))
            {
                object raw = key == null ? null : key.GetValue(valueName);
                if (raw == null)
                {
                    if (reportMissing)
                        RegAndConfigHelper.ReportDebugStatus("RegHelper.TryGetKeyValue", keyName + "\\" + valueName + " is not set");
                    value = defaultValue;
                    return false;
                }
                value = (T)Convert.ChangeType(raw, typeof(T));
                return true;
            }
        }
    }

    /// <summary>
    /// The five pieces KeyMangler.MangleKey gives for a key of 20 random bytes drawn once per
    /// process; the program and this library both rebuild the same key from them.
    /// </summary>
    public static class MangledKeyConstants
    {
        public static readonly int[] Key9_HI;
        public static readonly int[] Key9_IF;
        public static readonly byte[] Key9_BR;
        public static readonly byte[] Key9_BF;
        public static readonly int[] Key9_IR;

        static MangledKeyConstants()
        {
            byte[] key = new byte[20];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(key);
            }
            List<object> pieces = KeyMangler.MangleKey(key);
            Key9_HI = (int[])pieces[0];
            Key9_IF = (int[])pieces[1];
            Key9_BR = (byte[])pieces[2];
            Key9_BF = (byte[])pieces[3];
            Key9_IR = (int[])pieces[4];
        }
    }
}
