namespace KafkaQueue.Config
{
    /// <summary>
    /// Holds server settings: host, port, space-separated queue names, reconnect flag and timeout.
    /// </summary>
    public class Server
    {
        public string host { get; set; }

        public int port { get; set; }

        public string queue_name { get; set; }

        public bool reconnect { get; set; }

        public int timeout { get; set; }
    }
}
