// Stands in for the business transactions of the common library and of the community rides
// (Fenlalio.CommonLibrary.BusinessTransactions, AlneDex.Entities.Community.Rides.BusinessTransactions):
// each executed transaction is a line of the journal EntityStore\BusinessTransactions.log, and a ride
// update is recorded in EntityStore\Rides\<ride id>.
using System;
using System.IO;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    /// <summary>
    /// Application that runs a business transaction.
    /// </summary>
    public class ApplicationInfo
    {
        /// <summary>Name of the client application.</summary>
        public string ClientApplicationName { get; set; }

        /// <summary>Time at the client application.</summary>
        public DateTime ClientApplicationDateTime { get; set; }
    }

    /// <summary>
    /// Session that runs a business transaction.
    /// </summary>
    public class SessionInfo
    {
        /// <summary>User responsible for the transaction.</summary>
        public string ResponsibleUser { get; set; }

        /// <summary>Company that the user acts for.</summary>
        public string LoggedCompanyCode { get; set; }
    }

    /// <summary>
    /// Process that a business transaction belongs to.
    /// </summary>
    public class ProcessInfo
    {
        /// <summary>Identifier of the document processed.</summary>
        public string DocumentIdentifier { get; set; }

        /// <summary>Type of the document processed.</summary>
        public string DocumentType { get; set; }

        /// <summary>Process code on the buyer's side.</summary>
        public string ProcessCodeBuyerSide { get; set; }
    }

    /// <summary>
    /// Named unit of business work, journaled when executed.
    /// </summary>
    public class BusinessTransaction : IDisposable
    {
        private static readonly object StoreLock = new object();
        private readonly string _Name;
        private readonly SessionInfo _Session;
        private readonly ProcessInfo _Process;

        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessTransaction"/> class.
        /// </summary>
        public BusinessTransaction(string name, ApplicationInfo application, SessionInfo session, ProcessInfo process)
        {
            _Name = name;
            _Session = session;
            _Process = process;
        }

        /// <summary>
        /// Appends the transaction to the journal.
        /// </summary>
        public virtual void Execute()
        {
            AppendLine(CommonSettings.Folder("EntityStore", string.Empty), "BusinessTransactions.log", string.Join("\t",
                DateTime.UtcNow.ToString("o"), _Name, _Session.ResponsibleUser, _Session.LoggedCompanyCode,
                _Process.DocumentIdentifier, _Process.DocumentType, _Process.ProcessCodeBuyerSide));
        }

        /// <summary>
        /// Releases the transaction; nothing is held open between calls.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Appends a line to a store file; work items run in parallel, hence the lock.
        /// </summary>
        protected static void AppendLine(string folder, string fileName, string line)
        {
            lock (StoreLock)
            {
                System.IO.File.AppendAllText(Path.Combine(folder, fileName), line + Environment.NewLine);
            }
        }
    }
}

namespace AlneDex.Entities.Community.Rides.BusinessTransactions
{
    /// <summary>
    /// Input of a ride state update.
    /// </summary>
    public class UpdateRideStateBusinessTransactionInput
    {
        /// <summary>Unique identifier of the ride.</summary>
        public string RideUniqueIdentifier { get; set; }

        /// <summary>Stored package that the ride received.</summary>
        public long FenlalioPackageId { get; set; }
    }

    /// <summary>
    /// Records that a ride received a package.
    /// </summary>
    public class UpdateRideStateBusinessTransaction : BusinessTransaction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateRideStateBusinessTransaction"/> class.
        /// </summary>
        public UpdateRideStateBusinessTransaction(ApplicationInfo application, SessionInfo session, ProcessInfo process)
            : base("Community.Rides.UpdateRideState", application, session, process)
        {
        }

        /// <summary>
        /// The ride and the package.
        /// </summary>
        public UpdateRideStateBusinessTransactionInput Input { get; set; }

        /// <summary>
        /// Adds the package Id to the ride's record, then journals.
        /// </summary>
        public override void Execute()
        {
            AppendLine(CommonSettings.Folder("EntityStore", "Rides"), Input.RideUniqueIdentifier, Input.FenlalioPackageId.ToString());
            base.Execute();
        }
    }
}
