// Stand-in for FHEM's telnet port: prints each line that it receives, on 127.0.0.1 only.
// Not FHEM: it runs none of the commands.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Stubs
{
    public class FhemStub
    {
        private readonly TcpListener m_listener;

        /// <summary>
        /// Every line received so far, in order.
        /// </summary>
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public FhemStub(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get
            {
                return ((IPEndPoint)m_listener.LocalEndpoint).Port;
            }
        }

        public void Start()
        {
            m_listener.Start();
            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                while (true)
                {
                    using (TcpClient client = m_listener.AcceptTcpClient())
                    using (StreamReader reader = new StreamReader(client.GetStream()))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Console.WriteLine("FHEM: " + line);
                            Lines.Enqueue(line);
                        }
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
