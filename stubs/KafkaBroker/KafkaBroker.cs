// Stand-in for a Kafka broker, for machines without one (runs and tests only). librdkafka's own
// mock cluster does the broker's work in memory; the front here passes every request on to it and
// answers CreateTopics itself, which the mock lacks, by creating the topics in the mock.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace KafkaQueue.Stubs
{
    public class KafkaBroker
    {
        [DllImport("librdkafka")]
        static extern IntPtr rd_kafka_conf_new();

        [DllImport("librdkafka")]
        static extern IntPtr rd_kafka_new(int type, IntPtr conf, StringBuilder errstr, UIntPtr errstrSize);

        [DllImport("librdkafka")]
        static extern IntPtr rd_kafka_mock_cluster_new(IntPtr rk, int brokerCount);

        [DllImport("librdkafka")]
        static extern IntPtr rd_kafka_mock_cluster_bootstraps(IntPtr cluster);

        [DllImport("librdkafka")]
        static extern void rd_kafka_mock_broker_set_host_port(IntPtr cluster, int brokerId, string host, int port);

        [DllImport("librdkafka")]
        static extern void rd_kafka_mock_set_controller_id(IntPtr cluster, int controllerId);

        [DllImport("librdkafka")]
        static extern int rd_kafka_mock_topic_create(IntPtr cluster, string topic, int partitions, int replication);

        /**
        * Mock cluster
        */
        IntPtr _cluster;

        /**
        * Port of the mock broker itself
        */
        int _mockPort;

        /**
        * Load librdkafka as Confluent.Kafka does: the package's librdkafka.so needs libsasl2.so.3,
        * and where that fails, centos8's build beside it
        */
        static KafkaBroker()
        {
            NativeLibrary.SetDllImportResolver(typeof(KafkaBroker).Assembly, (name, assembly, path) =>
            {
                string folder = Path.Combine(AppContext.BaseDirectory, "runtimes",
                    "linux-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(), "native");
                IntPtr handle;
                if (NativeLibrary.TryLoad(Path.Combine(folder, "librdkafka.so"), out handle))
                    return handle;
                return NativeLibrary.Load(Path.Combine(folder, "centos8-librdkafka.so"));
            });
        }

        /**
        * Port from args[0], else 9092
        */
        public static void Main(string[] args)
        {
            int port = Start(args.Length > 0 ? int.Parse(args[0]) : 9092);
            Console.WriteLine("Kafka broker stand-in on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /**
        * Start a one-broker mock cluster and its front on 127.0.0.1:port (0 = any free port)
        */
        public static int Start(int port)
        {
            StringBuilder error = new StringBuilder(512);
            IntPtr rk = rd_kafka_new(0, rd_kafka_conf_new(), error, (UIntPtr)error.Capacity);
            if (rk == IntPtr.Zero)
                throw new Exception("rd_kafka_new: " + error);
            KafkaBroker broker = new KafkaBroker();
            broker._cluster = rd_kafka_mock_cluster_new(rk, 1);
            string bootstraps = Marshal.PtrToStringUTF8(rd_kafka_mock_cluster_bootstraps(broker._cluster));
            broker._mockPort = int.Parse(bootstraps.Substring(bootstraps.LastIndexOf(':') + 1));

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            int frontPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Metadata then sends every client to the front, not to the mock's own port.
            rd_kafka_mock_broker_set_host_port(broker._cluster, 1, "127.0.0.1", frontPort);
            rd_kafka_mock_set_controller_id(broker._cluster, 1);
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run(() => broker.Serve(client));
                }
            });
            return frontPort;
        }

        /**
        * Start a background thread
        */
        static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        /**
        * Pass frames between one client and the mock
        */
        void Serve(TcpClient client)
        {
            TcpClient mock = new TcpClient("127.0.0.1", _mockPort);
            Stream toClient = client.GetStream();
            Stream toMock = mock.GetStream();
            HashSet<int> apiVersionsIds = new HashSet<int>();
            Run(() => Pass(mock, client, () =>
            {
                byte[] response = ReadFrame(toMock);
                int id = BinaryPrimitives.ReadInt32BigEndian(response);
                bool extend;
                lock (apiVersionsIds)
                    extend = apiVersionsIds.Remove(id);
                if (extend && BinaryPrimitives.ReadInt16BigEndian(response.AsSpan(4)) == 0)
                    response = AddCreateTopics(response);
                WriteFrame(toClient, response);
            }));
            Pass(client, mock, () =>
            {
                byte[] request = ReadFrame(toClient);
                short apiKey = BinaryPrimitives.ReadInt16BigEndian(request);
                short apiVersion = BinaryPrimitives.ReadInt16BigEndian(request.AsSpan(2));
                int id = BinaryPrimitives.ReadInt32BigEndian(request.AsSpan(4));
                if (apiKey == 18 && apiVersion <= 2)
                {
                    lock (apiVersionsIds)
                        apiVersionsIds.Add(id);
                }
                if (apiKey == 19)
                    WriteFrame(toClient, CreateTopics(request));
                else
                    WriteFrame(toMock, request);
            });
        }

        /**
        * Repeat one frame's work until either side closes, then close both
        */
        static void Pass(TcpClient from, TcpClient to, Action frame)
        {
            try
            {
                while (true)
                    frame();
            }
            catch (Exception)
            {
                // A closed connection ends the pair quietly.
            }
            from.Close();
            to.Close();
        }

        /**
        * ApiVersions answer with one more entry: CreateTopics (19), versions 0..0
        */
        static byte[] AddCreateTopics(byte[] response)
        {
            int count = BinaryPrimitives.ReadInt32BigEndian(response.AsSpan(6));
            int end = 10 + count * 6;
            byte[] extended = new byte[response.Length + 6];
            response.AsSpan(0, end).CopyTo(extended);
            BinaryPrimitives.WriteInt32BigEndian(extended.AsSpan(6), count + 1);
            BinaryPrimitives.WriteInt16BigEndian(extended.AsSpan(end), 19);
            response.AsSpan(end).CopyTo(extended.AsSpan(end + 6));
            return extended;
        }

        /**
        * Create each topic of a CreateTopics v0 request in the mock, and answer with its error code
        */
        byte[] CreateTopics(byte[] request)
        {
            int offset = 8;
            ReadString(request, ref offset);
            int topicCount = ReadInt32(request, ref offset);
            MemoryStream response = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(response);
            writer.Write(request, 4, 4);
            writer.Write(BinaryPrimitives.ReverseEndianness(topicCount));
            for (int i = 0; i < topicCount; i++)
            {
                string name = ReadString(request, ref offset);
                int partitions = ReadInt32(request, ref offset);
                short replication = BinaryPrimitives.ReadInt16BigEndian(request.AsSpan(offset));
                offset += 2;
                int assignments = ReadInt32(request, ref offset);
                for (int a = 0; a < assignments; a++)
                {
                    offset += 4;
                    offset += 4 * ReadInt32(request, ref offset);
                }
                int configs = ReadInt32(request, ref offset);
                for (int c = 0; c < configs * 2; c++)
                    ReadString(request, ref offset);
                short error = (short)rd_kafka_mock_topic_create(_cluster, name, partitions, replication);
                byte[] nameBytes = Encoding.UTF8.GetBytes(name);
                writer.Write(BinaryPrimitives.ReverseEndianness((short)nameBytes.Length));
                writer.Write(nameBytes);
                writer.Write(BinaryPrimitives.ReverseEndianness(error));
            }
            return response.ToArray();
        }

        /**
        * Read a big-endian int32
        */
        static int ReadInt32(byte[] data, ref int offset)
        {
            offset += 4;
            return BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset - 4));
        }

        /**
        * Read an int16-counted string; length -1 is null
        */
        static string ReadString(byte[] data, ref int offset)
        {
            short length = BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(offset));
            offset += 2 + Math.Max((int)length, 0);
            return length < 0 ? null : Encoding.UTF8.GetString(data, offset - length, length);
        }

        /**
        * Read one size-prefixed frame body
        */
        static byte[] ReadFrame(Stream stream)
        {
            byte[] size = new byte[4];
            stream.ReadExactly(size);
            byte[] body = new byte[BinaryPrimitives.ReadInt32BigEndian(size)];
            stream.ReadExactly(body);
            return body;
        }

        /**
        * Write one frame, size first; writes to a stream never interleave
        */
        static void WriteFrame(Stream stream, byte[] body)
        {
            byte[] frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            lock (stream)
                stream.Write(frame);
        }
    }
}
