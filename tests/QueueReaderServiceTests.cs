/*
 * Tests QueueReaderService end to end. The message tests write the input files a message points at
 * into a fresh temporary working folder, put a message on a configured queue, run one tick through
 * Execute, and then check the files, stores and log lines the service leaves behind. The
 * constructor registers the entity assemblies, moves the current directory and drains both queues,
 * so relative paths and queue contents belong to the running test only. Tick links a message to
 * its outcome by waiting for a log line that carries the message's id. E and P build entity XML in
 * the form EntityXmlSerializer reads, and Read parses what the service wrote.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using AlneDex.WindowsServices.QueueReader;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Certificatekb;
using Fenlalio.CommonLibrary.Entities.Documents;
using Fenlalio.CommonLibrary.Entities.Vortalreceiver;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.Serialization;
using Fenlalio.Receiver.Entities.Core;
using Xunit;

namespace AlneDex.WindowsServices.QueueReader.Tests
{
    /// <summary>
    /// The service's jobs, each through its own tick and a real queue, in a data folder of its own.
    /// </summary>
    public class QueueReaderServiceTests : IDisposable
    {
        #region Attributes

        /// <summary>
        /// Namespace prefixes of the entities' full type names. E uses them as element names, so
        /// CreateEntity can find the type when the XML is read back.
        /// </summary>
        private const string V = "Fenlalio.CommonLibrary.Entities.Vortalreceiver.";
        private const string D = "Fenlalio.CommonLibrary.Entities.Documents.";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own service and its
        /// own log buffer.
        /// </summary>
        private readonly QueueReaderService _Service = new QueueReaderService();
        private readonly StringBuilder _Log = new StringBuilder();
        private readonly TextWriterTraceListener _Listener;

        #endregion

        #region Setup

        public QueueReaderServiceTests()
        {
            // As Main registers them.
            BaseEntityDeserializer.AddAssemblyTypes(typeof(FenlalioReceiverPackage).Assembly);
            // Both assemblies must be registered before any XML is read: nested and root entities
            // are created by full type name, and CreateEntity throws XmlException for a name it
            // does not know.
            BaseEntityDeserializer.AddAssemblyTypes(typeof(FenlalioPackage).Assembly);

            // A fresh folder named by a new Guid becomes the current directory. Relative paths
            // such as EntityStore, Archive or DispatcherOutbox, used by Write, Read and the
            // assertions, therefore start out empty.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "QueueReaderTests", Guid.NewGuid().ToString("N"))).FullName;
            // The listener joins the process-wide Trace.Listeners, so it collects the service's
            // event entries and LogHelper errors; Text reads them back.
            _Listener = new TextWriterTraceListener(TextWriter.Synchronized(new StringWriter(_Log)));
            Trace.Listeners.Add(_Listener);
            // Messages left by an earlier run would be read before this test's own.
            string error = null;
            foreach (string queue in new[] { "FenlalioMessageQueuePath", "FenlalioDocumentQueuePath" })
            {
                // ReceiveMessage returns null after 100 ms without a message, and also when the
                // queue fails. Each loop therefore ends once a queue is empty or unreadable; the
                // error text is not checked.
                while (MessageQueueHelper.ReceiveMessage(ConfigurationManager.AppSettings[queue], 100, ref error) != null)
                {
                }
            }
        }

        public void Dispose()
        {
            // Trace.Listeners is shared by the whole process, so without this removal later tests'
            // lines would also land in this buffer.
            Trace.Listeners.Remove(_Listener);
        }

        #endregion

        #region Tests

        [Fact]
        public void PackageMessage_ArchivesPersistsRecordsRideAndDispatches()
        {
            // The label names the country folder and the body names the file, so message pkg with
            // label PT is expected to read ProcedureSubmited/PT/pkg.xml. Document 11 has signature
            // S1 over H1, its own file's hash; document 12 has no signature.
            Write("ProcedureSubmited/PT/pkg.xml", PackageXml("RIDE-1", "BUYER", DocumentXml(11, "F1", "H1", SignatureXml("S1", "H1")), DocumentXml(12, "F2", "H2")));
            Write("FenlalioReceiverReceipt/PT/pkg.xml", E(V + "FenlalioReceipt", P("UniqueIdentifier", "R-1")));
            // Uploads are keyed by their file ids here, and each one is expected to be copied to
            // Archive/File under the same key.
            foreach (string upload in new[] { "F1", "F2", "S1" })
                Write("Repository/" + upload, upload);

            Tick("FenlalioMessageQueuePath", "PT", "pkg", "Fenlalio Message: {0} successfully processed.");

            Assert.True(new[] { "F1", "F2", "S1" }.All(key => System.IO.File.Exists("Archive/File/" + key)));
            // The working folder starts empty, so the package is expected as the first stored
            // entity, with Id 1.
            FenlalioPackage stored = (FenlalioPackage)Read("EntityStore/FenlalioPackage/1.xml");
            // The sender's company code is expected to become the package's single owner, of type
            // Company.
            Assert.Equal("SELLER/Company", stored.PackageOwners.Single().Code + "/" + stored.PackageOwners.Single().OwnerType);
            // Every document is expected to get one owner whose code is the ride id and whose
            // DocumentOwnersId is the document's own Id, 11 or 12 as DocumentXml wrote it.
            Assert.All(stored.Envelopes[0].Documents, document => Assert.Equal("RIDE-1/" + document.Id, document.Owners.Single().Code + "/" + document.Owners.Single().DocumentOwnersId));
            // The ride file is expected to hold the Id of the package stored for that ride, here
            // 1.
            Assert.Equal("1", System.IO.File.ReadAllText("EntityStore/Rides/RIDE-1").Trim());
            Assert.Contains("FenlalioReceiver.QueueReader.FenlalioPackagePersist", System.IO.File.ReadAllText("EntityStore/BusinessTransactions.log"));

            // The dispatched copy lands in a folder named by the destination's
            // PartyUniqueIdentifier, here BUYER.
            FenlalioPackage sent = (FenlalioPackage)Read(Directory.GetFiles("DispatcherOutbox/BUYER").Single());
            Signature signature = sent.Envelopes[0].Documents[0].Signatures.Single();
            // S1's SignatureHash equals document 11's file hash H1, so validation is expected to
            // pass with error code "0".
            Assert.Equal("0", signature.ValidationError);
            Assert.True(signature.IsFileValid);
            // Document 12 has no signatures and is still expected to be marked Dispatched.
            Assert.Equal(DocumentStateEnum.Dispatched, sent.Envelopes[0].Documents[1].State);
        }

        [Fact]
        public void EmptyQueues_TickLogsNoError()
        {
            // The constructor drained both queues, so this tick finds nothing to read.
            _Service.Execute();

            // Execute turns any exception into an Error entry, so the absence of "Error" means the
            // empty tick neither threw nor logged a failure.
            Assert.DoesNotContain("Error", Text());
        }

        [Fact]
        public void BundleMessage_DispatchesEachPackageWithItsReceipt()
        {
            // Each package's destination is TO- plus its file name, so an outbox folder shows
            // which file was dispatched. The label "any" differs from the WORLD folder the files
            // sit in, yet the assertions expect the bundle's packages to be found there.
            foreach (string item in new[] { "B1/a", "B1/b", "B1/bundle.manifest", "B2/c", "B2/d" })
                Write("ProcedureSubmited/WORLD/" + item + ".xml", PackageXml(string.Empty, "TO-" + Path.GetFileName(item)));
            // Every file except B2/d gets a receipt.
            foreach (string item in new[] { "B1/a", "B1/b", "B1/bundle.manifest", "B2/c" })
                Write("FenlalioReceiverReceipt/WORLD/" + item + ".xml", E(V + "FenlalioReceipt"));

            Tick("FenlalioMessageQueuePath", "any", "BUNDLE:B1", "Fenlalio Message: {0} successfully processed.");
            Assert.True(Directory.Exists("DispatcherOutbox/TO-a") && Directory.Exists("DispatcherOutbox/TO-b"));
            // The manifest is written like a package but is not expected to be dispatched.
            Assert.False(Directory.Exists("DispatcherOutbox/TO-bundle.manifest"));

            // d has no receipt: c still goes through, the message fails.
            Tick("FenlalioMessageQueuePath", "any", "BUNDLE:B2", "Error sending Fenlalio Message: {0}.");
            Assert.True(Directory.Exists("DispatcherOutbox/TO-c"));
            Assert.False(Directory.Exists("DispatcherOutbox/TO-d"));
        }

        [Fact]
        public void DocumentMessage_ArchivesValidatesAndDispatchesToItsCompany()
        {
            // Repository files here are keyed the way Key builds them, and the archive check below
            // expects the same keys.
            string[] keys = { Key("H9", "contract.pdf"), Key("SA", "a.p7s"), Key("SB", "b.p7s") };
            foreach (string key in keys)
                Write("Repository/" + key, key);
            // SA's SignatureHash matches the file hash H9 while SB's does not, and the document is
            // addressed to company COMP1.
            Write("DocumentSubmited/COMP1/doc.xml", E(V + "DocumentReceiver", P("CompanyCode", "COMP1"),
                P("Document", E(D + "Document", P("FileId", "F9"), P("Name", "contract.pdf"),
                    P("File", E(D + "File", P("Hash", "H9"), P("Name", "contract.pdf"))),
                    P("Signatures", E(D + "Signature", P("Hash", "SA"), P("Name", "a.p7s"), P("SignatureHash", "H9"))
                        + E(D + "Signature", P("Hash", "SB"), P("Name", "b.p7s"), P("SignatureHash", "XX")))))));

            // Label COMP1 and body doc point the service at DocumentSubmited/COMP1/doc.xml.
            Tick("FenlalioDocumentQueuePath", "COMP1", "doc", "Document Message: {0} successfully processed.");

            Assert.True(keys.All(key => System.IO.File.Exists("Archive/File/" + key)));
            DocumentReceiver sent = (DocumentReceiver)Read(Directory.GetFiles("DispatcherOutbox/COMP1").Single());
            // The matching signature is expected to validate as "0" with a valid file; the other
            // is expected to get error code "6" and an invalid file.
            Assert.Equal("0/True 6/False", string.Join(" ", sent.Document.Signatures.Select(s => s.ValidationError + "/" + s.IsFileValid)));
        }

        [Fact]
        public void FailedPackageMessages_AreStoredAsErrorsAndNotified()
        {
            // No input file exists for "missing", so this message fails.
            string missing = Tick("FenlalioMessageQueuePath", "PT", "missing", "Error sending Fenlalio Message: {0}.");
            // Splitting gives one more piece than there are matches, so 4 pieces mean the reading
            // line was logged three times for this one message.
            Assert.Equal(4, Text().Split(new[] { "Reading Message: missing for country: PT" }, StringSplitOptions.None).Length);

            // The dispatcher refuses a package whose destination has no party identifier.
            Write("ProcedureSubmited/PT/noparty.xml", PackageXml(string.Empty, string.Empty));
            Write("FenlalioReceiverReceipt/PT/noparty.xml", E(V + "FenlalioReceipt"));
            // An empty party writes an empty PartyUniqueIdentifier element, which reads back as an
            // empty string rather than null.
            string noParty = Tick("FenlalioMessageQueuePath", "PT", "noparty", "Error sending Fenlalio Message: {0}.");

            // Files are sorted by name, and the assertions expect the "missing" message's error
            // and notification to come first.
            string[] errors = Directory.GetFiles("CommunityServices/ErrorMessages").OrderBy(f => f).Select(System.IO.File.ReadAllText).ToArray();
            string[] notifications = Directory.GetFiles("CommunityServices/Notifications").OrderBy(f => f).Select(System.IO.File.ReadAllText).ToArray();
            Assert.Equal(2, errors.Length);
            Assert.Equal(2, notifications.Length);
            string title = "Error Processing Fenlalio Receiver Queue Message " + missing + "!!!";
            // The error text is expected to start with the title line, then a line with the error
            // time, separated by \n.
            Assert.StartsWith("Title: " + title + "\nErrorDateTime: ", errors[0]);
            // Detail records the failed message's label and body.
            Assert.Contains("Detail: Message Label PT Body missing", errors[0]);
            Assert.StartsWith("Subject: " + title + "\n", notifications[0]);
            Assert.StartsWith("Title: Error Processing Fenlalio Receiver Queue Message " + noParty + "!!!", errors[1]);
        }

        [Fact]
        public void Installer_RegistersTheServiceUnderItsRunningNameAsLocalSystemStartedAutomatically()
        {
            using (QueueReaderProjectInstaller installer = new QueueReaderProjectInstaller())
            {
                // The installer is expected to hold exactly one ServiceInstaller and exactly one
                // ServiceProcessInstaller.
                ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
                Assert.Equal(_Service.ServiceName, service.ServiceName);
                Assert.Equal(ServiceStartMode.Automatic, service.StartType);
                Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            }
        }

        [Fact]
        public void GetDocuments_MapsReceiverDocumentsFilesSignaturesAndCertificates()
        {
            const string R = "Fenlalio.Receiver.Entities.";
            string receiverFile = E(R + "Documents.FenlalioReceiverFile", P("Hash", "H1"), P("Name", "offer.pdf"), P("Storage", "File"));
            // Scalars are element text: the enum values are parsed by name with Enum.Parse, "true"
            // through Convert.ChangeType, and ValidTo as a round-trip DateTime.
            string qualified = E(R + "Certificatekb.BusinessCertificate", P("FullName", "Ana"), P("CertificateQualificationType", "Qualified"),
                P("Validity", "Expired"), P("SignDocuments", "true"), P("ValidTo", "2020-01-31T00:00:00.0000000Z"));
            // The first document has a file, a size and two signatures, the second of which
            // carries a certificate element without properties; the second document has only a
            // name.
            string xml = E(R + "Core.FenlalioReceiverPackage", P("Receipt", E(R + "Core.FenlalioReceiverReceipt", P("Documents",
                E(R + "Documents.FenlalioReceiverDocument", P("Name", "offer.pdf"), P("Size", "42"), P("File", receiverFile),
                    P("Signatures", E(R + "Documents.FenlalioReceiverSignature", P("Name", "offer.p7s"), P("ValidationError", "0"), P("BusinessCertificate", qualified))
                        + E(R + "Documents.FenlalioReceiverSignature", P("BusinessCertificate", E(R + "Certificatekb.BusinessCertificate")))))
                + E(R + "Documents.FenlalioReceiverDocument", P("Name", "annex.pdf"))))));
            FenlalioReceiverPackage package = new FenlalioReceiverPackage();
            using (var reader = System.Xml.XmlReader.Create(new StringReader(xml)))
            {
                // MoveToContent puts the reader on the root element, where DeserializeFromXml must
                // start. The root's type name is not checked, because the package object is
                // created here.
                reader.MoveToContent();
                package.DeserializeFromXml(reader);
            }

            var documents = _Service.GetDocuments(package);

            // The second document has no File, so only its name and the default size 0 appear.
            Assert.Equal("offer.pdf/42/H1/offer.pdf/File annex.pdf/0", string.Join(" ", documents.Select(d => d.Name + "/" + d.Size + (d.File == null ? string.Empty : "/" + d.File.Hash + "/" + d.File.Name + "/" + d.File.Storage))));
            Assert.Empty(documents[1].Signatures);
            BusinessCertificate certificate = documents[0].Signatures[0].BusinessCertificate;
            Assert.Equal("offer.p7s/0", documents[0].Signatures[0].Name + "/" + documents[0].Signatures[0].ValidationError);
            Assert.Equal("Ana/True/2020-01-31", certificate.FullName + "/" + certificate.SignDocuments + "/" + certificate.ValidTo.ToString("yyyy-MM-dd"));
            Assert.Equal(CertificateQualificationTypeEnum.Qualified, certificate.CertificateQualificationType);
            Assert.Equal(ValidityEnum.Expired, certificate.Validity);
            // The empty certificate leaves the receiver's nullable qualification and validity
            // null. GetDocuments is expected to map these to the common library's Unknown and
            // Undefined.
            Assert.Equal(CertificateQualificationTypeEnum.Unknown, documents[0].Signatures[1].BusinessCertificate.CertificateQualificationType);
            Assert.Equal(ValidityEnum.Undefined, documents[0].Signatures[1].BusinessCertificate.Validity);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Puts a message on a queue, runs one tick and waits for the log line that ends the message's work.
        /// </summary>
        /// <returns>The message's id</returns>
        private string Tick(string queueSetting, string label, string body, string endLine)
        {
            // message.Id is known once Send has run, and the end line is matched on it, so log
            // lines from other messages cannot satisfy the wait.
            Message message = new Message(body) { Label = label };
            using (MessageQueue queue = new MessageQueue(ConfigurationManager.AppSettings[queueSetting]))
                queue.Send(message);

            _Service.Execute();
            string expected = string.Format(endLine, message.Id);
            // WaitFor gives up without throwing, so the Assert.Contains after it is what fails a
            // test whose end line never came.
            WaitFor(() => Text().Contains(expected));
            Assert.Contains(expected, Text());
            // A failure is logged before it is reported: the report must land in this test's folder.
            if (endLine.StartsWith("Error"))
                WaitFor(() => Directory.Exists("CommunityServices/Notifications") && Directory.GetFiles("CommunityServices/Notifications").Any(f => System.IO.File.ReadAllText(f).Contains(message.Id)));
            return message.Id;
        }

        private string Text()
        {
            // Flush pushes any text the listener still holds into _Log before it is read.
            _Listener.Flush();
            lock (_Log)
                return _Log.ToString();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Up to 300 checks with a 100 ms sleep after each failed one, about 30 seconds in all.
            // When time runs out the method simply returns.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (IOException)
                {
                    // A file that the service is still writing.
                }
            }
        }

        private static void Write(string path, string text)
        {
            // Every caller passes a path with a folder, such as Repository/F1, and that folder is
            // created first. WriteAllText overwrites an existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
        }

        private static BaseEntity Read(string path)
        {
            // The root element's type must be registered, as the constructor does.
            return EntityXmlSerializer.FromXml(System.IO.File.ReadAllText(path));
        }

        /// <summary>
        /// The archive key of a document file: its hash, then the MD5 of its name in hex.
        /// </summary>
        private static string Key(string hash, string name)
        {
            // BitConverter writes dash-separated upper-case hex, so after removing the dashes the
            // hash is followed by 32 hex characters: Key("H9", "contract.pdf") is H9 followed by
            // those 32 characters.
            using (MD5 md5 = MD5.Create())
                return hash + BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(name))).Replace("-", string.Empty);
        }

        private static string E(string type, params string[] properties)
        {
            // Values are joined without escaping, so they must be plain text or nested elements.
            // With no properties the result is a start and end tag rather than an empty element,
            // and ReadEntity leaves the reader on the end tag in both forms.
            return "<" + type + ">" + string.Concat(properties) + "</" + type + ">";
        }

        private static string P(string name, string value)
        {
            // The name must be a public instance property of the enclosing entity; ReadEntity
            // skips names it cannot find.
            return "<" + name + ">" + value + "</" + name + ">";
        }

        private static string PackageXml(string ride, string party, params string[] documents)
        {
            // Every package has sender SELLER, receipt R-1 and one envelope holding the given
            // documents. Only the ride and the party vary, and an empty value for either becomes
            // an empty string property.
            return E(V + "FenlalioPackage", P("RideUniqueIdentifier", ride),
                P("Receipt", E(V + "FenlalioReceipt", P("UniqueIdentifier", "R-1"))),
                P("From", E(V + "FenlalioPackageSender", P("SenderCompanyCode", "SELLER"), P("SenderUserCode", "ana"))),
                P("Envelopes", E(V + "FenlalioEnvelope", P("Documents", string.Concat(documents)))),
                P("PackageReference", "REF-1"), P("PackagePurpose", "Proposal"),
                P("DeliverTo", E(V + "FenlalioPackageDestination", P("PartyUniqueIdentifier", party), P("ProcedureProfileId", "P1"))));
        }

        private static string DocumentXml(long id, string fileId, string hash, params string[] signatures)
        {
            // The Id element gives the document its Id, which the first test expects back as
            // DocumentOwnersId; the document and its file share the name fileId.pdf.
            return E(D + "Document", P("Id", id.ToString()), P("FileId", fileId), P("Name", fileId + ".pdf"),
                P("File", E(D + "File", P("Hash", hash), P("Name", fileId + ".pdf"))), P("Signatures", string.Concat(signatures)));
        }

        private static string SignatureXml(string fileId, string signedHash)
        {
            // SignatureHash names the hash the signature is checked against, and the tests expect
            // a match with the document file's hash to validate.
            return E(D + "Signature", P("FileId", fileId), P("Name", fileId + ".p7s"), P("SignatureHash", signedHash));
        }

        #endregion
    }
}
