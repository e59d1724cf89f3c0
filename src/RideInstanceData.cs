/*
 * A plain data holder: three public settable properties with no validation or behavior.
 */
namespace AlneDex.WindowsServices.QueueReader
{
    public class RideInstanceData
    {

        public string RideUniqueIdentifier { get; set; }

        public long FenlalioPackageId { get; set; }

        public bool ProcessRides { get; set; }
    }
}
