/*
 * Reads a whole YAML file into memory and deserializes it into T once, in the constructor.
 * GetConfigValues then returns that same instance on every call.
 */
using System.IO;
using System.Text;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace KafkaQueue.Config
{
    public class ConfigLoader<T>
    {
        private T _configValues;

        public ConfigLoader(string fileName)
        {
            StringBuilder configYaml = new StringBuilder();
            using (StreamReader reader = new StreamReader(fileName))
            {
                // Reads one character at a time until Peek reports end of stream.
                while (reader.Peek() >= 0)
                {
                    configYaml.Append((char)reader.Read());
                }
            }
            // The underscored convention matches YAML keys such as client_name and queue_name to
            // properties.
            var deserializer = new DeserializerBuilder().WithNamingConvention(UnderscoredNamingConvention.Instance).Build();
            _configValues = deserializer.Deserialize<T>(configYaml.ToString());
        }

        public T GetConfigValues()
        {
            return _configValues;
        }

    }
}
