using System;
using System.Collections.Generic;

namespace KafkaQueue.Implementations
{
    /// <summary>
    /// Send needs a non-null key and values. A null topic falls back to queue_name, and only the
    /// key and values are sent.
    /// </summary>
    public interface ISenderWrapper
    {
        /**
        * Get topic name
        */
        string GetTopicName();

        /**
        * Get Key
        */
        string GetDocumentKey();

        /**
        * Get Document Type
        */
        string GetDocumentType();

        /**
        * Get Document Name
        */
        string GetDocumentName();

        /**
        * Get Document Uuid
        */
        string GetDocumentUuid();

        /**
        * Get Values Map
        */
        Dictionary<string, object> GetValues();
    }
}
