/*
 * Runs a blocking consume loop that subscribes to every topic listed in the config and hands each
 * keyed message to an IConsumer callback. Start runs Read on a new thread and joins it, so the
 * caller stays blocked until Stop clears the shared _continue flag from elsewhere. Read turns each
 * message key and raw bytes into a wrapper through GetWrapper, then passes that wrapper to
 * ProcessDocument. Errors are logged and the loop keeps going.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Confluent.Kafka;
using KafkaQueue.Config;
using KafkaQueue.Implementations;

namespace KafkaQueue.Clients
{
    public class KafkaConsumerService
    {
        /**
        * Consumer Stopping bool
        */
        bool _continue;

        /**
        * Config Values
        */
        BaseConfigValues _configValues;

        /**
        * Callback interface
        */
        IConsumer _callback;

        /**
        * Constructor
        */
        public KafkaConsumerService(BaseConfigValues configValues, IConsumer consumerCallback)
        {
            // Both arguments are checked here so that Read never dereferences a null config or
            // callback later.
            if (configValues == null)
                throw new Exception("Config Values Not Found");
            if (consumerCallback == null)
                throw new Exception("Consumer Not Found");
            _configValues = configValues;
            _callback = consumerCallback;
        }

        /**
        * Start service in a new thread
        */
        public void Start()
        {
            Thread thread = new Thread(new ThreadStart(this.Read));
            // The flag is set before the thread starts, so Read's loop sees true on its first
            // check.
            _continue = true;
            thread.Start();
            // Join blocks until Read returns, which only happens after Stop sets _continue to
            // false.
            thread.Join();
        }

        /**
        * Stop thread
        */
        public void Stop()
        {
            _continue = false;
        }

        /**
        * Read Queue
        */
        public void Read()
        {
            // Consumers sharing client_name form one group. Earliest makes a group with no
            // committed offset start from the oldest message. The server timeout is used as the
            // session timeout in milliseconds.
            ConsumerConfig config = new ConsumerConfig
            {
                BootstrapServers = _configValues.GetServerHostAndPort(),
                GroupId = _configValues.client_name,
                AutoOffsetReset = AutoOffsetReset.Earliest,
                SessionTimeoutMs = _configValues.GetServerTimeout()
            };
            using (var c = new ConsumerBuilder<string, byte[]>(config).Build())
            {
                foreach (String topic in _configValues.GetServerQueueNames())
                {
                    Console.WriteLine("Subscribed to: " + topic);
                }
                // Topics come from queue_name split on spaces, so "a b" subscribes to both a and
                // b.
                c.Subscribe(_configValues.GetServerQueueNames());
                while (_continue)
                {
                    try
                    {
                        // The 1 ms timeout returns null when no message is ready, and that case is
                        // skipped.
                        var cr = c.Consume(1);
                        if (cr != null)
                        {
                            // Messages without a key are dropped silently, because the key selects
                            // the wrapper type.
                            if (cr.Message.Key != null)
                            {
                                try
                                {
                                    // A null wrapper means the callback does not handle this key;
                                    // it is logged as unsupported.
                                    IReceiverWrapper document = _callback.GetWrapper(cr.Message.Key, cr.Message.Value);
                                    if (document != null)
                                    {
                                        _callback.ProcessDocument(document);
                                    }
                                    else
                                    {
                                        Console.WriteLine("Unsupported type: " + cr.Message.Key);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Callback failures are caught here so one bad message does
                                    // not end the loop.
                                    Console.WriteLine("Read: " + e);
                                }
                            }
                        }
                    }
                    catch (ConsumeException e)
                    {
                        Console.WriteLine("Error Consume Topic: " + e);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: " + e);
                    }
                    // Each pass sleeps 500 ms, so the loop reads at most about two messages per
                    // second.
                    Thread.Sleep(500);
                    Console.WriteLine("Waiting...");
                }
                // Close lets the consumer leave its group before the using block disposes it.
                c.Close();
            }
        }
    }
}
