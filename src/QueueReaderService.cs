/*
 * Each timed run takes at most one message from each of two message queues: first the package
 * queue, then the document queue. Each message is handed to a thread-pool work item, so the run
 * does not wait for processing to finish. A work item reads XML files named by the message body
 * from configured folders and stores the referenced files in the archive. It then validates
 * signatures and sends the result through the dispatcher, trying again up to the configured number
 * of times. A final failure is saved as an error record through the common service and also sent
 * as a system notification. Settings are read lazily into static cached fields shared by all
 * instances and threads.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration;
using System.Messaging;
using System.Xml;
using System.IO;
using System.Threading;
using System.Transactions;

using Fenlalio.CommonLibrary.WindowsServicesBase.Jobs;
using Fenlalio.CommonLibrary.Entities.Vortalreceiver;
using Fenlalio.CommonLibrary.WindowsServicesBase.Reporting;
using Fenlalio.CommonLibrary.SOA;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.Entities.Certificatekb;
using Fenlalio.CommonLibrary.Entities.Documents;
using AlneDex.Entities.Community.Rides;
using AlneDex.Entities.Community.Rides.BusinessTransactions;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.BusinessTransactions;
using AlneDex.Communication.Dispatcher.Client;
using AlneDex.Archive.Client;
using AlneDex.Archive.Client.Exceptions;
using Fenlalio.Receiver.Entities.Core;
using AlneDex.Services.Community.Contracts.Common;
using AlneDex.Services.Community.Contracts.Administration;
using AlneDex.Services.Community.Contracts.Companies;
using Fenlalio.CommonLibrary.WindowsServicesBase;
using Fenlalio.CommonLibrary.Entities;
using AlneDex.Services.Community.Contracts;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.Receiver.Entities.Documents;
using Fenlalio.CommonLibrary;
using Fenlalio.CommonLibrary.Serialization;
using System.Security.Cryptography;
using AlneDex.Services.Archive;

namespace AlneDex.WindowsServices.QueueReader
{
    /// <summary>
    /// Service that processes Fenlalio Receiver Message Queues
    /// </summary>
    public class QueueReaderService : TimedSelfMonitoringJob
    {
        #region Attributes

        /// <summary>
        /// Cached folder settings, shared by all instances. Each stays null until its property is
        /// first read, and then holds the configured value with a trailing backslash.
        /// </summary>
        private static string _RepositoryPath = null;
        private static string _ProcedurePath = null;
        private static string _DocumentSubmitedPath = null;
        private static string _ReceiptPath = null;

        /// <summary>
        /// Nullable so that null means "not read yet". Once a property fills a field, the field
        /// keeps that value for the life of the process.
        /// </summary>
        private static bool? _LoggingEnabled = null;
        private static int? _TimeToWaitForMessage = null;
        private static int? _Retrials = null;
        private static int? _TimeBetweenRetrials = null;

        #endregion

        #region Properties

        /// <summary>
        /// Requires the "Repository" setting to be present: a missing key gives null, and EndsWith
        /// on null throws. The backslash is added so that callers can append a subfolder name
        /// directly.
        /// </summary>
        private static string RepositoryPath
        {
            get
            {
                // The check is IsNullOrEmpty, so an empty setting is read again on every access
                // instead of being cached.
                if (string.IsNullOrEmpty(_RepositoryPath))
                {
                    _RepositoryPath = ConfigurationManager.AppSettings["Repository"];
                    // Example: a setting of C:\repo becomes C:\repo\; a setting that already ends
                    // in a backslash is kept as it is.
                    if (!_RepositoryPath.EndsWith("\\"))
                        _RepositoryPath += "\\";
                }

                return _RepositoryPath;
            }
        }

        /// <summary>
        /// Root folder of the package XML files. processMessage and processBundleMessage append a
        /// country (or the fixed bundle country) and a file or bundle name to it.
        /// </summary>
        private static string ProcedurePath
        {
            get
            {
                if (string.IsNullOrEmpty(_ProcedurePath))
                {
                    // Like the other path settings, this throws if the key is missing, because
                    // EndsWith is then called on null.
                    _ProcedurePath = ConfigurationManager.AppSettings["ProcedureSubmited"];
                    if (!_ProcedurePath.EndsWith("\\"))
                        _ProcedurePath += "\\";
                }

                return _ProcedurePath;
            }
        }

        /// <summary>
        /// Root folder of the document XML files read by the document-queue work item. The message
        /// label picks the subfolder and the body picks the file name.
        /// </summary>
        private static string DocumentSubmitedPath
        {
            get
            {
                if (string.IsNullOrEmpty(_DocumentSubmitedPath))
                {
                    _DocumentSubmitedPath = ConfigurationManager.AppSettings["DocumentSubmited"];
                    if (!_DocumentSubmitedPath.EndsWith("\\"))
                        _DocumentSubmitedPath += "\\";
                }

                return _DocumentSubmitedPath;
            }
        }

        /// <summary>
        /// Root folder of the receipt XML files. A receipt must exist beside each package file,
        /// under the same country and name, before the package is processed.
        /// </summary>
        private static string ReceiptPath
        {
            get
            {
                if (string.IsNullOrEmpty(_ReceiptPath))
                {
                    _ReceiptPath = ConfigurationManager.AppSettings["FenlalioReceiverReceipt"];
                    if (!_ReceiptPath.EndsWith("\\"))
                        _ReceiptPath += "\\";
                }

                return _ReceiptPath;
            }
        }

        /// <summary>
        /// A missing or unparseable setting becomes false. That value is cached too, so changing
        /// the setting later has no effect until the process restarts.
        /// </summary>
        private static bool LoggingEnabled
        {
            get
            {
                if (_LoggingEnabled == null)
                {
                    bool result;
                    // bool.TryParse accepts "true" or "false" in any letter case, with surrounding
                    // whitespace allowed; any other text counts as false.
                    if (bool.TryParse(ConfigurationManager.AppSettings["LoggingEnabled"], out result))
                        _LoggingEnabled = result;
                    else
                        _LoggingEnabled = false;
                }

                return _LoggingEnabled.Value;
            }
        }

        /// <summary>
        /// Wait passed to the queue helper on every receive. int.Parse throws if the setting is
        /// missing or not an integer, and the exception surfaces from ExecuteInternal.
        /// </summary>
        private static int TimeToWaitForMessage
        {
            get
            {
                if (_TimeToWaitForMessage == null)
                {
                    _TimeToWaitForMessage = int.Parse(ConfigurationManager.AppSettings["TimeToWaitForMessage"]);
                }

                return _TimeToWaitForMessage.Value;
            }
        }

        /// <summary>
        /// Upper bound on attempts in both work-item loops. Because those loops are do-while, a
        /// value of 0 or less still gives exactly one attempt; a value of 3 gives at most three.
        /// </summary>
        private static int Retrials
        {
            get
            {
                if (_Retrials == null)
                {
                    _Retrials = int.Parse(ConfigurationManager.AppSettings["Retrials"]);
                }

                return _Retrials.Value;
            }
        }

        /// <summary>
        /// Passed to Thread.Sleep, so it is in milliseconds. The sleep happens only between
        /// attempts, never before the first, and a value of 0 or less turns it off.
        /// </summary>
        private static int TimeBetweenRetrials
        {
            get
            {
                if (_TimeBetweenRetrials == null)
                {
                    _TimeBetweenRetrials = int.Parse(ConfigurationManager.AppSettings["TimeBetweenRetrials"]);
                }

                return _TimeBetweenRetrials.Value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueReaderService"/> class.
        /// </summary>
        public QueueReaderService()
        {
            // Only sets the service name; no components are created here.
            InitializeComponent();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Polls the package queue and then the document queue, one receive each. Only receiving
        /// and queueing happen on this thread. Failures inside the queued work items are handled by
        /// those work items and never reach this catch.
        /// </summary>
        protected override void ExecuteInternal()
        {
            try
            {
                // Runs first, so a failure while receiving from the package queue skips the
                // document queue for this run.
                processFenlalioReceiverQueue();
                DocumentQueue();
            }
            catch (Exception ex)
            {
                // The whole exception text goes in as the stack trace, with an empty title and
                // detail.
                NotifyAndCreateForError(ex.ToString(), string.Empty, string.Empty);

                // The rethrow lets the base job see the failure after the error has been recorded
                // and notified.
                throw ex;
            }
        }

        /// <summary>
        /// Makes two service calls in order, both under the system application, company and user
        /// identity. The first saves an error record; the second sends a system notification. If
        /// the first call throws, the notification is not sent and the exception reaches the
        /// caller.
        /// </summary>
        private void NotifyAndCreateForError(string stackTrace, string title, string detail)
        {
            // One request header is shared by both service calls.
            RequestMessageInfo info = new RequestMessageInfo()
            {
                ApplicationName = CommonSettings.ApplicationName,
                CompanyCode = CommonSettings.SystemCompanyCode,
                UserCode = CommonSettings.SystemUserCode
            };

            //create ErrorMessage in BD
            var errorMessage = new ErrorMessageCreateDataContract()
            {
                ErrorDateTime = DateTime.UtcNow,
                StackTrace = stackTrace,
                Title = title,
                Detail = detail
            };

            // Each service client is created for one call and disposed by the using block when
            // that call returns.
            using (var adminService = new CommonServiceClient())
            {
                //send CUDRequestMessage
                var requestMessage = new CUDErrorMessageRequestMessage(info)
                {
                    EntitiesToCreate = new CustomListDataContract<ErrorMessageCreateDataContract>()
                    {
                        Items = new CustomList<ErrorMessageCreateDataContract>(new[] { errorMessage })
                    }
                };

                // The create list holds exactly one item, the error built above.
                adminService.CUDErrorMessage(requestMessage);
            }

            //Create message to send as system notification
            StringBuilder messageBody = new StringBuilder();
            // The notification body puts the detail first and the collected exception text after
            // it.
            messageBody.AppendLine(detail);
            messageBody.AppendLine(stackTrace);

            using (var administrationServiceClient = new AdministrationServiceClient())
            {
                var requestNotification = new SendSystemNotificationRequestMessage(info)
                {
                    MessageSubject = title,
                    MessageBody = messageBody.ToString()

                };
                // The title becomes the subject line. From ExecuteInternal that title is empty.
                administrationServiceClient.SendSystemNotification(requestNotification);
            }
        }

        /// <summary>
        /// Receives one message from the document queue. If the helper reports an error through the
        /// ref string, the error is logged and nothing is queued.
        /// </summary>
        private void DocumentQueue()
        {
            string error = null;
            Message message =
                MessageQueueHelper.ReceiveMessage(
                    ConfigurationManager.AppSettings["FenlalioDocumentQueuePath"],
                    TimeToWaitForMessage,
                    ref error);


            // An error string takes priority: even if a message came back, it is not processed.
            if (error != null)
            {
                base.WriteEventEntry(ReportType.Error, error);
                return;
            }

            // A null message or a null body queues nothing, so an empty queue makes this method a
            // no-op.
            if (message != null && message.Body != null)
            {
                // The message object is the work item's state; the timed run returns without
                // waiting for it.
                ThreadPool.QueueUserWorkItem(new WaitCallback(DocumentQueueWorkItem), message);
            }
        }

        /// <summary>
        /// The message body is a file hash and the label is a subfolder name. Together they locate
        /// one document XML file. The document's file and any detached signatures are stored in the
        /// archive, each signature is validated, and the document is sent through the dispatcher to
        /// its company code. Only a successful send ends the loop early; a missing file, a failed
        /// send or an exception all lead to another attempt.
        /// </summary>
        private void DocumentQueueWorkItem(object state)
        {
            // The state is always the Message passed in by DocumentQueue.
            Message message = state as Message;
            ClientArchive clientArchive = new ClientArchive();
            StringBuilder errorBuilder = new StringBuilder();
            // Counts the attempts already made. It is compared with Retrials after each attempt.
            int tries = 0;
            // Starts false and becomes true only when dispatcher.Send succeeds, which is what
            // stops the retry loop.
            bool result = false;
            do
            {
                // tries is 0 on the first pass, so the first attempt never sleeps.
                if (result == false && TimeBetweenRetrials > 0 && tries > 0)
                {
                    Thread.Sleep(TimeBetweenRetrials);
                }

                try
                {
                    // The cast throws InvalidCastException for a non-string body; the catch
                    // records it and the loop tries again.
                    string fileHash = (string)message.Body;
                    string company = message.Label;

                    this.WriteEventEntry(ReportType.Verbose, "Reading Message: " + fileHash + " for country: " + company);

                    // Example: with the folder D:\docs\, label X1 and body abc, the file read is
                    // D:\docs\X1\abc.xml.
                    FileInfo docReceiver = new FileInfo(DocumentSubmitedPath + company + "\\" + fileHash + ".xml");
                    // When the file is missing, the else branch only logs; result stays false, so
                    // the attempt is repeated.
                    if (docReceiver.Exists)
                    {
                        string xml = System.IO.File.ReadAllText(docReceiver.FullName);

                        DocumentReceiver fenlalioReceiverResult = new DocumentReceiver();
                        XmlReaderSettings settings = new XmlReaderSettings();
                        // Fragment conformance lets the reader accept content that has more than
                        // one top-level element.
                        settings.ConformanceLevel = ConformanceLevel.Fragment;
                        settings.IgnoreWhitespace = true;
                        settings.IgnoreComments = true;
                        using (var reader = XmlReader.Create(new StringReader(xml), settings))
                        {
                            // Every node is scanned. Each start element with the full entity type
                            // name is handed to DeserializeFromXml on the same object.
                            while (reader.Read())
                            {
                                if (reader.Name.Equals("Fenlalio.CommonLibrary.Entities.Vortalreceiver.DocumentReceiver") && reader.NodeType == XmlNodeType.Element)
                                {
                                    fenlalioReceiverResult.DeserializeFromXml(reader);
                                }
                            }

                            reader.Close();
                        }


                        var storage = "File";
                        // The archive key is built from the stored file hash and the file name,
                        // not from the message body hash; see GetMd5HashFromFileAndName.
                        var newHashName = GetMd5HashFromFileAndName(fenlalioReceiverResult.Document.File.Hash, fenlalioReceiverResult.Document.File.Name);
                        // A failed store is logged and processing goes on. The file and document
                        // states are then left as they were read, and the document is still sent.
                        if (!StoreFileIfNotExistsInArchive(clientArchive, fenlalioReceiverResult.Document.File.Id, newHashName))
                        {
                            base.WriteEventEntry(ReportType.Error, "Cant send file " + newHashName + " from " + fileHash + " to storage");
                        }
                        else
                        {
                            fenlalioReceiverResult.Document.File.State = FileStateEnum.Dispatched;
                            fenlalioReceiverResult.Document.State = DocumentStateEnum.Dispatched;
                        }

                        // Storage is set to "File" whether or not the store succeeded.
                        fenlalioReceiverResult.Document.File.Storage = storage;

                        //Save Signatures
                        foreach (var signatureFile in fenlalioReceiverResult.Document.Signatures)
                        {
                            var newSignHashName = "";
                            // A detached signature is its own file, so it is stored under its own
                            // derived key. An embedded signature sits inside the document file, so
                            // nothing is stored and its Storage is left unchanged.
                            if (!fenlalioReceiverResult.Document.HasEmbeddedSignature)
                            {
                                newSignHashName = GetMd5HashFromFileAndName(signatureFile.Hash, signatureFile.Name);
                                if (!StoreFileIfNotExistsInArchive(clientArchive, signatureFile.Id, newSignHashName))
                                {
                                    base.WriteEventEntry(ReportType.Error, "Cant send file " + newSignHashName + " from " + signatureFile.FileId + " to storage");
                                }

                                signatureFile.Storage = storage;
                            }

                            //Validate signature
                            bool signatureXades = false;
                            if (signatureFile.SignatureVersion != null)
                            {
                                if (signatureFile.SignatureVersion.Value == SignatureVersionEnum.XmlSignature)
                                {
                                    signatureXades = true;
                                }
                            }

                            // Uses the document's Storage value, which was just set to "File"
                            // above.
                            SignatureDetail detail = clientArchive.ValidateSignature(
                                fenlalioReceiverResult.Document.Name,
                                fenlalioReceiverResult.Document.FileId,
                                fenlalioReceiverResult.Document.File.Storage,
                                signatureXades,
                                signatureFile.SignatureHash,
                                fenlalioReceiverResult.Document.HasEmbeddedSignature,
                                fenlalioReceiverResult.Document.File.Hash,
                                signatureFile.Name,
                                signatureFile.FileId,
                                signatureFile.Storage,
                                signatureFile.OCSPRequest,
                                signatureFile.OCSPAddress);

                            // The branch follows the document's embedded flag. In the embedded
                            // case the result is written to the last signature in the list rather
                            // than to the loop variable.
                            if (fenlalioReceiverResult.Document.HasEmbeddedSignature)
                            {
                                int i = fenlalioReceiverResult.Document.Signatures.Count - 1;
                                // The flag passed here is the signature's own embedded flag. It
                                // only changes the string produced for NoSign.
                                fenlalioReceiverResult.Document.Signatures[i].ValidationError = GetValidationString(detail.SignatureValidation, signatureFile.HasEmbeddedSignature);
                                fenlalioReceiverResult.Document.Signatures[i].LastValidation = DateTime.UtcNow;
                                // A signature counts as valid only when its string equals the one
                                // produced for Valid. Every other result, including an empty
                                // string, sets false.
                                if (fenlalioReceiverResult.Document.Signatures[i].ValidationError.CompareTo(GetValidationString(SignatureHelperValidation.Valid, false)) == 0)
                                {
                                    fenlalioReceiverResult.Document.Signatures[i].IsFileValid = true;
                                }
                                else
                                {
                                    fenlalioReceiverResult.Document.Signatures[i].IsFileValid = false;
                                }
                            }
                            else
                            {
                                signatureFile.ValidationError = GetValidationString(detail.SignatureValidation, signatureFile.HasEmbeddedSignature);
                                signatureFile.LastValidation = DateTime.UtcNow;
                                if (signatureFile.ValidationError.CompareTo(GetValidationString(SignatureHelperValidation.Valid, false)) == 0)
                                {
                                    signatureFile.IsFileValid = true;
                                }
                                else
                                {
                                    signatureFile.IsFileValid = false;
                                }
                            }
                        }

                        // A new dispatcher is created on every attempt.
                        ClientDispatcher dispatcher = new ClientDispatcher();

                        // Both the sender and the single recipient are addressed by the document's
                        // company code.
                        CommunicationAddress senderToKnowAddress = new CommunicationAddress()
                        {
                            Type = CommunicationAddressTypeEnum.CommunicationAddress,
                            Fields = new EntityList<CommunicationAddressField>()
                            {
                                new CommunicationAddressField()
                                {
                                    Name = AddressFieldNameEnum.IdentifierCode,
                                    Value = fenlalioReceiverResult.CompanyCode
                                }
                            }
                        };
                        List<CommunicationAddress> recipients = new List<CommunicationAddress>();
                        recipients.Add(new CommunicationAddress()
                        {
                            Type = CommunicationAddressTypeEnum.CommunicationAddress,
                            Fields = new EntityList<CommunicationAddressField>()
                            {
                                new CommunicationAddressField()
                                {
                                    Name = AddressFieldNameEnum.IdentifierCode,
                                    Value = fenlalioReceiverResult.CompanyCode
                                }
                            }
                        });

                        string processDescription = "FenlalioReceiver.QueueReader.SendDocument";
                        // The business transaction is tagged with the document's FileId and the
                        // company code from the XML. It wraps the send and is executed after it.
                        using (BusinessTransaction bT = new BusinessTransaction(
                            processDescription,
                            new ApplicationInfo()
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            },
                            new SessionInfo()
                            {
                                ResponsibleUser = CommonSettings.SystemUserCode,
                                LoggedCompanyCode = fenlalioReceiverResult.CompanyCode
                            },
                            new ProcessInfo()
                            {
                                DocumentIdentifier = fenlalioReceiverResult.Document.FileId,
                                DocumentType = "File"
                            }
                            ))
                        {
                            // A false return from Send is logged as a warning and leaves result
                            // false, which triggers another attempt.
                            if (!dispatcher.Send(senderToKnowAddress, recipients, fenlalioReceiverResult))
                            {
                                this.WriteEventEntry(ReportType.Warning, "Could not send message: " + fileHash + " for country: " + company + ".");
                                result = false;
                            }
                            else
                            {
                                this.WriteEventEntry(ReportType.Verbose, "Message: " + fileHash + " for country: " + company + " successfully processed.");
                                result = true;
                            }

                            // Execute runs whether the send succeeded or not.
                            bT.Execute();
                        }
                    }
                    else
                    {
                        this.WriteEventEntry(ReportType.Error, "Cant read files:\n" + docReceiver.FullName);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are collected across attempts, so the final notification shows
                    // one block per failed attempt. Attempts that failed without an exception add
                    // nothing here.
                    errorBuilder.AppendLine(string.Format("Error Processing Document Queue Message {0}!!!", message.Id));
                    errorBuilder.AppendLine(string.Format("Message Label {0} Body {1}", message.Label, message.Body.ToString()));
                    errorBuilder.AppendLine(ex.ToString());
                }

                // Counts the attempt whatever its outcome, before the loop condition is checked.
                tries++;
            } while (result == false && tries < Retrials);

            // When every attempt has failed, an error record and a notification follow. The
            // notification carries the collected exception text, the message id in the title, and
            // the label and body in the detail.
            if (result == false)
            {
                WriteEventEntry(ReportType.Error, "Error Document Message: " + message.Id + ".");

                NotifyAndCreateForError(errorBuilder.ToString(), string.Format("Error Processing Document Queue Message {0}!!!", message.Id), string.Format("Message Label {0} Body {1}", message.Label, message.Body.ToString()));
            }
            else
            {
                WriteEventEntry(ReportType.Verbose, "Document Message: " + message.Id + " successfully processed.");
            }
        }

        /// <summary>
        /// Same receive-and-queue steps as DocumentQueue, but on the package queue and with the
        /// package work item.
        /// </summary>
        private void processFenlalioReceiverQueue()
        {
            string error = null;
            Message message =
                MessageQueueHelper.ReceiveMessage(
                    ConfigurationManager.AppSettings["FenlalioMessageQueuePath"],
                    TimeToWaitForMessage,
                    ref error);

            // On a receive error the message is not processed here.
            if (error != null)
            {
                base.WriteEventEntry(ReportType.Error, error);
                return;
            }

            // A null message or a null body queues nothing.
            if (message != null && message.Body != null)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessFenlalioReceiverQueueWorkItem), message);
            }
        }

        /// <summary>
        /// Each attempt runs inside its own TransactionScope. A body starting with "BUNDLE:" goes
        /// to bundle processing; any other body goes to single-package processing. A ride update,
        /// if one was recorded, runs in the same scope. The scope completes even when the
        /// processing returns false, so only an exception stops it from completing.
        /// </summary>
        public void ProcessFenlalioReceiverQueueWorkItem(object state)
        {

            Message message = state as Message;
            // Starts true, so the sleep check cannot fire before the first attempt. After any
            // failed attempt it is false.
            bool result = true;
            ClientArchive clientArchive = new ClientArchive();
            StringBuilder errorBuilder = new StringBuilder();

            int tries = 0;
            do
            {
                if (!result && TimeBetweenRetrials > 0 && tries > 0)
                {
                    Thread.Sleep(TimeBetweenRetrials);
                }

                try
                {
                    // A fresh ride record for each attempt, so a failed attempt's ride data is
                    // never carried into the next one.
                    RideInstanceData rideData = new RideInstanceData();
                    rideData.ProcessRides = false;

                    // Uses the Required option, so the scope joins an ambient transaction if one
                    // exists and otherwise starts a new one.
                    using (var scope = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
                    {
                        // The cast throws for a non-string body; the catch turns that into a
                        // failed attempt. Example: "BUNDLE:B7" is treated as a bundle, and "abc"
                        // as a single package.
                        if (((string)message.Body).StartsWith("BUNDLE:"))
                        {
                            result = processBundleMessage(message, clientArchive, rideData);
                        }
                        else
                        {
                            result = processMessage(message, clientArchive, rideData);
                        }

                        // ProcessRides is set only by ProcessRide, for a package that carries a
                        // ride identifier. The ride state update therefore runs after the package
                        // has been persisted.
                        if (rideData.ProcessRides)
                        {
                            UpdateRideInstance(rideData);
                        }

                        // Reached only when nothing above threw. An exception disposes the scope
                        // without Complete, which rolls back the work that joined it.
                        scope.Complete();
                    }

                }
                catch (Exception ex)
                {
                    // The message id, label and body are recorded with each exception. Setting
                    // result to false makes the loop try again while attempts remain.
                    errorBuilder.AppendLine(string.Format("Error Processing Fenlalio Receiver Queue Message {0}!!!", message.Id));
                    errorBuilder.AppendLine(string.Format("Message Label {0} Body {1}", message.Label, message.Body.ToString()));
                    errorBuilder.AppendLine(ex.ToString());
                    result = false;
                }

                // Every attempt counts, and at most Retrials attempts are made (at least one).
                tries++;
            } while (result == false && tries < Retrials);

            if (result == true)
                WriteEventEntry(ReportType.Verbose, "Fenlalio Message: " + message.Id + " successfully processed.");
            else
            {
                // Logs the final failure, then saves an error record and sends a notification with
                // the collected exception text.
                WriteEventEntry(ReportType.Error, "Error sending Fenlalio Message: " + message.Id + ".");
                NotifyAndCreateForError(errorBuilder.ToString(),
                    string.Format("Error Processing Fenlalio Receiver Queue Message {0}!!!", message.Id),
                    string.Format("Message Label {0} Body {1}", message.Label, message.Body.ToString()));
            }
        }

        #region Process Methods

        /// <summary>
        /// Does nothing unless the package carries a ride identifier. In that case a deep clone is
        /// persisted with the sender company as package owner, and a ride owner is added to every
        /// document. The ride identifier and the new package id are then recorded for
        /// UpdateRideInstance. It always returns true; failures appear only as exceptions.
        /// </summary>
        private bool ProcessRide(FenlalioPackage entity, RideInstanceData rideData)
        {
            if (!string.IsNullOrEmpty(entity.RideUniqueIdentifier))
            {
                // Because the changes are made on a clone, the entity that is later sent to the
                // marketplace keeps its original owners.
                FenlalioPackage package = entity.Clone(true);
                package.Receipt.UniqueIdentifier = entity.Receipt.UniqueIdentifier;
                package.PackageOwners = new EntityList<Owner>();
                // Owners start empty on the clone and receive only this sender company entry
                // before the document owners are added.
                Owner sender = new Owner()
                {
                    Code = package.From.SenderCompanyCode,
                    OwnerType = "Company"
                };
                package.PackageOwners.AddIfNew(sender);

                // Walks every envelope and every document of the clone, so all documents get a
                // ride owner.
                foreach (var envelope in package.Envelopes)
                {
                    foreach (var document in envelope.Documents)
                    {
                        // Each document gets its own owner, so each keeps its own document id.
                        Owner rideOwner = new Owner()
                        {
                            Code = entity.RideUniqueIdentifier,
                            OwnerType = "Ride"
                        };
                        // Links the owner to the document it was created for.
                        rideOwner.DocumentOwnersId = document.Id;
                        document.Owners.Add(rideOwner);
                    }
                }

                string businessTransactionNameRideIns = "FenlalioReceiver.QueueReader.FenlalioPackagePersist";
                // Persistence runs under the sender's user and company. The package reference,
                // purpose and buyer-side procedure profile are recorded as process data.
                using (BusinessTransaction bt = new BusinessTransaction(
                    businessTransactionNameRideIns,
                    new ApplicationInfo()
                    {
                        ClientApplicationName = CommonSettings.ApplicationName,
                        ClientApplicationDateTime = DateTime.UtcNow
                    },
                    new SessionInfo()
                    {
                        ResponsibleUser = package.From.SenderUserCode,
                        LoggedCompanyCode = package.From.SenderCompanyCode
                    },
                    new ProcessInfo()
                    {
                        DocumentIdentifier = package.PackageReference,
                        DocumentType = package.PackagePurpose.ToString(),
                        ProcessCodeBuyerSide = package.DeliverTo.ProcedureProfileId
                    }
                ))
                {
                    package.Persist();
                    // Execute runs after Persist inside the same using block.
                    bt.Execute();
                }

                // Recorded after Persist, so the clone's Id is read once persistence has run.
                rideData.ProcessRides = true;
                rideData.RideUniqueIdentifier = entity.RideUniqueIdentifier;
                rideData.FenlalioPackageId = package.Id;
            }

            return true;
        }

        /// <summary>
        /// Runs the ride state update only when both a ride identifier and a package id above zero
        /// were recorded. It then clears them. ProcessRides is reset on every call. Example:
        /// identifier R1 with package 42 runs the update and leaves "" and 0; an empty identifier
        /// skips it.
        /// </summary>
        private void UpdateRideInstance(RideInstanceData rideData)
        {
            if ((!string.IsNullOrEmpty(rideData.RideUniqueIdentifier)) && (rideData.FenlalioPackageId > 0))
            {
                //updates ride state
                using (UpdateRideStateBusinessTransaction updateRideinstanceBT = new UpdateRideStateBusinessTransaction(
                    new ApplicationInfo()
                    {
                        ClientApplicationName = CommonSettings.ApplicationName,
                        ClientApplicationDateTime = DateTime.UtcNow
                    },
                    new SessionInfo()
                    {
                        ResponsibleUser = CommonSettings.SystemUserCode,
                        LoggedCompanyCode = CommonSettings.SystemCompanyCode
                    },
                    new ProcessInfo()))
                {
                    // The update input carries only the ride identifier and the package id. The
                    // transaction runs under the system user and company.
                    updateRideinstanceBT.Input = new UpdateRideStateBusinessTransactionInput();
                    updateRideinstanceBT.Input.RideUniqueIdentifier = rideData.RideUniqueIdentifier;
                    updateRideinstanceBT.Input.FenlalioPackageId = rideData.FenlalioPackageId;
                    updateRideinstanceBT.Execute();
                }

                rideData.RideUniqueIdentifier = string.Empty;
                rideData.FenlalioPackageId = 0;
            }

            // Reset in every case, so a later call does nothing until ProcessRide sets it again.
            rideData.ProcessRides = false;
        }

        #endregion

        /// <summary>
        /// Stores every document file under its FileId, and every detached signature under its own
        /// FileId. Signatures are validated only when the flag asks for it. A failed store sets the
        /// result to false but does not stop the loop, so the remaining documents are still
        /// handled. Single messages pass true for validation; bundles pass false.
        /// </summary>
        private bool ProcessEnvelopes(ClientArchive clientArchive, FenlalioPackage entity, string receiptRef, bool validateSignatures)
        {
            bool result = true;

            //Save Envelope
            foreach (var envelope in entity.Envelopes)
            {
                //Save Documents
                foreach (var document in envelope.Documents)
                {
                    var storage = "File";
                    // The archive key is the document's FileId as given, unlike the document
                    // queue, which derives a key from the hash and the name.
                    if (!StoreFileIfNotExistsInArchive(clientArchive, document.Id, document.FileId))
                    {
                        WriteEventEntry(ReportType.Error, "Cant send file " + document.FileId + " from " + receiptRef + " to storage");
                        result = false;
                    }
                    else
                    {
                        // The states change only after a successful store; a failed store leaves
                        // them as they were read.
                        document.File.State = FileStateEnum.Dispatched;
                        document.State = DocumentStateEnum.Dispatched;
                    }

                    // Set to "File" even when the store failed.
                    document.File.Storage = storage;

                    //Save Signatures
                    foreach (var signatureFile in document.Signatures)
                    {
                        // Chooses by the document's embedded flag: embedded signatures are part of
                        // the document file and are not stored separately.
                        if (!document.HasEmbeddedSignature)
                        {
                            if (!StoreFileIfNotExistsInArchive(clientArchive, signatureFile.Id, signatureFile.FileId))
                            {
                                WriteEventEntry(ReportType.Error, "Cant send file " + signatureFile.FileId + " from " + signatureFile.FileId + " to storage");
                                result = false;
                            }

                            signatureFile.Storage = storage;
                        }

                        // Validation runs for each signature whether or not its file was stored.
                        if (validateSignatures)
                            ValidateSignatures(clientArchive, document, signatureFile);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Validates one signature through the archive client and writes the result string, the
        /// time and the validity flag. The document's KeyLocation is passed where the document
        /// queue passes the file storage. The branch below follows the signature's own embedded
        /// flag.
        /// </summary>
        private void ValidateSignatures(ClientArchive clientArchive, Document doc, Signature signatureFile)
        {
            //Validate signature
            bool signatureXades = false;
            // Only XmlSignature sets the flag; a null version or any other version leaves it
            // false.
            if (signatureFile.SignatureVersion != null)
            {
                if (signatureFile.SignatureVersion.Value == SignatureVersionEnum.XmlSignature)
                {
                    signatureXades = true;
                }
            }

            SignatureDetail detail = clientArchive.ValidateSignature(
                doc.Name,
                doc.FileId,
                doc.KeyLocation,
                signatureXades,
                signatureFile.SignatureHash,
                doc.HasEmbeddedSignature,
                doc.File.Hash,
                signatureFile.Name,
                signatureFile.FileId,
                signatureFile.Storage,
                signatureFile.OCSPRequest,
                signatureFile.OCSPAddress);
            // When the signature is embedded, the result goes to the last signature of the
            // document rather than to the one passed in.
            if (signatureFile.HasEmbeddedSignature)
            {
                int i = doc.Signatures.Count - 1;
                doc.Signatures[i].ValidationError = GetValidationString(detail.SignatureValidation, signatureFile.HasEmbeddedSignature);
                doc.Signatures[i].LastValidation = DateTime.UtcNow;
                // Valid only when the string matches the one produced for Valid; any other result,
                // including an empty string, gives false.
                if (doc.Signatures[i].ValidationError.CompareTo(GetValidationString(SignatureHelperValidation.Valid, false)) == 0)
                {
                    doc.Signatures[i].IsFileValid = true;
                }
                else
                {
                    doc.Signatures[i].IsFileValid = false;
                }
            }
            else
            {
                // Detached signatures keep their own result, time and validity flag.
                signatureFile.ValidationError = GetValidationString(detail.SignatureValidation, signatureFile.HasEmbeddedSignature);
                signatureFile.LastValidation = DateTime.UtcNow;
                if (signatureFile.ValidationError.CompareTo(GetValidationString(SignatureHelperValidation.Valid, false)) == 0)
                {
                    signatureFile.IsFileValid = true;
                }
                else
                {
                    signatureFile.IsFileValid = false;
                }
            }
        }

        /// <summary>
        /// The body has the form BUNDLE:code, and all bundles use the fixed country folder WORLD.
        /// Each package file in the bundle folder is paired by name with a receipt file and
        /// processed in turn. Only one transaction attempt covers the whole bundle, so one
        /// exception fails every file. When either folder is missing, the loop is skipped and the
        /// method returns true.
        /// </summary>
        private bool processBundleMessage(Message message, ClientArchive clientArchive, RideInstanceData rideData)
        {
            string fileHash = message.Body as string;
            string country = "WORLD";
            bool result = true;
            // Takes the text between the first and second colon. Example: "BUNDLE:B7" gives B7,
            // and "BUNDLE:a:b" gives a.
            string bundleCode = fileHash.Split(':')[1];

            // Example: with the procedure folder P:\ and bundle code B7, the folder read is
            // P:\WORLD\B7.
            var packageDirectory = new DirectoryInfo(ProcedurePath + country + "\\" + bundleCode);
            var receiptDirectory = new DirectoryInfo(ReceiptPath + country + "\\" + bundleCode);

            if (packageDirectory.Exists && receiptDirectory.Exists)
            {
                foreach (var procedureItemFile in packageDirectory.EnumerateFiles())
                {
                    // The manifest is skipped by name. Any file whose name contains
                    // "bundle.manifest" is ignored.
                    if (!procedureItemFile.Name.Contains("bundle.manifest"))
                    {
                        // The receipt must have exactly the same file name as the package file, in
                        // the receipt folder of the bundle.
                        FileInfo receiptFile = new FileInfo(receiptDirectory.FullName + "\\" + procedureItemFile.Name);

                        if (receiptFile.Exists)
                        {
                            // The file name without its extension identifies the item in log
                            // messages.
                            string receiptRef = Path.GetFileNameWithoutExtension(receiptFile.FullName);

                            XmlReaderSettings settings = new XmlReaderSettings();
                            settings.ConformanceLevel = ConformanceLevel.Fragment;
                            settings.IgnoreWhitespace = true;
                            settings.IgnoreComments = true;

                            FenlalioPackage fenlalioPackageResult = GetFenlalioPackageFromProcedureFile(procedureItemFile, settings);
                            GetFenlalioReceiptFromReceiptFile(receiptFile, settings);

                            // The &= operator does not short-circuit, so ride and send still run
                            // after a failed store, and one false keeps the result false. Example:
                            // store false, ride true, send true gives false.
                            result &= ProcessEnvelopes(clientArchive, fenlalioPackageResult, receiptRef, false);
                            result &= ProcessRide(fenlalioPackageResult, rideData);
                            result &= SendFenlalioPackageToMarketplace(fenlalioPackageResult, country, receiptRef);
                        }
                        else
                        {
                            // A missing receipt fails the bundle result, but the remaining files
                            // are still processed.
                            result = false;
                            WriteEventEntry(ReportType.Error, "Cant read bundle files:\n" + procedureItemFile.FullName + "\n" + receiptFile.FullName);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Handles one package: the body names the XML file, and the label names the country folder
        /// in both roots. Both the package file and the receipt file must exist. The archive
        /// stores, signature validation, the ride persist and the marketplace send then run in
        /// order.
        /// </summary>
        private bool processMessage(Message message, ClientArchive clientArchive, RideInstanceData rideData)
        {
            string fileHash = (string)message.Body;
            string country = message.Label;
            bool result = true;

            this.WriteEventEntry(ReportType.Verbose, "Reading Message: " + fileHash + " for country: " + country);

            // Example: with the procedure folder P:\, label X1 and body abc, the file read is
            // P:\X1\abc.xml; the receipt uses the same relative path under the receipt folder.
            FileInfo procedureItemFile = new FileInfo(ProcedurePath + country + "\\" + fileHash + ".xml");

            FileInfo receiptFile = new FileInfo(ReceiptPath + country + "\\" + fileHash + ".xml");

            if (procedureItemFile.Exists && receiptFile.Exists)
            {

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                settings.IgnoreWhitespace = true;
                settings.IgnoreComments = true;

                FenlalioPackage fenlalioPackageResult = GetFenlalioPackageFromProcedureFile(procedureItemFile, settings);
                GetFenlalioReceiptFromReceiptFile(receiptFile, settings);

                // As in the bundle path, &= runs every step and keeps false once any step has
                // failed.
                result &= ProcessEnvelopes(clientArchive, fenlalioPackageResult, fileHash, true);
                result &= ProcessRide(fenlalioPackageResult, rideData);
                result &= SendFenlalioPackageToMarketplace(fenlalioPackageResult, country, fileHash);

            }
            else
            {
                // If either file is missing, both paths are logged and false is returned, which
                // makes the work item try again.
                this.WriteEventEntry(ReportType.Error, "Cant read files:\n" + procedureItemFile.FullName + "\n" + receiptFile.FullName);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Generating new hashName (documentHash)
        /// </summary>
        /// <param name="md5FileHash"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private string GetMd5HashFromFileAndName(string md5FileHash, string fileName)
        {
            string input = string.Empty;
            MD5 md5Hash = MD5.Create();

            input += md5FileHash;
            // BitConverter.ToString writes every byte as two uppercase hex digits separated by
            // dashes, which Replace then strips.
            input += BitConverter.ToString(md5Hash.ComputeHash(Encoding.UTF8.GetBytes(fileName)));

            return input.Replace("-", string.Empty);

        }

        /// <summary>
        /// Looks up a company by VAT and country code through the companies service, under the
        /// system identity. It takes the first item of the result list, so an empty list throws.
        /// </summary>
        private CompanyDataContract GetCompanyByVATandCountry(string VAT, string country)
        {
            CompanyDataContract company = null;
            using (var companyServiceClient = new CompaniesServiceClient())
            {
                GetCompanyByVATRequestMessage request = new GetCompanyByVATRequestMessage(
                    new RequestMessageInfo()
                    {
                        ApplicationName = CommonSettings.ApplicationName,
                        CompanyCode = CommonSettings.SystemCompanyCode,
                        UserCode = CommonSettings.SystemUserCode
                    })
                {
                    CountryCode = country,
                    VAT = VAT
                };
                GetCompanyByVATResponseMessage responseCompany = companyServiceClient.GetCompanyByVAT(request);
                company = responseCompany.QueryResult.Items[0];
            }
            return company;
        }

        /// <summary>
        /// Looks up a company by code under the system identity and returns the service result as
        /// it is.
        /// </summary>
        private CompanyDataContract GetCompanyByCode(string companyCode)
        {
            CompanyDataContract company = null;
            using (var companyServiceClient = new CompaniesServiceClient())
            {
                using (var commonServiceClient = new CommonServiceClient())
                {
                    GetCompanyByCodeRequestMessage request = new GetCompanyByCodeRequestMessage(
                        new RequestMessageInfo()
                        {
                            ApplicationName = CommonSettings.ApplicationName,
                            CompanyCode = CommonSettings.SystemCompanyCode,
                            UserCode = CommonSettings.SystemUserCode
                        })
                    {
                        Code = companyCode
                    };
                    GetCompanyByCodeResponseMessage responseCompany = companyServiceClient.GetCompanyByCode(request);
                    company = responseCompany.QueryResult;
                }
            }
            return company;
        }

        /// <summary>
        /// Same lookup keys as GetCompanyByVATandCountry but through the VAT-and-country operation.
        /// FirstOrDefault returns null when nothing matches.
        /// </summary>
        private CompanyDataContract GetCompanyByVATandCountryNew(string VAT, string country)
        {
            CompanyDataContract company = null;
            using (var companyServiceClient = new CompaniesServiceClient())
            {
                using (var commonServiceClient = new CommonServiceClient())
                {
                    GetCompanyByVATAndCountryRequestMessage request = new GetCompanyByVATAndCountryRequestMessage(
                        new RequestMessageInfo()
                        {
                            ApplicationName = CommonSettings.ApplicationName,
                            CompanyCode = CommonSettings.SystemCompanyCode,
                            UserCode = CommonSettings.SystemUserCode
                        })
                    {
                        CountryCode = country,
                        VAT = VAT
                    };
                    GetCompanyByVATAndCountryResponseMessage response = companyServiceClient.GetCompanyByVATAndCountry(request);
                    company = response.QueryResult.FirstOrDefault();
                }
            }
            return company;
        }


        /// <summary>
        /// Builds one Document per receipt document, copying fields across one by one. Every
        /// signature becomes a new Signature, and its certificate is copied when present. The two
        /// enums are mapped by explicit comparison, and any value not listed falls back to Unknown
        /// or Undefined. Example: a receipt with two documents and three signatures in total gives
        /// two documents holding three signatures.
        /// </summary>
        public EntityList<Document> GetDocuments(FenlalioReceiverPackage entity)
        {
            EntityList<Document> result = new EntityList<Document>();
            foreach (FenlalioReceiverDocument document in entity.Receipt.Documents)
            {
                Document documentResult = new Document();
                documentResult.Description = document.Description;

                //file
                if (document.File != null)
                {
                    documentResult.File = new Fenlalio.CommonLibrary.Entities.Documents.File();
                    documentResult.File.Description = document.File.Description;
                    documentResult.File.FileId = document.File.FileId;
                    documentResult.File.Hash = document.File.Hash;
                    documentResult.File.HashSha1 = document.File.HashSha1;
                    documentResult.File.HashSha2 = document.File.HashSha2;
                    documentResult.File.Name = document.File.Name;
                    documentResult.File.Storage = document.File.Storage;
                }

                documentResult.FileId = document.FileId;
                documentResult.IsCompressed = document.IsCompressed;
                documentResult.IsEncrypted = document.IsEncrypted;
                documentResult.IsSigned = document.IsSigned;
                documentResult.KeyLocation = document.KeyLocation;
                documentResult.Name = document.Name;
                // A new list is created even for a document without signatures, so the result
                // always has a non-null list.
                documentResult.Signatures = new EntityList<Signature>();

                //signature
                foreach (FenlalioReceiverSignature signature in document.Signatures)
                {
                    Signature signatureResult = new Signature();
                    //businesscertificate
                    if (signature.BusinessCertificate != null)
                    {
                        signatureResult.BusinessCertificate = new BusinessCertificate();
                        signatureResult.BusinessCertificate.AuthenticateUser = signature.BusinessCertificate.AuthenticateUser;
                        signatureResult.BusinessCertificate.BinaryData = signature.BusinessCertificate.BinaryData;
                        signatureResult.BusinessCertificate.CertificateProfile = signature.BusinessCertificate.CertificateProfile;
                        // Maps between two enums with the same member names. Simple and Qualified
                        // carry over, and every other value becomes Unknown.
                        if (signature.BusinessCertificate.CertificateQualificationType == Fenlalio.Receiver.Entities.Certificatekb.CertificateQualificationTypeEnum.Simple)
                        {
                            signatureResult.BusinessCertificate.CertificateQualificationType = CertificateQualificationTypeEnum.Simple;
                        }
                        else if (signature.BusinessCertificate.CertificateQualificationType == Fenlalio.Receiver.Entities.Certificatekb.CertificateQualificationTypeEnum.Qualified)
                        {
                            signatureResult.BusinessCertificate.CertificateQualificationType = CertificateQualificationTypeEnum.Qualified;
                        }
                        else
                        {
                            signatureResult.BusinessCertificate.CertificateQualificationType = CertificateQualificationTypeEnum.Unknown;
                        }
                        signatureResult.BusinessCertificate.CertificateSerialNumber = signature.BusinessCertificate.CertificateSerialNumber;
                        signatureResult.BusinessCertificate.Code = signature.BusinessCertificate.Code;
                        signatureResult.BusinessCertificate.CompanyAddress = signature.BusinessCertificate.CompanyAddress;
                        signatureResult.BusinessCertificate.CompanyCity = signature.BusinessCertificate.CompanyCity;
                        signatureResult.BusinessCertificate.CompanyCountry = signature.BusinessCertificate.CompanyCountry;
                        signatureResult.BusinessCertificate.CompanyEmail = signature.BusinessCertificate.CompanyEmail;
                        signatureResult.BusinessCertificate.CompanyFiscalId = signature.BusinessCertificate.CompanyFiscalId;
                        signatureResult.BusinessCertificate.CompanyLocation = signature.BusinessCertificate.CompanyLocation;
                        signatureResult.BusinessCertificate.CompanyName = signature.BusinessCertificate.CompanyName;
                        signatureResult.BusinessCertificate.CompanyPostalCode = signature.BusinessCertificate.CompanyPostalCode;
                        signatureResult.BusinessCertificate.CompanyState = signature.BusinessCertificate.CompanyState;
                        signatureResult.BusinessCertificate.CRLAddress = signature.BusinessCertificate.CRLAddress;
                        signatureResult.BusinessCertificate.DataEncryption = signature.BusinessCertificate.DataEncryption;
                        signatureResult.BusinessCertificate.Department = signature.BusinessCertificate.Department;
                        signatureResult.BusinessCertificate.DistinguishedNameQualifier = signature.BusinessCertificate.DistinguishedNameQualifier;
                        signatureResult.BusinessCertificate.DomainComponent = signature.BusinessCertificate.DomainComponent;
                        signatureResult.BusinessCertificate.Entitlement = signature.BusinessCertificate.Entitlement;
                        signatureResult.BusinessCertificate.FullName = signature.BusinessCertificate.FullName;
                        signatureResult.BusinessCertificate.Generation = signature.BusinessCertificate.Generation;
                        signatureResult.BusinessCertificate.GivenName = signature.BusinessCertificate.GivenName;
                        signatureResult.BusinessCertificate.Initials = signature.BusinessCertificate.Initials;
                        signatureResult.BusinessCertificate.Issuer = signature.BusinessCertificate.Issuer;
                        signatureResult.BusinessCertificate.KeyUsage = signature.BusinessCertificate.KeyUsage;
                        signatureResult.BusinessCertificate.OCSPLocation = signature.BusinessCertificate.OCSPLocation;
                        signatureResult.BusinessCertificate.IsRecognized = signature.BusinessCertificate.IsRecognized;
                        signatureResult.BusinessCertificate.RegisterCompany = signature.BusinessCertificate.RegisterCompany;
                        signatureResult.BusinessCertificate.RegisterUser = signature.BusinessCertificate.RegisterUser;
                        signatureResult.BusinessCertificate.RepresentativeEmail = signature.BusinessCertificate.RepresentativeEmail;
                        signatureResult.BusinessCertificate.RepresentativeId = signature.BusinessCertificate.RepresentativeId;
                        signatureResult.BusinessCertificate.RepresentativeName = signature.BusinessCertificate.RepresentativeName;
                        signatureResult.BusinessCertificate.SerialNumber = signature.BusinessCertificate.SerialNumber;
                        signatureResult.BusinessCertificate.SignDocuments = signature.BusinessCertificate.SignDocuments;
                        signatureResult.BusinessCertificate.SignDocumentsWithRepresentation = signature.BusinessCertificate.SignDocumentsWithRepresentation;
                        signatureResult.BusinessCertificate.Subject = signature.BusinessCertificate.Subject;
                        signatureResult.BusinessCertificate.SurName = signature.BusinessCertificate.SurName;
                        signatureResult.BusinessCertificate.TermsOfUse = signature.BusinessCertificate.TermsOfUse;
                        signatureResult.BusinessCertificate.ThumbPrint = signature.BusinessCertificate.ThumbPrint;
                        signatureResult.BusinessCertificate.Title = signature.BusinessCertificate.Title;
                        signatureResult.BusinessCertificate.UID = signature.BusinessCertificate.UID;
                        signatureResult.BusinessCertificate.UserAddress = signature.BusinessCertificate.UserAddress;
                        signatureResult.BusinessCertificate.UserCity = signature.BusinessCertificate.UserCity;
                        signatureResult.BusinessCertificate.UserCountry = signature.BusinessCertificate.UserCountry;
                        signatureResult.BusinessCertificate.UserEmail = signature.BusinessCertificate.UserEmail;
                        signatureResult.BusinessCertificate.UserFiscalId = signature.BusinessCertificate.UserFiscalId;
                        signatureResult.BusinessCertificate.UserId = signature.BusinessCertificate.UserId;
                        signatureResult.BusinessCertificate.UserLocation = signature.BusinessCertificate.UserLocation;
                        signatureResult.BusinessCertificate.UserPostalCode = signature.BusinessCertificate.UserPostalCode;
                        signatureResult.BusinessCertificate.UserState = signature.BusinessCertificate.UserState;
                        signatureResult.BusinessCertificate.ValidFrom = signature.BusinessCertificate.ValidFrom;
                        // Valid, NotYetValid and Expired carry over by name, and every other value
                        // becomes Undefined.
                        if (signature.BusinessCertificate.Validity == Fenlalio.Receiver.Entities.Certificatekb.ValidityEnum.Valid)
                        {
                            signatureResult.BusinessCertificate.Validity = ValidityEnum.Valid;
                        }
                        else if (signature.BusinessCertificate.Validity == Fenlalio.Receiver.Entities.Certificatekb.ValidityEnum.NotYetValid)
                        {
                            signatureResult.BusinessCertificate.Validity = ValidityEnum.NotYetValid;
                        }
                        else if (signature.BusinessCertificate.Validity == Fenlalio.Receiver.Entities.Certificatekb.ValidityEnum.Expired)
                        {
                            signatureResult.BusinessCertificate.Validity = ValidityEnum.Expired;
                        }
                        else
                        {
                            signatureResult.BusinessCertificate.Validity = ValidityEnum.Undefined;
                        }
                        signatureResult.BusinessCertificate.ValidTo = signature.BusinessCertificate.ValidTo;
                    }
                    signatureResult.Description = signature.Description;
                    signatureResult.FileId = signature.FileId;
                    signatureResult.HasEmbeddedSignature = signature.HasEmbeddedSignature;
                    signatureResult.Hash = signature.Hash;
                    signatureResult.HashSha1 = signature.HashSha1;
                    signatureResult.HashSha2 = signature.HashSha2;
                    // Earlier validation results are copied as they are; nothing is revalidated
                    // here.
                    signatureResult.IsFileValid = signature.IsFileValid;
                    signatureResult.IsTimeStamp = signature.IsTimeStamp;
                    signatureResult.LastValidation = signature.LastValidation;
                    signatureResult.Name = signature.Name;
                    signatureResult.OCSPAddress = signature.OCSPAddress;
                    signatureResult.OCSPRequest = signature.OCSPRequest;
                    signatureResult.SignedBy = signature.SignedBy;
                    signatureResult.Storage = signature.Storage;
                    signatureResult.ValidationError = signature.ValidationError;

                    //Add signatures to signatures Collection
                    documentResult.Signatures.Add(signatureResult);
                }

                //Document
                documentResult.Size = document.Size;
                documentResult.Type = document.Type;
                documentResult.UploadedDateTime = document.UploadedDateTime;

                //Add documents to documents
                result.Add(documentResult);
            }
            return result;
        }

        /// <summary>
        /// Returns the same member for SHA256, SHA384 and SHA512. A null input, or any other
        /// member, gives null.
        /// </summary>
        public Fenlalio.Receiver.Entities.Documents.SHA2TypeEnum? GetSHA2Type(Fenlalio.Receiver.Entities.Documents.SHA2TypeEnum? sha2Type)
        {
            Fenlalio.Receiver.Entities.Documents.SHA2TypeEnum? result = null;
            if (sha2Type != null)
            {
                switch (sha2Type)
                {
                    case Fenlalio.Receiver.Entities.Documents.SHA2TypeEnum.SHA256:
                        result = Fenlalio.Receiver.Entities.Documents.SHA2TypeEnum.SHA256;
                        break;
                    case Fenlalio.Receiver.Entities.Documents.SHA2TypeEnum.SHA384:
                        result = Fenlalio.Receiver.Entities.Documents.SHA2TypeEnum.SHA384;
                        break;
                    case Fenlalio.Receiver.Entities.Documents.SHA2TypeEnum.SHA512:
                        result = Fenlalio.Receiver.Entities.Documents.SHA2TypeEnum.SHA512;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Stores a file only when the key is not already in "File" storage. It returns true when
        /// the file was already there or was stored. It returns false when the store returns false
        /// or an archive client exception is thrown; other exceptions reach the caller. checkDb is
        /// passed straight to StoreFile.
        /// </summary>
        public bool StoreFileIfNotExistsInArchive(ClientArchive clientArchive, long docId, string fileHash, bool checkDb = false)
        {
            try
            {
                // The existence check always uses "File" storage, which matches the Storage value
                // callers then set.
                if (!clientArchive.FileExists(fileHash, "File"))
                    if (!clientArchive.StoreFile(docId, fileHash, checkDb))
                        return false;

            }
            catch (ArchiveClientException ex)
            {
                // Only ArchiveClientException is logged and turned into false.
                LogHelper.Instance.Error(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps each validation result to the text code written to ValidationError: Valid gives
        /// "0", through NotIntegrity, which gives "6". NoSign gives "7" when embedded and "8"
        /// otherwise, and any other value gives an empty string. Callers decide validity by
        /// comparing with the Valid code.
        /// </summary>
        public static string GetValidationString(SignatureHelperValidation validation, bool embedded)
        {
            string result = string.Empty;
            switch (validation)
            {
                case SignatureHelperValidation.Valid:
                    result = "0";
                    break;
                case SignatureHelperValidation.Unknown:
                    result = "1";
                    break;
                case SignatureHelperValidation.Invalid:
                    result = "2";
                    break;
                case SignatureHelperValidation.Corrupted:
                    result = "3";
                    break;
                case SignatureHelperValidation.NotAuthentic:
                    result = "4";
                    break;
                case SignatureHelperValidation.NotOrigin:
                    result = "5";
                    break;
                case SignatureHelperValidation.NotIntegrity:
                    result = "6";
                    break;
                case SignatureHelperValidation.NoSign:
                    // The embedded flag matters only for NoSign; every other case ignores it.
                    if (embedded)
                    {
                        result = "7";
                    }
                    else
                    {
                        result = "8";
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Reads a package XML file and deserializes each element whose name is the full package
        /// type name. When no such element exists, an empty new package is returned.
        /// </summary>
        private FenlalioPackage GetFenlalioPackageFromProcedureFile(FileInfo procedureFile, XmlReaderSettings settings)
        {
            FenlalioPackage result = new FenlalioPackage();
            // Opening with FileMode.Open throws if the file is gone. A file deleted after the
            // Exists check therefore fails the attempt.
            using (FileStream procedureResult = new FileStream(procedureFile.FullName, FileMode.Open))
            using (XmlReader reader = XmlReader.Create(procedureResult, settings))
            {
                // Every node is read to the end of the file.
                while (reader.Read())
                {
                    if (reader.Name.Equals("Fenlalio.CommonLibrary.Entities.Vortalreceiver.FenlalioPackage") && reader.NodeType == XmlNodeType.Element)
                    {
                        result.DeserializeFromXml(reader);
                    }
                }

                reader.Close();
            }

            return result;
        }

        /// <summary>
        /// Same scan as the package reader, but for the receipt element name and type.
        /// </summary>
        private FenlalioReceipt GetFenlalioReceiptFromReceiptFile(FileInfo receiptFile, XmlReaderSettings settings)
        {
            FenlalioReceipt result = new FenlalioReceipt();
            // This also throws when the file cannot be opened, which fails the attempt.
            using (FileStream receiptResult = new FileStream(receiptFile.FullName, FileMode.Open))
            using (XmlReader reader = XmlReader.Create(receiptResult, settings))
            {
                while (reader.Read())
                {
                    if (reader.Name.Equals("Fenlalio.CommonLibrary.Entities.Vortalreceiver.FenlalioReceipt") && reader.NodeType == XmlNodeType.Element)
                    {
                        result.DeserializeFromXml(reader);
                    }
                }

                reader.Close();
            }

            return result;
        }

        /// <summary>
        /// Sends the package from its sender company to the party named in DeliverTo, inside a
        /// business transaction under the system identity. It returns false only when the
        /// dispatcher reports failure; exceptions go to the work item.
        /// </summary>
        private bool SendFenlalioPackageToMarketplace(FenlalioPackage entity, string country, string receiptRef)
        {
            bool result = true;

            // The recipient is the package's delivery party identifier and the sender is its
            // sender company code.
            string receiverCIC = entity.DeliverTo.PartyUniqueIdentifier;
            string senderCIC = entity.From.SenderCompanyCode;

            ClientDispatcher dispatcher = new ClientDispatcher();

            CommunicationAddress senderToKnowAddress = new CommunicationAddress()
            {
                Type = CommunicationAddressTypeEnum.CommunicationAddress,
                Fields = new EntityList<CommunicationAddressField>()
                {
                    new CommunicationAddressField()
                    {
                        Name = AddressFieldNameEnum.IdentifierCode,
                        Value = senderCIC
                    }
                }
            };
            List<CommunicationAddress> recipients = new List<CommunicationAddress>();
            recipients.Add(new CommunicationAddress()
            {
                Type = CommunicationAddressTypeEnum.CommunicationAddress,
                Fields = new EntityList<CommunicationAddressField>()
                {
                    new CommunicationAddressField()
                    {
                        Name = AddressFieldNameEnum.IdentifierCode,
                        Value = receiverCIC
                    }
                }
            });

            string processDescription = "FenlalioReceiver.QueueReader.SendFenlalioPackage";
            using (BusinessTransaction bT = new BusinessTransaction(
                 processDescription,
                 new ApplicationInfo()
                 {
                     ClientApplicationName = CommonSettings.ApplicationName,
                     ClientApplicationDateTime = DateTime.UtcNow
                 },
                 new SessionInfo()
                 {
                     ResponsibleUser = CommonSettings.SystemUserCode,
                     LoggedCompanyCode = CommonSettings.SystemCompanyCode
                 },
                 new ProcessInfo()
                 ))
            {
                // A failed send is logged as a warning with the item reference and country, and
                // the result becomes false.
                if (!dispatcher.Send(senderToKnowAddress, recipients, entity))
                {
                    this.WriteEventEntry(ReportType.Warning, "Could not send message: " + receiptRef + " for country: " + country + ".");
                    result = false;
                }
                else
                {
                    this.WriteEventEntry(ReportType.Verbose, "Message: " + receiptRef + " for country: " + country + " successfully processed.");
                }

                // Execute runs after the send whatever its outcome.
                bT.Execute();
            }
            return result;
        }
        #endregion Methods

        #region Component Designer Methods

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // QueueReaderService
            // 
            this.ServiceName = "QueueReaderService";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the component container only on an explicit dispose, then passes the call
            // to the base.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer container disposed in Dispose.
        /// </summary>
        private IContainer components;

        #endregion

    }
}
