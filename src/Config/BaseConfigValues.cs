/*
 * Holds the deserialized top-level config and derives connection values from its server section.
 * Every getter goes through GetServer, so a config without a server section throws
 * NullReferenceException on access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KafkaQueue.Config
{
    public class BaseConfigValues
    {
        public Server server { get; set; }

        public string client_name { get; set; }

        public Server GetServer()
        {
            return server;
        }

        public string GetServerHost()
        {
            return GetServer().host;
        }

        public string GetServerQueueName()
        {
            return GetServer().queue_name;
        }

        public List<string> GetServerQueueNames()
        {
            // Splits on single spaces, so "a  b" yields "a", an empty string and "b".
            return GetServer().queue_name.Split(new Char[] { ' ' }).ToList<string>();
        }

        public string GetServerHostAndPort()
        {
            // For example, host "localhost" and port 9092 give "localhost:9092".
            return GetServer().host + ":" + GetServer().port;
        }

        public int GetServerPort()
        {
            return GetServer().port;
        }

        public int GetServerTimeout()
        {
            return GetServer().timeout;
        }
    }
}
