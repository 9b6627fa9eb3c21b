/*
 * Publishes JSON-serialized documents to Kafka and can create topics through an admin client. The
 * constructor builds one ProducerConfig from the server host and port, using the machine's host
 * name as client id. InitClient then builds both the producer and the admin client from that
 * config. Send queues a message asynchronously and logs its delivery report later, so callers need
 * Flush before Dispose to wait for delivery.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Confluent.Kafka;
using Confluent.Kafka.Admin;
using KafkaQueue.Config;
using KafkaQueue.Implementations;
using Newtonsoft.Json;

namespace KafkaQueue.Clients
{
    public class KafkaSender : IDisposable
    {
        /**
        * Producer Config
        */
        private ProducerConfig producerConfig;

        /**
        * Config Values
        */
        private BaseConfigValues _configValues;

        /**
        * Producer client
        */
        private IProducer<string, string> _producer;

        /**
        * Topic Creator
        */
        private IAdminClient _topicCreator;

        /**
        * List topic enabled
        */
        private Dictionary<string, bool> _topics;

        /**
        * Constructor
        */
        public KafkaSender(BaseConfigValues configValues)
        {
            _configValues = configValues;
            _topics = new Dictionary<string, bool>();
            producerConfig = new ProducerConfig()
            {
                BootstrapServers = _configValues.GetServerHostAndPort(),
                ClientId = Dns.GetHostName()
            };
            // InitClient builds each client only while its field is null, so calling it again
            // keeps the existing instances.
            InitClient(_configValues.GetServerQueueName());
        }

        /**
        * Send Message
        */
        public void Send(ISenderWrapper sender)
        {
            // A missing wrapper, key or values map logs a message and sends nothing, without
            // throwing.
            if (sender == null || sender.GetDocumentKey() == null || sender.GetValues() == null)
            {
                Console.WriteLine("Sender Wrapper is void");
                return;
            }
            String topicName = sender.GetTopicName();
            // A null topic falls back to the first name of queue_name, so "orders audit" gives
            // "orders".
            if (topicName == null)
            {
                // Falls back to the first topic of queue_name.
                topicName = _configValues.GetServerQueueNames()[0];
            }
            // Produce only queues the message. The values map is sent as a JSON string, and the
            // callback below runs when the broker confirms or rejects it.
            _producer.Produce(topicName, new Message<string, string>
            {
                Key = sender.GetDocumentKey(),
                Value = JsonConvert.SerializeObject(sender.GetValues())
            }, deliveryReport => {
                if (deliveryReport.Error.Code != ErrorCode.NoError)
                {
                    Console.WriteLine("Failed to deliver: " + deliveryReport.Error.Reason);
                }
                else
                {
                    Console.WriteLine("Send to: " + deliveryReport.Topic);
                }
            });
        }

        /**
        * Init client
        */
        private void InitClient(string topicName)
        {
            if (_producer == null)
                _producer = new ProducerBuilder<string, string>(producerConfig).Build();
            if (_topicCreator == null)
                _topicCreator = new AdminClientBuilder(producerConfig).Build();
        }

        /**
        * Add topic on the list
        */
        private void AddTopic(string topicName)
        {
            try
            {
                // Checking first keeps a repeated name from making Add throw on a duplicate key.
                if (!_topics.ContainsKey(topicName))
                {
                    _topics.Add(topicName, true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /**
        * Create topic server
        */
        public async Task CreateTopic(string topicName, int numPartitions, short replicationFactor)
        {
            // Topics already recorded are skipped without contacting the broker.
            if (!_topics.ContainsKey(topicName))
            {
                try
                {
                    await _topicCreator.CreateTopicsAsync(new List<TopicSpecification>
                        {
                            new TopicSpecification
                            {
                                Name = topicName,
                                NumPartitions = numPartitions,
                                ReplicationFactor = replicationFactor
                            }
                        }
                    );
                    // The topic is recorded only after the create call succeeds.
                    AddTopic(topicName);
                }
                catch (CreateTopicsException e)
                {
                    // Results[0] is the outcome for the single topic requested. An existing topic
                    // counts as success and is recorded; other errors are only logged, so the
                    // caller sees no exception.
                    if (e.Results[0].Error.Code != ErrorCode.TopicAlreadyExists)
                    {
                        Console.WriteLine("An error occured creating topic " + topicName + ": " + e.Results[0].Error.Reason);
                    }
                    else
                    {
                        Console.WriteLine("Topic already exists");
                        AddTopic(topicName);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        /**
        * Wait all messages be sent
        */
        public void Flush(TimeSpan time)
        {
            // Blocks until queued messages are delivered or the given time runs out.
            _producer.Flush(time);
        }

        /**
        * Release producer and admin client
        */
        public void Dispose()
        {
            _producer.Dispose();
            _topicCreator.Dispose();
        }
    }
}
