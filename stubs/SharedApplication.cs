/*
 * STAND-IN for three shared application libraries that are not available here: the resource
 * catalog (SoftpanelResources), the single-instance guard (SingleApplication) and the message log
 * (MessageLogger). Only the members this program calls are present.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Agilent.SA.Application.ResourceCatalog
{
    /// <summary>
    /// The English texts of the catalog
    /// </summary>
    public static class SoftpanelResources
    {
        /// <summary>{0} is the program's display name</summary>
        public const string AlreadyRunningNoAutoCloseMsgFormat = "{0} is already running. Close it before starting it again.";
        public const string ConfigureApplications1 = "Configure Applications";
        public const string InstrumentTypes = "Instrument Types";
        public const string Selected = "Selected";
        public const string ModelNumber = "Model Number";
        public const string Configure = "Configure";
    }
}

namespace Agilent.SA.SystemInternal
{
    /// <summary>
    /// Single-instance guard over a named mutex
    /// </summary>
    public static class SingleApplication
    {
        /// <summary>
        /// Mutexes this process holds for its whole life
        /// </summary>
        private static readonly List<Mutex> _heldMutexes = new List<Mutex>();

        public static string CreateMutexName(string exeName, string args)
        {
            // A backslash would be read as a namespace separator.
            return (Path.GetFileNameWithoutExtension(exeName) + "_" + args).Replace('\\', '_');
        }

        /// <summary>
        /// True when another process holds the mutex. With hold set the mutex is created and held
        /// for the life of the process; otherwise it is only checked. machineWide puts the name in
        /// the global namespace.
        /// </summary>
        public static bool IsAlreadyRunning(string mutexName, bool hold, bool machineWide)
        {
            string name = (machineWide ? @"Global\" : @"Local\") + mutexName;
            if (!hold)
            {
                Mutex existing;
                if (!Mutex.TryOpenExisting(name, out existing))
                    return false;
                existing.Dispose();
                return true;
            }
            bool createdNew;
            Mutex mutex = new Mutex(true, name, out createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return true;
            }
            lock (_heldMutexes)
            {
                _heldMutexes.Add(mutex);
            }
            return false;
        }

        public static string GetProcConfigDisplayName(string exeName, string args)
        {
            string name = Path.GetFileNameWithoutExtension(exeName);
            return string.IsNullOrEmpty(args) ? name : name + " " + args;
        }
    }
}

namespace Agilent.SA.Utils
{
    /// <summary>
    /// Message log that writes through Trace
    /// </summary>
    public class MessageLogger
    {
        private static readonly MessageLogger _instance = new MessageLogger();

        public static MessageLogger Instance
        {
            get { return _instance; }
        }

        public void Publish(string message, EventLogEntryType entryType)
        {
            Trace.WriteLine(message, entryType.ToString());
        }
    }
}
