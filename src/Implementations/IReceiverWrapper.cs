using System;

namespace KafkaQueue.Implementations
{
    /// <summary>
    /// Built by IConsumer.GetWrapper from a message key and raw bytes, then handed to
    /// ProcessDocument.
    /// </summary>
    public interface IReceiverWrapper
    {
        /**
        * Get Document Type
        */
        string GetDocumentType();

        /**
        * Get Key
        */
        string GetDocumentKey();

        /**
        * Get Topic Name
        */
        string GetTopicName();

        /**
        * Get Document Name
        */
        string GetDocumentName();

        /**
        * Get Document Uuid
        */
        string GetDocumentUuid();
    }
}
