namespace KafkaQueue.Config
{
    /// <summary>
    /// Holds a device's name, port name, folder and model.
    /// </summary>
    public class Device
    {
        public string name { get; set; }

        public string port_name { get; set; }

        public string folder { get; set; }

        public string model { get; set; }
    }
}
