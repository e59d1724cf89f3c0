// Stands in for the common library's service framework (Fenlalio.CommonLibrary): the timed job that a
// Windows service derives from, its event entries, the queue and log helpers and the common settings.
// Written from what QueueReaderService calls; event entries go to System.Diagnostics.Trace.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Messaging;
using System.ServiceProcess;
using System.Threading;
using Fenlalio.CommonLibrary.WindowsServicesBase.Reporting;

namespace Fenlalio.CommonLibrary.WindowsServicesBase.Reporting
{
    /// <summary>
    /// Kind of an event entry.
    /// </summary>
    public enum ReportType
    {
        Error,
        Warning,
        Verbose
    }
}

namespace Fenlalio.CommonLibrary.WindowsServicesBase.Jobs
{
    /// <summary>
    /// Windows service that runs its job on a timer of TimerInterval milliseconds, one tick at a time.
    /// </summary>
    public abstract class TimedSelfMonitoringJob : ServiceBase
    {
        #region Attributes

        private System.Timers.Timer _Timer;
        private int _Running;

        #endregion

        #region Methods

        /// <summary>
        /// The work of one tick.
        /// </summary>
        protected abstract void ExecuteInternal();

        /// <summary>
        /// Runs one tick unless the previous one is still running. An exception becomes an Error entry
        /// and the timer goes on.
        /// </summary>
        public void Execute()
        {
            if (Interlocked.CompareExchange(ref _Running, 1, 0) != 0)
                return;

            try
            {
                ExecuteInternal();
            }
            catch (Exception ex)
            {
                WriteEventEntry(ReportType.Error, ex.ToString());
            }
            finally
            {
                Interlocked.Exchange(ref _Running, 0);
            }
        }

        /// <summary>
        /// Starts the timer.
        /// </summary>
        /// <param name="args">Start arguments (unused)</param>
        protected override void OnStart(string[] args)
        {
            _Timer = new System.Timers.Timer(int.Parse(ConfigurationManager.AppSettings["TimerInterval"]));
            _Timer.Elapsed += (sender, e) => Execute();
            _Timer.Start();
        }

        /// <summary>
        /// Stops the timer.
        /// </summary>
        protected override void OnStop()
        {
            _Timer.Stop();
        }

        /// <summary>
        /// Writes one event entry: time, type and text.
        /// </summary>
        /// <param name="type">Kind of entry</param>
        /// <param name="text">Entry text</param>
        protected void WriteEventEntry(ReportType type, string text)
        {
            Trace.WriteLine(string.Format("{0:o} {1} {2}", DateTime.UtcNow, type, text));
        }

        #endregion
    }
}

namespace Fenlalio.CommonLibrary.Helpers
{
    /// <summary>
    /// Reads messages from a message queue.
    /// </summary>
    public static class MessageQueueHelper
    {
        /// <summary>
        /// Waits up to timeToWait milliseconds for a message whose body is a string.
        /// </summary>
        /// <param name="path">Queue path</param>
        /// <param name="timeToWait">Time to wait in milliseconds</param>
        /// <param name="error">Set to the failure's text when the queue can't be read</param>
        /// <returns>The message, or null when none came in time or the queue failed</returns>
        public static Message ReceiveMessage(string path, int timeToWait, ref string error)
        {
            try
            {
                using (MessageQueue queue = new MessageQueue(path))
                {
                    queue.Formatter = new XmlMessageFormatter(new Type[] { typeof(string) });
                    return queue.Receive(TimeSpan.FromMilliseconds(timeToWait));
                }
            }
            catch (MessageQueueException ex) when (ex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout || ex.Message == "No Message Available")
            {
                // Nothing came in time: MSMQ says IOTimeout, Mono's RabbitMQ provider says it in words.
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }
    }

    /// <summary>
    /// Writes errors to the trace.
    /// </summary>
    public class LogHelper
    {
        /// <summary>
        /// The one instance.
        /// </summary>
        public static LogHelper Instance { get; } = new LogHelper();

        /// <summary>
        /// Writes an error line for the exception.
        /// </summary>
        /// <param name="ex">The exception</param>
        public void Error(Exception ex)
        {
            Trace.TraceError(ex.ToString());
        }
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    /// <summary>
    /// Settings shared by the libraries, read from appSettings.
    /// </summary>
    public static class CommonSettings
    {
        /// <summary>
        /// Name of the running application.
        /// </summary>
        public static string ApplicationName
        {
            get { return ConfigurationManager.AppSettings["ApplicationName"]; }
        }

        /// <summary>
        /// Company code that system work is done for.
        /// </summary>
        public static string SystemCompanyCode
        {
            get { return ConfigurationManager.AppSettings["SystemCompanyCode"]; }
        }

        /// <summary>
        /// User code that system work is done as.
        /// </summary>
        public static string SystemUserCode
        {
            get { return ConfigurationManager.AppSettings["SystemUserCode"]; }
        }

        /// <summary>
        /// The folder that a setting names, with a subfolder, created when missing.
        /// </summary>
        internal static string Folder(string settingName, string subfolder)
        {
            string folder = Path.Combine(ConfigurationManager.AppSettings[settingName], subfolder);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
