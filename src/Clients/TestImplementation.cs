/*
 * Loads a YAML config file named on the command line, sends one sample TestResponse document
 * through KafkaSender, then waits up to ten seconds for delivery before releasing the producer.
 */
using System;
using KafkaQueue.Config;
using KafkaQueue.Implementations;

namespace KafkaQueue.Clients
{
    public class TestImplementation
    {
        public static void Main(string[] args)
        {
            if (args == null)
            {
                throw new Exception("Arguments Not Found");
            }
            // Only args[0] is read, as the path of the property file.
            if (args.Length == 0)
            {
                throw new Exception("Arguments Must Be: [property file name]");
            }

            // Reading and parsing happen in the constructor, so a bad path or bad YAML fails here.
            ConfigLoader<BaseConfigValues> loader = new ConfigLoader<BaseConfigValues>(args[0]);
            KafkaSender producer = new KafkaSender(loader.GetConfigValues());

            ISenderWrapper wrapper = new TestResponse();
            producer.Send(wrapper);
            // Waits for the delivery report, so the process does not end before the message leaves.
            producer.Flush(TimeSpan.FromSeconds(10));
            producer.Dispose();
        }
    }
}
