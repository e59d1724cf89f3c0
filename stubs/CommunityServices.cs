// Stands in for the community web services and their clients (AlneDex.Services.Community.Contracts.*,
// Fenlalio.CommonLibrary.SOA): error messages and system notifications are written as text files to
// CommunityServices\ErrorMessages and CommunityServices\Notifications; the companies service holds no
// companies, so every look-up finds no match.
using System;
using System.IO;
using AlneDex.Services.Community.Contracts;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.SOA;

namespace Fenlalio.CommonLibrary.SOA
{
    /// <summary>
    /// Who calls a service.
    /// </summary>
    public class RequestMessageInfo
    {
        /// <summary>Name of the calling application.</summary>
        public string ApplicationName { get; set; }

        /// <summary>Company that the call is made for.</summary>
        public string CompanyCode { get; set; }

        /// <summary>User that the call is made as.</summary>
        public string UserCode { get; set; }
    }

    /// <summary>
    /// Request to a service.
    /// </summary>
    public abstract class RequestMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RequestMessage"/> class.
        /// </summary>
        /// <param name="info">Who calls; the stand-ins keep no record of it</param>
        protected RequestMessage(RequestMessageInfo info)
        {
        }
    }
}

namespace AlneDex.Services.Community.Contracts
{
    /// <summary>
    /// List carried by a service contract.
    /// </summary>
    public class CustomListDataContract<T>
    {
        /// <summary>Items of the list.</summary>
        public CustomList<T> Items { get; set; }
    }

