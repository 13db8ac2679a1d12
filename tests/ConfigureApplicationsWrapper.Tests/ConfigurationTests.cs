/*
 * Checks the configuration stack with xUnit. Each configuration test writes XML to a temp file,
 * resets the process-wide configuration and loads the file, then checks the instrument type list,
 * the current family or the view-model's change notification. Because that configuration is
 * shared, tests run one at a time. Other tests check auth codes under the maintenance validator,
 * key demangling, and what ConfigAppsRacHelper writes to Trace.
 */
using ConfigureApplicationsWrapper.Model;
using ConfigureApplicationsWrapper.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xsa.InstConfiguration;
using Xsa.Web.Config;
using Xunit;

// The configuration is a process-wide singleton.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConfigureApplicationsWrapper.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// FamA's own ModelNumber is FA, but its three process configs carry host models B, A and
        /// B. FamB's ModelNumber is C100.
        /// </summary>
        private const string TwoFamilies =
            "<InstConfig ModelNumber='M-1' SerialNumber='S-1' CurrentProcessConfig='A-1'>" +
            "<Family ProductFamily='FamA' ModelNumber='FA' /><Family ProductFamily='FamB' ModelNumber='C100' />" +
            "<ProcessConfig Name='A-1' ProductFamily='FamA' HostIdModel='B' />" +
            "<ProcessConfig Name='A-2' ProductFamily='FamA' HostIdModel='A' />" +
            "<ProcessConfig Name='A-3' ProductFamily='FamA' HostIdModel='B' /></InstConfig>";

        /// <summary>
        /// Loads the configuration from the given XML, as the program does at start.
        /// </summary>
        internal static void Load(string xml)
        {
            // The file is deleted right after CreateInstance, so later assertions rely on it being
            // read during that call. Reset comes first so this file replaces whatever an earlier
            // test loaded.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, xml);
            xSAConfiguration.Reset();
            xSAConfiguration.CreateInstance("N/A", file);
            File.Delete(file);
        }

        [Fact]
        public void ListsTheInstrumentTypesOfTheConfiguration()
        {
            Load(TwoFamilies);

            Assert.NotNull(xSAConfiguration.MaintenanceInstance);
            // FamA is expected as 'A/B', not its ModelNumber FA, and FamB as C100.
            Assert.Equal(new[] { "A/B", "C100" }, new InstrumentTypeListModel().InstrumentTypeList.Select(t => t.ModelNumber));
        }

        [Fact]
        public void ResetMakesTheNextCreateInstanceReadTheNewFile()
        {
            Load(TwoFamilies);
            Load("<InstConfig><Family ProductFamily='FamC' ModelNumber='C200' /></InstConfig>");

            // The second file has one family and no process config, so the current family is
            // expected to be C200, with nothing of the first file left.
            Assert.Equal("C200", xSAConfiguration.Instance.CurrentFamilyConfig.ModelNumber);
            Assert.Equal(new[] { "C200" }, new InstrumentTypeListModel().InstrumentTypeList.Select(t => t.ModelNumber));
        }

        [Fact]
        public void AnUnreadableFileGivesNoInstrumentType()
        {
            // An unreadable file still gives a maintenance instance, with no family in it.
            Load("not xml");

            Assert.Empty(xSAConfiguration.MaintenanceInstance.FamilyConfigs);
        }

        [Fact]
        public void SelectingATypeNotifiesIsSelected()
        {
            Load(TwoFamilies);
            InstrumentTypeVM typeVM = new InstrumentTypeVM(new InstrumentTypeListModel().InstrumentTypeList.First());
            List<string> changed = new List<string>();
            // With no view dispatcher set, notifications are raised on the calling thread, so the
            // list is complete before the assertion runs.
            typeVM.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            typeVM.IsSelected = true;

            Assert.True(typeVM.IsSelected);
            Assert.Equal(new[] { "IsSelected" }, changed);
        }
    }

    public class AuthenticationTests
    {
        /// <summary>
        /// This is the same name xSAConfigMaintenance registers its validator under in its static
        /// constructor.
        /// </summary>
        private const string Validator = "xSAInstConfig-inst";

        [Fact]
        public void OnlyARightUnexpiredCodeValidates()
        {
            // Building the configuration registers the validator.
            ConfigurationTests.Load("<InstConfig />");
            AuthenticationService service = AuthenticationService.Instance;
            uint challenge = service.GenerateChallengeCode("tests");
            uint authCode = service.GenerateAuthCode("tests", challenge, Validator);

            Assert.True(service.ValidateAuthorizationCode("tests", authCode, Validator));
            // A code one off is rejected. An unknown validator gives auth code 0, and the string
            // overload rejects a code under that validator too.
            Assert.False(service.ValidateAuthorizationCode("tests", authCode + 1, Validator));
            Assert.Equal(0u, service.GenerateAuthCode("tests", challenge, "unknown"));
            Assert.False(service.ValidateAuthorizationCode("tests", "0", "unknown"));
            // Validations on several threads at once share one HMAC.
            Assert.True(Enumerable.Range(0, 20000).AsParallel().WithDegreeOfParallelism(4)
                .All(i => service.ValidateAuthorizationCode("tests", authCode, Validator)));

            // Marking the challenge expired makes the same code fail.
            service.ChallengeCodeStatus.Single(c => c.Name == "tests").IsExpired = true;
            Assert.False(service.ValidateAuthorizationCode("tests", authCode, Validator));
        }

        [Fact]
        public void DemanglingUndoesMangling()
        {
            // The bytes are 7, 14, … 140, so i*7 never wraps the byte cast.
            byte[] key = Enumerable.Range(1, 20).Select(i => (byte)(i * 7)).ToArray();
            List<object> pieces = KeyMangler.MangleKey(key);

            Assert.Equal(key, KeyDemangler.DemangleKey(pieces));

            // With the second piece emptied, the result is expected to be 20 zero bytes, not an
            // exception.
            pieces[1] = new int[0];
            Assert.Equal(new byte[20], KeyDemangler.DemangleKey(pieces));
        }
    }

    public class ConfigAppsRacHelperTests
    {
        /// <summary>
        /// Flush moves buffered text into the writer before it is read. The listener is removed in
        /// finally so later tests don't write into it.
        /// </summary>
        private static string Report(Action<ConfigAppsRacHelper> report)
        {
            StringWriter writer = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                report(new ConfigAppsRacHelper());
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            return writer.ToString();
        }

        [Fact]
        public void WarningsAreWrittenOnlyAboveNoError()
        {
            // A NoError warning writes nothing. An Error warning writes the level tag, then the
            // segment and the message.
            Assert.Equal("", Report(h => h.PostDebugWarning("Load", "bad value", RegAndConfigHelper.PostInstErrorEnum.NoError)));
            Assert.Contains("[Error] Load: bad value", Report(h => h.PostDebugWarning("Load", "bad value", RegAndConfigHelper.PostInstErrorEnum.Error)));
        }

        [Fact]
        public void AnExceptionReportCarriesTheException()
        {
            // The text carries the exception's type name and message.
            string text = Report(h => h.PostDebugException("Load", "failed", new InvalidOperationException("boom"), false, RegAndConfigHelper.PostInstErrorEnum.Error));

            Assert.Contains("Load: failed", text);
            Assert.Contains("InvalidOperationException: boom", text);
        }
    }
}
