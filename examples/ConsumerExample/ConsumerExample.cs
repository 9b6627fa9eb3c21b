/*
 * Creates each queue name from the YAML settings as a topic through a short-lived sender, then
 * runs a consumer service with this class as its handler. GetWrapper decodes each message's value
 * bytes as UTF-8 into a JsonDocument, and ProcessDocument prints that document's key and text.
 */
using System;
using System.Text;
using KafkaQueue.Clients;
using KafkaQueue.Config;
using KafkaQueue.Implementations;

namespace KafkaQueue.Examples
{
    /// <summary>
    /// Caller of the consumer side: makes sure each configured topic exists, then prints every
    /// keyed message until Ctrl+C. args[0] is the YAML settings file path.
    /// </summary>
    public class ConsumerExample : IConsumer
    {
        public static void Main(string[] args)
        {
            ConfigLoader<BaseConfigValues> loader = new ConfigLoader<BaseConfigValues>(args[0]);
            KafkaSender sender = new KafkaSender(loader.GetConfigValues());
            foreach (string topic in loader.GetConfigValues().GetServerQueueNames())
            {
                // Wait blocks on each creation in turn, so every topic has been requested before
                // the consumer starts.
                sender.CreateTopic(topic, 1, 1).Wait();
            }
            // The sender is only needed to create topics, so it is released before the consumer
            // starts.
            sender.Dispose();

            KafkaConsumerService service = new KafkaConsumerService(loader.GetConfigValues(), new ConsumerExample());
            Console.CancelKeyPress += (source, e) =>
            {
                // Cancelling the event keeps the runtime from ending the process at once, so Stop
                // can end the service.
                e.Cancel = true;
                service.Stop();
            };
            service.Start();
        }

        public IReceiverWrapper GetWrapper(String key, byte[] value)
        {
            return new JsonDocument(key, Encoding.UTF8.GetString(value));
        }

        public void ProcessDocument(IReceiverWrapper document)
        {
            // The cast holds because GetWrapper builds only JsonDocument wrappers.
            Console.WriteLine("Received " + document.GetDocumentKey() + ": " + ((JsonDocument)document).GetJson());
        }
    }

    /// <summary>
    /// A message's key and JSON text; what the message doesn't carry is null.
    /// </summary>
    public class JsonDocument : IReceiverWrapper
    {
        private string _key;

        private string _json;

        public JsonDocument(string key, string json)
        {
            _key = key;
            _json = json;
        }

        public string GetJson()
        {
            return _json;
        }

        public string GetDocumentKey()
        {
            return _key;
        }

        public string GetDocumentType()
        {
            return null;
        }

        public string GetTopicName()
        {
            return null;
        }

        public string GetDocumentName()
        {
            return null;
        }

        public string GetDocumentUuid()
        {
            return null;
        }
    }
}
