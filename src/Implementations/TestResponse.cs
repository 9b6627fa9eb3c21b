/*
 * Provides a fixed sample document for sending: constant key, topic "001", type, name, uuid, and a
 * three-entry values map. KafkaSender serializes that map to JSON.
 */
using System.Collections.Generic;

namespace KafkaQueue.Implementations
{
    public class TestResponse : ISenderWrapper
    {
        public string GetDocumentType()
        {
            return "invoice";
        }

        public string GetDocumentKey()
        {
            return "fiscal_printer_document";
        }

        public string GetTopicName()
        {
            return "001";
        }

        public string GetDocumentName()
        {
            return "P001";
        }

        /// <summary>
        /// Not part of ISenderWrapper, so it is reachable only through the TestResponse type.
        /// </summary>
        public string GetPrinterModel()
        {
            return "hka80";
        }

        public string GetDocumentUuid()
        {
            return "sdasdasdasdasdas-6554656-asdasd";
        }

        /// <summary>
        /// Builds a new map on each call. The amount is a double, so it serializes as a JSON
        /// number.
        /// </summary>
        public Dictionary<string, object> GetValues()
        {
            return new Dictionary<string, object> {
                { "business_partner_name", "Jane Sample" },
                { "business_partner_value", "V12345678" },
                { "amount", 33.99 }
            };
        }
    }
}
