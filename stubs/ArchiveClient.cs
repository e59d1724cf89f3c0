// Stands in for the archive service and its client (AlneDex.Archive.Client, AlneDex.Services.Archive):
// the archive is the folder Archive\<storage>\<key>, filled from the receiver's uploads in the Repository
// folder. The signature check is a plain stand-in for a XAdES/CAdES/OCSP validator: it only compares the
// signed hash with the document's hash.
using System;
using System.Configuration;
using System.IO;
using AlneDex.Archive.Client.Exceptions;
using AlneDex.Services.Archive;
using Fenlalio.CommonLibrary.Common;

namespace AlneDex.Services.Archive
{
    /// <summary>
    /// Outcome of a signature validation.
    /// </summary>
    public enum SignatureHelperValidation
    {
        Valid,
        Unknown,
        Invalid,
        Corrupted,
        NotAuthentic,
        NotOrigin,
        NotIntegrity,
        NoSign
    }

    /// <summary>
    /// Result of a signature validation.
    /// </summary>
    public class SignatureDetail
    {
        /// <summary>Outcome of the validation.</summary>
        public SignatureHelperValidation SignatureValidation { get; set; }
    }
}

namespace AlneDex.Archive.Client.Exceptions
{
    /// <summary>
    /// Failure of the archive.
    /// </summary>
    public class ArchiveClientException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArchiveClientException"/> class.
        /// </summary>
        public ArchiveClientException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace AlneDex.Archive.Client
{
    /// <summary>
    /// Client of the archive.
    /// </summary>
    public class ClientArchive
    {
        /// <summary>
        /// Whether the storage holds a file under the key.
        /// </summary>
        public bool FileExists(string key, string storage)
        {
            return System.IO.File.Exists(Path.Combine(ConfigurationManager.AppSettings["Archive"], storage, key));
        }

        /// <summary>
        /// Stores the uploaded file of that key in the File storage; false when no upload has that key.
        /// </summary>
        public bool StoreFile(long docId, string key, bool checkDb)
        {
            string upload = Path.Combine(ConfigurationManager.AppSettings["Repository"], key);
            if (!System.IO.File.Exists(upload))
                return false;

            try
            {
                System.IO.File.Copy(upload, Path.Combine(CommonSettings.Folder("Archive", "File"), key), true);
            }
            catch (IOException ex)
            {
                throw new ArchiveClientException("Cannot store " + key, ex);
            }

            return true;
        }

        /// <summary>
        /// Validates a signature: NoSign without a signed hash, Valid when it is the document's hash,
        /// NotIntegrity otherwise.
        /// </summary>
        public SignatureDetail ValidateSignature(string docName, string docFileId, string docStorage, bool xades, string signatureHash,
            bool embedded, string docHash, string signatureName, string signatureFileId, string signatureStorage, string ocspRequest, string ocspAddress)
        {
            SignatureHelperValidation validation = SignatureHelperValidation.NotIntegrity;
            if (string.IsNullOrEmpty(signatureHash))
                validation = SignatureHelperValidation.NoSign;
            else if (signatureHash == docHash)
                validation = SignatureHelperValidation.Valid;

            return new SignatureDetail() { SignatureValidation = validation };
        }
    }
}
