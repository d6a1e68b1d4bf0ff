using Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Reflection;

namespace Rem.BusinessLogic
{
    /// <summary>
    /// ServiceCommunicator is used to carry out the communication
    /// between updater and the updater service.
    /// </summary>
    internal class ServiceCommunicator
    {
        #region Methods

        /// <summary>
        /// Asks the updater service to launch or stop the diagnostic tool. 
        /// </summary>
        /// <returns>True if the updater service reported an exit code for the diagnostic tool.</returns>
        public static bool LaunchCDFCollectorViaService(CDFCollectorMessageType cdfCollectorMessageType)
        {
            NamedPipeClientStream? namedPipeClient = null;
            // int.MaxValue is the sentinel for "no exit code reported", so a real exit code of
            // that value also counts as failure.
            uint cdfCollectorExitCode = int.MaxValue;
            try
            {
                // Any value other than StopCDFCollector, including StartCDFCollector, sends a
                // launch request.
                MessageType messageType = MessageType.LaunchCDFCollector;

                if (cdfCollectorMessageType == CDFCollectorMessageType.StopCDFCollector)
                {
                    messageType = MessageType.StopCDFCollector;
                }

                var message = new NamedPipeMessage
                {
                    MessageType = messageType
                };

                var messageJson = JsonConvert.SerializeObject(message);

                // Create a named pipe client stream object
                namedPipeClient = new NamedPipeClientStream(Constants.NamedPipeServerName, Constants.UpdaterServicePipeName, PipeDirection.InOut);

                // Connect to the named pipe with a timeout of 5 seconds. If the service does not respond
                // in this time, the launch is reported as failed.
                namedPipeClient.Connect(Constants.UpdaterToServiceTimeoutPeriod);

                // Set the read mode of the pipe, Message mode is more convinient since
                // the communication would be message based than reading and writing bytes.
                namedPipeClient.ReadMode = PipeTransmissionMode.Message;

                // Create the stream readers and writers
                var sw = new StreamWriter(namedPipeClient);
                // The reader and writer are not disposed separately; disposing the pipe in the
                // finally block releases the stream.
                var sr = new StreamReader(namedPipeClient);

                // Write the message on the pipe
                sw.WriteLine(messageJson);
                // Without Flush the request stays buffered in the writer and the service never
                // answers.
                sw.Flush();

                // Check if the message send from the updater service indicates if CDF collector was launched successfully
                cdfCollectorExitCode = IsCDFCollectorLaunchedSuccessfully(sr, sw);
            }
            catch (Exception ex)
            {
                IncidentLog.AddError(MethodBase.GetCurrentMethod().Name, $"Error in communicating with updater service for launching diagnostic tool: {ex}");
                cdfCollectorExitCode = int.MaxValue;
            }
            finally
            {
                namedPipeClient?.Dispose();
                IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, $"Named pipe client resources disposed off successfully");
            }

            // True means an exit code was reported, not that the collector succeeded; callers must
            // check the code separately.
            return cdfCollectorExitCode != int.MaxValue;
        }