    /// <summary>
    /// Client of a community service.
    /// </summary>
    public abstract class ServiceClient : IDisposable
    {
        /// <summary>
        /// Closes the client; nothing is held open between calls.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Writes a record of the service to a new file of CommunityServices\&lt;subfolder&gt;.
        /// </summary>
        protected static void WriteRecord(string subfolder, string text)
        {
            string fileName = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".txt";
            System.IO.File.WriteAllText(Path.Combine(CommonSettings.Folder("CommunityServices", subfolder), fileName), text);
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Common
{
    /// <summary>
    /// Error message to store.
    /// </summary>
    public class ErrorMessageCreateDataContract
    {
        /// <summary>When the error happened.</summary>
        public DateTime ErrorDateTime { get; set; }

        /// <summary>Stack trace or error text.</summary>
        public string StackTrace { get; set; }

        /// <summary>Title of the error.</summary>
        public string Title { get; set; }

        /// <summary>Detail of the error.</summary>
        public string Detail { get; set; }
    }

    /// <summary>
    /// Request to create error messages.
    /// </summary>
    public class CUDErrorMessageRequestMessage : RequestMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CUDErrorMessageRequestMessage"/> class.
        /// </summary>
        public CUDErrorMessageRequestMessage(RequestMessageInfo info) : base(info)
        {
        }

        /// <summary>Error messages to create.</summary>
        public CustomListDataContract<ErrorMessageCreateDataContract> EntitiesToCreate { get; set; }
    }

    /// <summary>
    /// Response to <see cref="CUDErrorMessageRequestMessage"/>.
    /// </summary>
    public class CUDErrorMessageResponseMessage
    {
    }

    /// <summary>
    /// Client of the community Common service.
    /// </summary>
    public class CommonServiceClient : ServiceClient
    {
        /// <summary>
        /// Stores each error message of the request.
        /// </summary>
        public CUDErrorMessageResponseMessage CUDErrorMessage(CUDErrorMessageRequestMessage request)
        {
            foreach (ErrorMessageCreateDataContract error in request.EntitiesToCreate.Items)
            {
                WriteRecord("ErrorMessages", string.Format("Title: {0}\nErrorDateTime: {1:o}\nDetail: {2}\nStackTrace:\n{3}",
                    error.Title, error.ErrorDateTime, error.Detail, error.StackTrace));
            }

            return new CUDErrorMessageResponseMessage();
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Administration
{
    /// <summary>
    /// Request to send a system notification.
    /// </summary>
    public class SendSystemNotificationRequestMessage : RequestMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SendSystemNotificationRequestMessage"/> class.
        /// </summary>
        public SendSystemNotificationRequestMessage(RequestMessageInfo info) : base(info)
        {
        }

        /// <summary>Subject of the notification.</summary>
        public string MessageSubject { get; set; }

        /// <summary>Body of the notification.</summary>
        public string MessageBody { get; set; }
    }

    /// <summary>
    /// Response to <see cref="SendSystemNotificationRequestMessage"/>.
    /// </summary>
    public class SendSystemNotificationResponseMessage
    {
    }

    /// <summary>
    /// Client of the community Administration service.
    /// </summary>
    public class AdministrationServiceClient : ServiceClient
    {
        /// <summary>
        /// Sends the notification.
        /// </summary>
        public SendSystemNotificationResponseMessage SendSystemNotification(SendSystemNotificationRequestMessage request)
        {
            WriteRecord("Notifications", "Subject: " + request.MessageSubject + "\n\n" + request.MessageBody);
            return new SendSystemNotificationResponseMessage();
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Companies
{
    /// <summary>
    /// A company.
    /// </summary>
    public class CompanyDataContract
    {
    }

    /// <summary>
    /// Request for the companies of a VAT number in a country.
    /// </summary>
    public class GetCompanyByVATRequestMessage : RequestMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetCompanyByVATRequestMessage"/> class.
        /// </summary>
        public GetCompanyByVATRequestMessage(RequestMessageInfo info) : base(info)
        {
        }

        /// <summary>Country of the company.</summary>
        public string CountryCode { get; set; }

        /// <summary>VAT number of the company.</summary>
        public string VAT { get; set; }
    }

    /// <summary>
    /// Response to <see cref="GetCompanyByVATRequestMessage"/>.
    /// </summary>
    public class GetCompanyByVATResponseMessage
    {
        /// <summary>Companies found.</summary>
        public CustomListDataContract<CompanyDataContract> QueryResult { get; set; }
    }

    /// <summary>
    /// Request for the company of a code.
    /// </summary>
    public class GetCompanyByCodeRequestMessage : RequestMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetCompanyByCodeRequestMessage"/> class.
        /// </summary>
        public GetCompanyByCodeRequestMessage(RequestMessageInfo info) : base(info)
        {
        }

        /// <summary>Code of the company.</summary>
        public string Code { get; set; }
    }

    /// <summary>
    /// Response to <see cref="GetCompanyByCodeRequestMessage"/>.
    /// </summary>
    public class GetCompanyByCodeResponseMessage
    {
        /// <summary>Company found, or null.</summary>
        public CompanyDataContract QueryResult { get; set; }
    }

    /// <summary>
    /// Request for the companies of a VAT number in a country.
    /// </summary>
    public class GetCompanyByVATAndCountryRequestMessage : GetCompanyByVATRequestMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetCompanyByVATAndCountryRequestMessage"/> class.
        /// </summary>
        public GetCompanyByVATAndCountryRequestMessage(RequestMessageInfo info) : base(info)
        {
        }
    }

    /// <summary>
    /// Response to <see cref="GetCompanyByVATAndCountryRequestMessage"/>.
    /// </summary>
    public class GetCompanyByVATAndCountryResponseMessage
    {
        /// <summary>Companies found.</summary>
        public CustomList<CompanyDataContract> QueryResult { get; set; }
    }

    /// <summary>
    /// Client of the community Companies service.
    /// </summary>
    public class CompaniesServiceClient : ServiceClient
    {
        /// <summary>
        /// Companies of a VAT number in a country: none here.
        /// </summary>
        public GetCompanyByVATResponseMessage GetCompanyByVAT(GetCompanyByVATRequestMessage request)
        {
            return new GetCompanyByVATResponseMessage()
            {
                QueryResult = new CustomListDataContract<CompanyDataContract>() { Items = NoCompanies() }
            };
        }

        /// <summary>
        /// Company of a code: none here.
        /// </summary>
        public GetCompanyByCodeResponseMessage GetCompanyByCode(GetCompanyByCodeRequestMessage request)
        {
            return new GetCompanyByCodeResponseMessage();
        }

        /// <summary>
        /// Companies of a VAT number in a country: none here.
        /// </summary>
        public GetCompanyByVATAndCountryResponseMessage GetCompanyByVATAndCountry(GetCompanyByVATAndCountryRequestMessage request)
        {
            return new GetCompanyByVATAndCountryResponseMessage() { QueryResult = NoCompanies() };
        }

        private static CustomList<CompanyDataContract> NoCompanies()
        {
            return new CustomList<CompanyDataContract>(new CompanyDataContract[0]);
        }
    }
}
