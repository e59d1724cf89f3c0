/*
 * Registers the entity types of two assemblies with the deserializer, then hands control to the
 * Windows service host, which runs the queue reader service.
 */
using System.ServiceProcess;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.Receiver.Entities.Core;

namespace AlneDex.WindowsServices.QueueReader
{
    /// <summary>
    /// Main program class 
    /// </summary>
    static class QueueReaderProgram
    {
        /// <summary>
        /// Starts services on initialization 
        /// </summary>
        private static void Main()
        {
            BaseEntityDeserializer.AddAssemblyTypes(typeof(FenlalioReceiverPackage).Assembly);
            BaseEntityDeserializer.AddAssemblyTypes(typeof(Fenlalio.CommonLibrary.Entities.Vortalreceiver.FenlalioPackage).Assembly);
            // ServiceBase.Run blocks until the services stop, so both registrations finish before
            // the service starts.
            ServiceBase.Run(new ServiceBase[]
            {
                new QueueReaderService()
            });
        }
    }
}
