// Stands in for the common library's entities (Fenlalio.CommonLibrary.Entities.*): the packages, receipts,
// documents, signatures, certificates, owners and addresses that QueueReaderService reads and writes,
// with the members it uses. List properties start empty.
using System;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities.Certificatekb;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.CommonLibrary.Entities.Documents;

namespace Fenlalio.CommonLibrary.Entities.Vortalreceiver
{
    /// <summary>
    /// Package of documents submitted through the receiver.
    /// </summary>
    public class FenlalioPackage : BaseEntity
    {
        /// <summary>Ride that the package answers, if any.</summary>
        public string RideUniqueIdentifier { get; set; }

        /// <summary>Receipt of the submission.</summary>
        public FenlalioReceipt Receipt { get; set; }

        /// <summary>Owners of the package.</summary>
        public EntityList<Owner> PackageOwners { get; set; } = new EntityList<Owner>();

        /// <summary>Sender of the package.</summary>
        public FenlalioPackageSender From { get; set; }

        /// <summary>Envelopes holding the documents.</summary>
        public EntityList<FenlalioEnvelope> Envelopes { get; set; } = new EntityList<FenlalioEnvelope>();

        /// <summary>Sender's reference of the package.</summary>
        public string PackageReference { get; set; }

        /// <summary>Purpose of the package.</summary>
        public string PackagePurpose { get; set; }

        /// <summary>Party that the package is delivered to.</summary>
        public FenlalioPackageDestination DeliverTo { get; set; }
    }

    /// <summary>
    /// Receipt of a submission.
    /// </summary>
    public class FenlalioReceipt : BaseEntity
    {
        /// <summary>Unique identifier of the receipt.</summary>
        public string UniqueIdentifier { get; set; }
    }

    /// <summary>
    /// Sender of a package.
    /// </summary>
    public class FenlalioPackageSender : BaseEntity
    {
        /// <summary>Code of the sending company.</summary>
        public string SenderCompanyCode { get; set; }

        /// <summary>Code of the sending user.</summary>
        public string SenderUserCode { get; set; }
    }

    /// <summary>
    /// Envelope of a package.
    /// </summary>
    public class FenlalioEnvelope : BaseEntity
    {
        /// <summary>Documents in the envelope.</summary>
        public EntityList<Document> Documents { get; set; } = new EntityList<Document>();
    }

    /// <summary>
    /// Destination of a package.
    /// </summary>
    public class FenlalioPackageDestination : BaseEntity
    {
        /// <summary>Identifier code of the receiving party.</summary>
        public string PartyUniqueIdentifier { get; set; }

        /// <summary>Procedure profile on the buyer's side.</summary>
        public string ProcedureProfileId { get; set; }
    }

    /// <summary>
    /// Document submitted by a company through the receiver.
    /// </summary>
    public class DocumentReceiver : BaseEntity
    {
        /// <summary>The document.</summary>
        public Document Document { get; set; }

