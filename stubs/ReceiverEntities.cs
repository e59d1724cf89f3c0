// Stands in for the receiver's entities (Fenlalio.Receiver.Entities.*): the receiver package whose receipt
// lists documents, with their files, signatures and certificates, as QueueReaderService.GetDocuments reads them.
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Certificatekb;
using Fenlalio.CommonLibrary.Entities.Documents;
using Fenlalio.Receiver.Entities.Documents;

namespace Fenlalio.Receiver.Entities.Core
{
    /// <summary>
    /// Package as the receiver took it in.
    /// </summary>
    public class FenlalioReceiverPackage : BaseEntity
    {
        /// <summary>Receipt of the package.</summary>
        public FenlalioReceiverReceipt Receipt { get; set; }
    }

    /// <summary>
    /// Receipt of a receiver package.
    /// </summary>
    public class FenlalioReceiverReceipt : BaseEntity
    {
        /// <summary>Documents that the receipt lists.</summary>
        public EntityList<FenlalioReceiverDocument> Documents { get; set; } = new EntityList<FenlalioReceiverDocument>();
    }
}

namespace Fenlalio.Receiver.Entities.Documents
{
    /// <summary>
    /// Kind of SHA-2 hash.
    /// </summary>
    public enum SHA2TypeEnum
    {
        SHA256,
        SHA384,
        SHA512
    }

    /// <summary>
    /// Document as the receiver took it in.
    /// </summary>
    public class FenlalioReceiverDocument : DocumentBase
    {
        /// <summary>File of the document.</summary>
        public FenlalioReceiverFile File { get; set; }

        /// <summary>Signatures of the document.</summary>
        public EntityList<FenlalioReceiverSignature> Signatures { get; set; } = new EntityList<FenlalioReceiverSignature>();
    }

    /// <summary>
    /// File as the receiver took it in.
    /// </summary>
    public class FenlalioReceiverFile : FileBase
    {
    }

    /// <summary>
    /// Signature as the receiver took it in.
    /// </summary>
    public class FenlalioReceiverSignature : SignatureBase
    {
        /// <summary>Certificate of the signer.</summary>
        public Fenlalio.Receiver.Entities.Certificatekb.BusinessCertificate BusinessCertificate { get; set; }
    }
}

namespace Fenlalio.Receiver.Entities.Certificatekb
{
    /// <summary>
    /// Qualification of a certificate, as the receiver knows it.
    /// </summary>
    public enum CertificateQualificationTypeEnum
    {
        Simple,
        Qualified
    }

    /// <summary>
    /// Validity of a certificate, as the receiver knows it.
    /// </summary>
    public enum ValidityEnum
    {
        Valid,
        NotYetValid,
        Expired
    }

    /// <summary>
    /// Certificate of a signer, as the receiver took it in; no value where the receiver knew none.
    /// </summary>
    public class BusinessCertificate : BusinessCertificateBase
    {
        /// <summary>Qualification of the certificate.</summary>
        public CertificateQualificationTypeEnum? CertificateQualificationType { get; set; }

        /// <summary>Validity of the certificate.</summary>
        public ValidityEnum? Validity { get; set; }
    }
}
