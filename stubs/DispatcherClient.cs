// Stands in for the communication dispatcher's client (AlneDex.Communication.Dispatcher.Client): an entity
// sent is written as XML to DispatcherOutbox\<recipient code>\<sender code>-<unique>.xml.
using System;
using System.Collections.Generic;
using System.IO;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Serialization;

namespace AlneDex.Communication.Dispatcher.Client
{
    /// <summary>
    /// Client of the communication dispatcher.
    /// </summary>
    public class ClientDispatcher
    {
        /// <summary>
        /// Sends the entity to each recipient's identifier code; false when no recipient has one.
        /// </summary>
        public bool Send(CommunicationAddress sender, List<CommunicationAddress> recipients, BaseEntity entity)
        {
            bool sent = false;
            string fileName = string.Format("{0}-{1}.xml", IdentifierCode(sender), Guid.NewGuid().ToString("N"));
            string xml = EntityXmlSerializer.ToXml(entity);
            foreach (CommunicationAddress recipient in recipients)
            {
                string code = IdentifierCode(recipient);
                if (!string.IsNullOrEmpty(code))
                {
                    System.IO.File.WriteAllText(Path.Combine(CommonSettings.Folder("DispatcherOutbox", code), fileName), xml);
                    sent = true;
                }
            }

            return sent;
        }

        private static string IdentifierCode(CommunicationAddress address)
        {
            foreach (CommunicationAddressField field in address.Fields)
            {
                if (field.Name == AddressFieldNameEnum.IdentifierCode && !string.IsNullOrEmpty(field.Value))
                    return field.Value;
            }

            return null;
        }
    }
}
