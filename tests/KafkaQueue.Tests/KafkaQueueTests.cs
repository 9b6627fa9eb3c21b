using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Confluent.Kafka;
using KafkaQueue.Clients;
using KafkaQueue.Config;
using KafkaQueue.Implementations;
using KafkaQueue.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KafkaQueue.Tests
{
    /// <summary>
    /// One test a job, each against its own broker stand-in. In one class, so they run one at a
    /// time and Console capture sees only its own test.
    /// </summary>
    public class KafkaQueueTests
    {
        [Fact]
        public void ProgramSendsTheSampleInvoice()
        {
            // With no arguments, Main must throw with exactly this message, before any broker is
            // needed.
            Exception e = Assert.Throws<Exception>(() => TestImplementation.Main(new string[0]));
            Assert.Equal("Arguments Must Be: [property file name]", e.Message);

            int port = KafkaBroker.Start(0);
            // The program runs as a separate dotnet process with the settings file as its one
            // argument and must exit within 60 seconds.
            Process program = Process.Start("dotnet", new[] { typeof(TestImplementation).Assembly.Location, Settings(port, "001") });
            Assert.True(program.WaitForExit(60000));

            // Exactly one message must be on topic "001", and its key and fields are the sample
            // invoice's.
            ConsumeResult<string, string> message = Assert.Single(ReadTopic(port, "001"));
            Assert.Equal("fiscal_printer_document", message.Message.Key);
            JObject values = JObject.Parse(message.Message.Value);
            Assert.Equal("Jane Sample", (string)values["business_partner_name"]);
            Assert.Equal("V12345678", (string)values["business_partner_value"]);
            Assert.Equal(33.99, (double)values["amount"]);
        }

        [Fact]
        public void SettingsLoad()
        {
            // No broker is started because nothing connects; "a b" must split on the space into
            // two queue names, and host and port join as "localhost:1234".
            BaseConfigValues values = new ConfigLoader<BaseConfigValues>(Settings(1234, "a b")).GetConfigValues();
            Assert.Equal("localhost", values.GetServerHost());
            Assert.Equal(1234, values.GetServerPort());
            Assert.Equal("localhost:1234", values.GetServerHostAndPort());
            Assert.Equal(10000, values.GetServerTimeout());
            Assert.Equal("tests", values.client_name);
            Assert.Equal(new[] { "a", "b" }, values.GetServerQueueNames());
            Assert.Throws<FileNotFoundException>(() => new ConfigLoader<BaseConfigValues>("missing.yaml"));
        }

        [Fact]
        public void SendFallsBackToQueueNameAndDropsKeylessDocuments()
        {
            int port = KafkaBroker.Start(0);
            // Both documents have a null topic, so the test expects the sender to use "queue", the
            // first of the two configured names.
            KafkaSender sender = new KafkaSender(new ConfigLoader<BaseConfigValues>(Settings(port, "queue other")).GetConfigValues());
            // A document with no key is expected never to arrive, which Assert.Single below
            // checks.
            sender.Send(new Document(null, null));
            sender.Send(new Document(null, "invoice"));
            // Flushing first makes sure the message has reached the broker before ReadTopic looks
            // for it.
            sender.Flush(TimeSpan.FromSeconds(10));

            Assert.Equal("invoice", Assert.Single(ReadTopic(port, "queue")).Message.Key);
        }

        [Fact]
        public async Task CreateTopic()
        {
            int port = KafkaBroker.Start(0);
            BaseConfigValues values = new ConfigLoader<BaseConfigValues>(Settings(port, "new")).GetConfigValues();
            await new KafkaSender(values).CreateTopic("new", 2, 1);

            using (IAdminClient admin = new AdminClientBuilder(new AdminClientConfig { BootstrapServers = "localhost:" + port }).Build())
            {
                Assert.Equal(2, admin.GetMetadata("new", TimeSpan.FromSeconds(10)).Topics[0].Partitions.Count);
            }
            // The second create of the same topic is expected to report "Topic already exists" on
            // the console; the finally block restores Console.Out even if the call throws, so
            // later tests are not left writing into this StringWriter.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                await new KafkaSender(values).CreateTopic("new", 2, 1);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Topic already exists", output.ToString());
        }

        [Fact]
        public async Task ConsumerServiceHandsOnKeyedMessagesUntilStopped()
        {
            int port = KafkaBroker.Start(0);
            BaseConfigValues values = new ConfigLoader<BaseConfigValues>(Settings(port, "c1 c2")).GetConfigValues();
            KafkaSender sender = new KafkaSender(values);
            await sender.CreateTopic("c1", 1, 1);
            await sender.CreateTopic("c2", 1, 1);
            // A plain producer sends a message with no key; the assertion on Keys expects the
            // service to skip it before GetWrapper.
            using (IProducer<string, string> producer = new ProducerBuilder<string, string>(new ProducerConfig { BootstrapServers = "localhost:" + port }).Build())
            {
                producer.Produce("c1", new Message<string, string> { Value = "{}" });
                producer.Flush(TimeSpan.FromSeconds(10));
            }
            // "unsupported" gets a null wrapper and "throws" fails in ProcessDocument, so only k1
            // and k2 should count as processed.
            sender.Send(new Document("c1", "unsupported"));
            sender.Send(new Document("c1", "throws"));
            sender.Send(new Document("c1", "k1"));
            sender.Send(new Document("c2", "k2"));
            sender.Flush(TimeSpan.FromSeconds(10));

            Consumer consumer = new Consumer();
            KafkaConsumerService service = new KafkaConsumerService(values, consumer);
            // Start runs on its own thread so the test can poll and then call Stop, and the Join
            // proves that Stop ends it within 10 seconds.
            Thread thread = new Thread(service.Start);
            thread.Start();
            // Polls every 100 ms, up to 600 times (60 seconds), until two keys are processed.
            for (int i = 0; i < 600 && consumer.Processed.Count < 2; i++)
            {
                Thread.Sleep(100);
            }
            service.Stop();
            Assert.True(thread.Join(10000));
            // The keys are sorted because c1 and c2 may be consumed in either order.
            Assert.Equal(new[] { "k1", "k2" }, consumer.Processed.OrderBy(key => key));
            Assert.DoesNotContain(null, consumer.Keys);
        }

        /**
        * Settings file for a broker on localhost:port
        */
        static string Settings(int port, string queueName)
        {
            string file = Path.GetTempFileName();
            // The queue name is quoted so that a name with spaces stays one value.
            File.WriteAllText(file, "client_name: tests\nserver:\n  host: localhost\n  port: " + port
                + "\n  queue_name: \"" + queueName + "\"\n  reconnect: true\n  timeout: 10000\n");
            return file;
        }

        /**
        * Every message of a topic, from its beginning
        */
        static List<ConsumeResult<string, string>> ReadTopic(int port, string topic)
        {
            ConsumerConfig config = new ConsumerConfig
            {
                BootstrapServers = "localhost:" + port,
                GroupId = Guid.NewGuid().ToString(),
                AutoOffsetReset = AutoOffsetReset.Earliest
            };
            List<ConsumeResult<string, string>> messages = new List<ConsumeResult<string, string>>();
            using (IConsumer<string, string> consumer = new ConsumerBuilder<string, string>(config).Build())
            {
                consumer.Subscribe(topic);
                // The first wait is long enough for the consumer to join and be assigned; after
                // that, 2 seconds with no message ends the read.
                ConsumeResult<string, string> message = consumer.Consume(TimeSpan.FromSeconds(20));
                while (message != null)
                {
                    messages.Add(message);
                    message = consumer.Consume(TimeSpan.FromSeconds(2));
                }
            }
            return messages;
        }

        /**
        * A document to send, and as received
        */
        class Document : ISenderWrapper, IReceiverWrapper
        {
            string _topic;

            string _key;

            public Document(string topic, string key)
            {
                _topic = topic;
                _key = key;
            }

            public string GetTopicName()
            {
                return _topic;
            }

            public string GetDocumentKey()
            {
                return _key;
            }

            /// <summary>
            /// Type, name and uuid are left null, and the values are a fixed amount of 1, since the
            /// tests check only topic and key.
            /// </summary>
            public string GetDocumentType()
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

            public Dictionary<string, object> GetValues()
            {
                return new Dictionary<string, object> { { "amount", 1 } };
            }
        }

        /**
        * Wraps every key but "unsupported", and fails to process "throws"
        */
        class Consumer : IConsumer
        {
            /// <summary>
            /// Every key given to GetWrapper, including null, so the test can confirm keyless
            /// messages never get this far.
            /// </summary>
            public List<string> Keys = new List<string>();

            /// <summary>
            /// Keys whose processing finished without throwing.
            /// </summary>
            public List<string> Processed = new List<string>();

            public IReceiverWrapper GetWrapper(string key, byte[] value)
            {
                Keys.Add(key);
                return key == "unsupported" ? null : new Document(null, key);
            }

            public void ProcessDocument(IReceiverWrapper document)
            {
                // With ?., a null wrapper does not throw here; it adds a null key to Processed
                // instead.
                if (document?.GetDocumentKey() == "throws")
                    throw new Exception("throws");
                Processed.Add(document?.GetDocumentKey());
            }
        }
    }
}
