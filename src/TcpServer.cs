using System;
using System.Net;
using System.Net.Sockets;

namespace BoschIndego2fhem
{
    /// <summary>
    /// Kleiner TCP Server, der Befehle von FHEM (SETMOW, SETPAUSE, SETRETURN) empfängt
    /// </summary>
    class TcpServer
    {
        public delegate void ReceiveCommandDelegate(string command);

        /// <summary>
        /// Each text that a client sends, ASCII decoded and exactly as received.
        /// </summary>
        public event ReceiveCommandDelegate ReceiveCommand;

        private TcpListener m_listener;

        public TcpServer(string ipAddress, int port)
        {
            m_listener = new TcpListener(IPAddress.Parse(ipAddress), port);
        }

        /// <summary>
        /// Starts listening and returns at once; clients are served in the background.
        /// </summary>
        public void Start()
        {
            m_listener.Start();
            System.Threading.Thread thread = new System.Threading.Thread(AcceptClients);
            thread.IsBackground = true;
            thread.Start();
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient client = m_listener.AcceptTcpClient();
                System.Threading.Tasks.Task.Run(() => ServeClient(client));
            }
        }

        private void ServeClient(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte[] buffer = new byte[1024];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ReceiveCommandDelegate handler = ReceiveCommand;
                        if (handler != null)
                            handler(System.Text.Encoding.ASCII.GetString(buffer, 0, count));
                    }
                }
            }
            catch (Exception ex)
            {
                // Ein abgebrochener Client beendet den Server nicht
                Console.WriteLine("Error tcp receive: " + ex.Message);
            }
        }
    }
}
