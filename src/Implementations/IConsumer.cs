using System;

namespace KafkaQueue.Implementations
{
    /// <summary>
    /// Return null from GetWrapper to have the message logged and skipped.
    /// </summary>
    public interface IConsumer
    {
        /**
        * Get object wrapper by document type
        */
        IReceiverWrapper GetWrapper(String key, byte[] value);

        /**
        * Process document
        */
        void ProcessDocument(IReceiverWrapper document);
    }
}
