/*
 * Receives the configuration library's diagnostic reports and writes them to Trace and to the
 * Windows event log under the source "SA". Warnings and errors are filtered by their error level:
 * at NoError they produce no output, and otherwise they go to both outputs. Event-log failures are
 * swallowed so they do not reach the caller. Status messages always go to Trace only.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Keysight.SA.InstConfInterfaces;
using System.Runtime;
using System.Diagnostics.CodeAnalysis;
using Xsa.InstConfiguration;

namespace ConfigureApplicationsWrapper.Model
{
    /// <summary>
    /// IRacHelper implementation that reports through Trace and the event log
    /// </summary>
    internal class ConfigAppsRacHelper : IRacHelper
    {
        /// <summary>
        /// The switch is static, so every helper shares it. The name "RegAndConfigHelper" is the
        /// name the application configuration file uses to set its level.
        /// </summary>
        static private TraceSwitch m_debug = new TraceSwitch("RegAndConfigHelper", "Control debug output from RegHelper and ReadWriteConfig utilities");

        public TraceSwitch DebugSwitch { get { return m_debug; } }

        public ConfigAppsRacHelper()
        {
        }

        /// <summary>
        /// Handle lookup errors during the creation of default configurations
        /// </summary>
        /// <param name="unknownMsg">A message indicating the input value,
        ///  the original product name and whether the catch-all clause was invoked.</param>
        public void OnProductNameValueAccessError(string unknownMsg)
        {
        }

        /// <summary>
        /// Called from methods here when a warning event should be posted to whatever event 
        /// logging mechanism is used
        /// </summary>
        /// <param name="codeSegment">The region of code where the error was detected (e.g. "RegisterMethods::CreateSourceProxy")</param>
        /// <param name="msg">The error message</param>
        /// <param name="postInstError">Indicates whether the error is sufficient to invalidate the
        /// configuration information.</param>
        public void PostDebugWarning(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            // A NoError warning is dropped entirely, with no trace line either.
            if (postInstError != RegAndConfigHelper.PostInstErrorEnum.NoError)
            {
                // For level L, segment "Load" and message "bad value" this gives "[L] Load: bad
                // value".
                string finalMessage = string.Format("[{0}] {1}: {2}", postInstError, codeSegment, msg);
                Trace.WriteLine(finalMessage);
                // Writing to the event log can throw, for example when the source is not
                // registered and the process cannot create it; the empty catch keeps that from
                // failing the caller.
                try
                {
                    System.Diagnostics.EventLog.WriteEntry(_eventSource,
                                     finalMessage,
                                     EventLogEntryType.Warning
                                     );
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Event-log source used for both warnings and errors.
        /// </summary>
        private const string _eventSource = "SA";

        /// <summary>
        /// Called from methods here when an error event should be posted to whatever event 
        /// logging mechanism is used
        /// </summary>
        /// <param name="codeSegment">The region of code where the error was detected (e.g. "RegisterMethods::CreateSourceProxy")</param>
        /// <param name="msg">The error message</param>
        /// <param name="postInstError">Indicates whether the error is sufficient to invalidate the
        /// configuration information.</param>
        public void PostDebugError(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            // Gives the same output as an exception report with no exception attached, so the text
            // is just "segment: msg".
            PostDebugException(codeSegment, msg, null, false, postInstError);
        }

        /// <summary>
        /// Called from methods here when an error event should be posted to whatever event 
        /// logging mechanism is used
        /// </summary>
        /// <param name="codeSegment">The region of code where the error was detected (e.g. "RegisterMethods::CreateSourceProxy")</param>
        /// <param name="msg">The error message</param>
        /// <param name="ex">The exception that triggered the message</param>
        /// <param name="assert">Set to true if the error is unexpected (i.e. sufficiently serious to exit the application)</param>
        /// <param name="postInstError">Indicates whether the error is sufficient to invalidate the
        /// configuration information.</param>
        public void PostDebugException(string codeSegment, string msg, Exception ex, bool assert, RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            System.Text.StringBuilder sb = new StringBuilder();
            // The first line is "segment: msg". With an exception, its type name and message, then
            // its stack trace, follow on new lines.
            sb.Append(codeSegment + ": " + msg);
            if (ex != null)
            {
                sb.AppendLine();
                sb.Append(ex.GetType().Name + ": " + ex.Message);
                sb.AppendLine();
                sb.Append(ex.StackTrace);
            }

            // As with warnings, NoError reports are dropped before any output.
            if (postInstError != RegAndConfigHelper.PostInstErrorEnum.NoError)
            {
                try
                {
                    // The event log receives the full text including the stack trace. A failure
                    // there is swallowed so the trace line below is still written.
                    System.Diagnostics.EventLog.WriteEntry(_eventSource,
                                     sb.ToString(),
                                     EventLogEntryType.Error
                                     );
                }
                catch
                {
                }

                // The trace line uses the error level in brackets as its category, for example
                // "[L]".
                Trace.WriteLine(sb.ToString(), "[" + postInstError.ToString() + "]");
            }
        }

        /// <summary>
        /// Called from methods here when a one-line debug status message should be reported
        /// </summary>
        public void ReportDebugStatus(string codeSegment, string msg)
        {
            // This is not filtered by the switch or by any level, and codeSegment becomes the
            // trace category.
            Trace.WriteLine(msg, codeSegment);
        }
    }

}