        /// <summary>Code of the submitting company.</summary>
        public string CompanyCode { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Documents
{
    /// <summary>
    /// State of a stored file.
    /// </summary>
    public enum FileStateEnum
    {
        Dispatched
    }

    /// <summary>
    /// State of a document.
    /// </summary>
    public enum DocumentStateEnum
    {
        Dispatched
    }

    /// <summary>
    /// Format of a signature.
    /// </summary>
    public enum SignatureVersionEnum
    {
        XmlSignature
    }

    /// <summary>
    /// Members that the documents of the library and of the receiver share.
    /// </summary>
    public abstract class DocumentBase : BaseEntity
    {
        /// <summary>Description of the document.</summary>
        public string Description { get; set; }

        /// <summary>Archive key of the document's file.</summary>
        public string FileId { get; set; }

        /// <summary>Whether the file is compressed.</summary>
        public bool IsCompressed { get; set; }

        /// <summary>Whether the file is encrypted.</summary>
        public bool IsEncrypted { get; set; }

        /// <summary>Whether the document is signed.</summary>
        public bool IsSigned { get; set; }

        /// <summary>Location of the encryption key.</summary>
        public string KeyLocation { get; set; }

        /// <summary>Name of the document.</summary>
        public string Name { get; set; }

        /// <summary>Size in bytes.</summary>
        public long Size { get; set; }

        /// <summary>Type of the document.</summary>
        public string Type { get; set; }

        /// <summary>When the document was uploaded.</summary>
        public DateTime UploadedDateTime { get; set; }
    }

    /// <summary>
    /// Document with its file and signatures.
    /// </summary>
    public class Document : DocumentBase
    {
        /// <summary>File of the document.</summary>
        public File File { get; set; }

        /// <summary>Signatures of the document.</summary>
        public EntityList<Signature> Signatures { get; set; } = new EntityList<Signature>();

        /// <summary>State of the document; none until it is stored.</summary>
        public DocumentStateEnum? State { get; set; }

        /// <summary>Whether the signature is inside the document's file.</summary>
        public bool HasEmbeddedSignature { get; set; }

        /// <summary>Owners of the document.</summary>
        public EntityList<Owner> Owners { get; set; } = new EntityList<Owner>();
    }

    /// <summary>
    /// Members that the files of the library and of the receiver share.
    /// </summary>
    public abstract class FileBase : BaseEntity
    {
        /// <summary>Description of the file.</summary>
        public string Description { get; set; }

        /// <summary>Archive key of the file.</summary>
        public string FileId { get; set; }

        /// <summary>MD5 hash of the content.</summary>
        public string Hash { get; set; }

        /// <summary>SHA-1 hash of the content.</summary>
        public string HashSha1 { get; set; }

        /// <summary>SHA-2 hash of the content.</summary>
        public string HashSha2 { get; set; }

        /// <summary>Name of the file.</summary>
        public string Name { get; set; }

        /// <summary>Archive storage that holds the file.</summary>
        public string Storage { get; set; }
    }

    /// <summary>
    /// Stored file.
    /// </summary>
    public class File : FileBase
    {
        /// <summary>State of the file; none until it is stored.</summary>
        public FileStateEnum? State { get; set; }
    }

    /// <summary>
    /// Members that the signatures of the library and of the receiver share.
    /// </summary>
    public abstract class SignatureBase : BaseEntity
    {
        /// <summary>Description of the signature.</summary>
        public string Description { get; set; }

        /// <summary>Archive key of the signature file.</summary>
        public string FileId { get; set; }

        /// <summary>Whether the signature is inside the document's file.</summary>
        public bool HasEmbeddedSignature { get; set; }

        /// <summary>MD5 hash of the signature file.</summary>
        public string Hash { get; set; }

        /// <summary>SHA-1 hash of the signature file.</summary>
        public string HashSha1 { get; set; }

        /// <summary>SHA-2 hash of the signature file.</summary>
        public string HashSha2 { get; set; }

        /// <summary>Whether the last validation found the signature valid.</summary>
        public bool IsFileValid { get; set; }

        /// <summary>Whether the signature is a time stamp.</summary>
        public bool IsTimeStamp { get; set; }

        /// <summary>When the signature was last validated.</summary>
        public DateTime? LastValidation { get; set; }

        /// <summary>Name of the signature file.</summary>
        public string Name { get; set; }

        /// <summary>Address of the OCSP responder.</summary>
        public string OCSPAddress { get; set; }

        /// <summary>OCSP request of the signature.</summary>
        public string OCSPRequest { get; set; }

        /// <summary>Who signed.</summary>
        public string SignedBy { get; set; }

        /// <summary>Archive storage that holds the signature file.</summary>
        public string Storage { get; set; }

        /// <summary>Code of the last validation's result.</summary>
        public string ValidationError { get; set; }
    }

    /// <summary>
    /// Signature of a document.
    /// </summary>
    public class Signature : SignatureBase
    {
        /// <summary>Certificate of the signer.</summary>
        public BusinessCertificate BusinessCertificate { get; set; }

        /// <summary>Format of the signature.</summary>
        public SignatureVersionEnum? SignatureVersion { get; set; }

        /// <summary>Hash of the document that the signature signs.</summary>
        public string SignatureHash { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Certificatekb
{
    /// <summary>
    /// Qualification of a certificate.
    /// </summary>
    public enum CertificateQualificationTypeEnum
    {
        Simple,
        Qualified,
        Unknown
    }

    /// <summary>
    /// Validity of a certificate.
    /// </summary>
    public enum ValidityEnum
    {
        Valid,
        NotYetValid,
        Expired,
        Undefined
    }

    /// <summary>
    /// Members that the business certificates of the library and of the receiver share.
    /// </summary>
    public abstract class BusinessCertificateBase : BaseEntity
    {
        /// <summary>Whether the certificate authenticates its user.</summary>
        public bool AuthenticateUser { get; set; }

        /// <summary>The certificate's encoded bytes.</summary>
        public string BinaryData { get; set; }

        /// <summary>Profile of the certificate.</summary>
        public string CertificateProfile { get; set; }

        /// <summary>Serial number of the certificate.</summary>
        public string CertificateSerialNumber { get; set; }

        /// <summary>Code of the certificate.</summary>
        public string Code { get; set; }

        /// <summary>Address of the certified company.</summary>
        public string CompanyAddress { get; set; }

        /// <summary>City of the certified company.</summary>
        public string CompanyCity { get; set; }

        /// <summary>Country of the certified company.</summary>
        public string CompanyCountry { get; set; }

        /// <summary>E-mail of the certified company.</summary>
        public string CompanyEmail { get; set; }

        /// <summary>Fiscal identifier of the certified company.</summary>
        public string CompanyFiscalId { get; set; }

        /// <summary>Location of the certified company.</summary>
        public string CompanyLocation { get; set; }

        /// <summary>Name of the certified company.</summary>
        public string CompanyName { get; set; }

        /// <summary>Postal code of the certified company.</summary>
        public string CompanyPostalCode { get; set; }

        /// <summary>State of the certified company.</summary>
        public string CompanyState { get; set; }

        /// <summary>Address of the revocation list.</summary>
        public string CRLAddress { get; set; }

        /// <summary>Whether the certificate may encrypt data.</summary>
        public bool DataEncryption { get; set; }

        /// <summary>Department of the holder.</summary>
        public string Department { get; set; }

        /// <summary>Distinguished name qualifier.</summary>
        public string DistinguishedNameQualifier { get; set; }

        /// <summary>Domain component.</summary>
        public string DomainComponent { get; set; }

        /// <summary>Entitlement of the holder.</summary>
        public string Entitlement { get; set; }

        /// <summary>Full name of the holder.</summary>
        public string FullName { get; set; }

        /// <summary>Generation qualifier of the holder.</summary>
        public string Generation { get; set; }

        /// <summary>Given name of the holder.</summary>
        public string GivenName { get; set; }

        /// <summary>Initials of the holder.</summary>
        public string Initials { get; set; }

        /// <summary>Issuer of the certificate.</summary>
        public string Issuer { get; set; }

        /// <summary>Key usage of the certificate.</summary>
        public string KeyUsage { get; set; }

        /// <summary>Address of the OCSP responder.</summary>
        public string OCSPLocation { get; set; }

        /// <summary>Whether the issuer is recognized.</summary>
        public bool IsRecognized { get; set; }

        /// <summary>Company that registered the certificate.</summary>
        public string RegisterCompany { get; set; }

        /// <summary>User who registered the certificate.</summary>
        public string RegisterUser { get; set; }

        /// <summary>E-mail of the holder's representative.</summary>
        public string RepresentativeEmail { get; set; }

        /// <summary>Identifier of the holder's representative.</summary>
        public string RepresentativeId { get; set; }

        /// <summary>Name of the holder's representative.</summary>
        public string RepresentativeName { get; set; }

        /// <summary>Serial number of the holder.</summary>
        public string SerialNumber { get; set; }

        /// <summary>Whether the certificate may sign documents.</summary>
        public bool SignDocuments { get; set; }

        /// <summary>Whether the certificate may sign on another's behalf.</summary>
        public bool SignDocumentsWithRepresentation { get; set; }

        /// <summary>Subject of the certificate.</summary>
        public string Subject { get; set; }

        /// <summary>Surname of the holder.</summary>
        public string SurName { get; set; }

        /// <summary>Terms of use of the certificate.</summary>
        public string TermsOfUse { get; set; }

        /// <summary>Thumbprint of the certificate.</summary>
        public string ThumbPrint { get; set; }

        /// <summary>Title of the holder.</summary>
        public string Title { get; set; }

        /// <summary>User identifier in the certificate.</summary>
        public string UID { get; set; }

        /// <summary>Address of the holder.</summary>
        public string UserAddress { get; set; }

        /// <summary>City of the holder.</summary>
        public string UserCity { get; set; }

        /// <summary>Country of the holder.</summary>
        public string UserCountry { get; set; }

        /// <summary>E-mail of the holder.</summary>
        public string UserEmail { get; set; }

        /// <summary>Fiscal identifier of the holder.</summary>
        public string UserFiscalId { get; set; }

        /// <summary>Identifier of the holder.</summary>
        public string UserId { get; set; }

        /// <summary>Location of the holder.</summary>
        public string UserLocation { get; set; }

        /// <summary>Postal code of the holder.</summary>
        public string UserPostalCode { get; set; }

        /// <summary>State of the holder.</summary>
        public string UserState { get; set; }

        /// <summary>Start of the validity period.</summary>
        public DateTime ValidFrom { get; set; }

        /// <summary>End of the validity period.</summary>
        public DateTime ValidTo { get; set; }
    }

    /// <summary>
    /// Certificate of a signer.
    /// </summary>
    public class BusinessCertificate : BusinessCertificateBase
    {
        /// <summary>Qualification of the certificate.</summary>
        public CertificateQualificationTypeEnum CertificateQualificationType { get; set; }

        /// <summary>Validity of the certificate.</summary>
        public ValidityEnum Validity { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Common
{
    /// <summary>
    /// Owner of a package or a document.
    /// </summary>
    public class Owner : BaseEntity
    {
        /// <summary>Code of the owner.</summary>
        public string Code { get; set; }

        /// <summary>Kind of owner, such as Company or Ride.</summary>
        public string OwnerType { get; set; }

        /// <summary>Document that the ownership is of.</summary>
        public long DocumentOwnersId { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Communications
{
    /// <summary>
    /// Kind of communication address.
    /// </summary>
    public enum CommunicationAddressTypeEnum
    {
        CommunicationAddress
    }

    /// <summary>
    /// Name of a communication address field.
    /// </summary>
    public enum AddressFieldNameEnum
    {
        IdentifierCode
    }

    /// <summary>
    /// Address that the dispatcher sends from or to.
    /// </summary>
    public class CommunicationAddress : BaseEntity
    {
        /// <summary>Kind of address.</summary>
        public CommunicationAddressTypeEnum Type { get; set; }

        /// <summary>Fields of the address.</summary>
        public EntityList<CommunicationAddressField> Fields { get; set; } = new EntityList<CommunicationAddressField>();
    }

    /// <summary>
    /// Field of a communication address.
    /// </summary>
    public class CommunicationAddressField : BaseEntity
    {
        /// <summary>Name of the field.</summary>
        public AddressFieldNameEnum Name { get; set; }

        /// <summary>Value of the field.</summary>
        public string Value { get; set; }
    }
}