        internal static bool IsServiceRunning()
        {
            try
            {
                // Matches the exact service name with case sensitivity, and only the Running state
                // counts; a service that is starting gives false.
                return ServiceController.GetServices().Any(s => s.ServiceName == Constants.UpdaterServiceName && s.Status == ServiceControllerStatus.Running);
            }
            catch (Exception ex)
            {
                IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, $"Error while checking if service is running: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Processes the response of the updater service
        /// </summary>
        /// <param name="reader">Stream reader</param>
        /// <param name="writer">Stream writer</param>
        /// <returns>Exit code reported by the updater service, int.MaxValue if none.</returns>
        private static uint IsCDFCollectorLaunchedSuccessfully(StreamReader reader, StreamWriter writer)
        {
            uint CDFCollectorExitCode = int.MaxValue;
            // Reads only one line; a reply split over several lines would fail to parse.
            var serverMessageJson = reader.ReadLine();

            if (string.IsNullOrWhiteSpace(serverMessageJson))
            {
                IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, @"Updater Service got disconnected or crashed.");
                return CDFCollectorExitCode;
            }

            IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, "Message received from updater service as response for diagnostic tool launch : " + serverMessageJson);

            try
            {
                var responseMessage = JsonConvert.DeserializeObject<NamedPipeMessage>(serverMessageJson);

                // Only a reply of the launch or stop type carries an exit code; any other type
                // leaves the sentinel in place.
                if (responseMessage.MessageType.Equals(MessageType.LaunchCDFCollector) || responseMessage.MessageType.Equals(MessageType.StopCDFCollector))
                {
                    // The same JSON is parsed a second time as the derived type to read ExitCode.
                    var installationMessage = JsonConvert.DeserializeObject<InstallationMessage>(serverMessageJson);
                    CDFCollectorExitCode = installationMessage.ExitCode;

                    // send disconnect request to the service
                    SendDisconnectMessage(writer);
                }
                else if (responseMessage.MessageType.Equals(MessageType.Error))
                {
                    CDFCollectorExitCode = int.MaxValue;
                }
            }
            catch (Exception ex)
            {
                IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, $"Response of trigger update message parsing failed: {ex}");
                CDFCollectorExitCode = int.MaxValue;
            }

            IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, $"Diagnostic tool launch triggered by updater service: {CDFCollectorExitCode}");
            return CDFCollectorExitCode;
        }

        /// <summary>
        /// Sends disconnect message to the updater service to terminate the communication 
        /// </summary>
        /// <param name="writer">Stream writer</param>
        private static void SendDisconnectMessage(StreamWriter writer)
        {
            // A failed disconnect is logged only, so an exit code that was already read is still
            // returned.
            try
            {
                var disconnectMessage = new NamedPipeMessage
                {
                    MessageType = MessageType.Disconnect
                };
                var disconnectMessageJson = JsonConvert.SerializeObject(disconnectMessage);
                writer.WriteLine(disconnectMessageJson);
                writer.Flush();

                IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, $"Disconnect message sent to updater service: {disconnectMessageJson}");
            }
            catch (Exception ex)
            {
                IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, $"Disconnect message sending to updater service failed: {ex}");
                return;
            }
        }
        #endregion

        #region Subclasses

        public class NamedPipeMessage
        {
            public MessageType MessageType;
        }

        public class InstallationMessage : NamedPipeMessage
        {
            public uint ExitCode;
        }

        public class Constants
        {
            public const string NamedPipeServerName = ".";
            public const string UpdaterServicePipeName = "UpdaterServicePipe-800fad42-1d0f-4f66-8e18-8a0938cdc721";
            /// <summary>
            /// Milliseconds, passed to NamedPipeClientStream.Connect.
            /// </summary>
            public const int UpdaterToServiceTimeoutPeriod = 5000;
            public const string UpdaterServiceName = "CWAUpdaterService";
        }

        public enum CDFCollectorMessageType
        {
            StartCDFCollector,
            StopCDFCollector
        }
        /// <summary>
        /// Values are sent as integers in the JSON, so members must keep their numbers. The
        /// explicit 7 skips value 6, and the members after it follow from it, so LaunchCDFCollector
        /// is 13 and StopCDFCollector 14.
        /// </summary>
        public enum MessageType
        {
            Error,
            InstallUpdate,
            InstallationTriggerStatus,
            Disconnect,
            CheckForUpdates,
            StartAppProtectionSvc,
            StartDataProtectionSvc = 7,
            StopDataProtectionSvc,
            InstallPlugins,
            AdpInfoFromCeb,
            AdpHealthCheck,
            InstallSpecifiedPluginsOnly,
            InstallDataProtectionDrivers,
            LaunchCDFCollector,
            StopCDFCollector,
            RepairAuthManagerCOMRegistration
        }

        #endregion
    }
}
