/*
 * Finds peers on the local network over UDP port 10000. StartSender broadcasts this host's name,
 * version and HTTP port as JSON every five seconds. StartListener receives such packets on a
 * background worker, takes the sender's IP from the packet source, and adds new peers to
 * AvailableClients or refreshes known ones. The check timer started by StartListener counts each
 * entry down and drops it after about fifteen seconds without a packet. The listener and the check
 * timer share AvailableClients and lock on it.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using Newtonsoft.Json;
using System.Threading;
using System.ComponentModel;
using lernverlauf.core.Backend.Data;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;

namespace lernverlauf.core.Backend.Util
{
    /// <summary>
    /// Provides interface names to send and recieve interface settings and data
    /// </summary>
    class BroadcastServices
    {
        private static int BroadcastPort
        {
            get
            {
                // Same fixed port for sending and listening.
                return 10000;
            }
        }
        /// <summary>
        /// The timers and the worker are kept in static properties, so references to them stay
        /// alive while they run.
        /// </summary>
        private static Timer SenderTimer { get; set; }
        private static BackgroundWorker ListenerThread { get; set; }

        public static List<BroadCastInformation> AvailableClients { get; set; }
        private static Timer CheckTimer { get; set; }

        public static void StartListener()
        {
            // The list must exist before the check timer starts, because the timer callback locks
            // on it; calling StartListener again replaces the list.
            AvailableClients = new List<BroadCastInformation>();
            StartClientCheckTimer();

            // Binding happens on the calling thread, so a failure to bind the port is thrown to
            // the caller and is not caught inside DoWork.
            var broadcastListener = new UdpClient(BroadcastPort);
            var broadcastEndpoint = new IPEndPoint(IPAddress.Any, BroadcastPort);

            ListenerThread = new BackgroundWorker();
            ListenerThread.WorkerSupportsCancellation = true;
            ListenerThread.DoWork += (a, b) =>
            {
                try
                {
                    // The loop only ends when an exception leaves it, for example a
                    // SocketException from Receive; the finally block then closes the socket.
                    while (true)
                    {
                        byte[] recieveBytes = broadcastListener.Receive(ref broadcastEndpoint);

                        BroadCastInformation clientInfo;
                        try
                        {
                            // Packets are decoded as ASCII JSON; malformed or null payloads are
                            // skipped without affecting the list.
                            clientInfo = JsonConvert.DeserializeObject<BroadCastInformation>(System.Text.Encoding.ASCII.GetString(recieveBytes, 0, recieveBytes.Length));
                        }
                        catch (JsonException)
                        {
                            continue;
                        }
                        if (clientInfo == null)
                        {
                            continue;
                        }
                        // The IP from the packet source overwrites any ClientIp sent in the
                        // payload, and the ticks are reset to 3.
                        clientInfo.ClientIp = broadcastEndpoint.Address.ToString();
                        clientInfo.ClientTicks = 3;

                        lock (AvailableClients)
                        {
                            // An unknown IP is added unless its ClientName equals this host's
                            // name, which keeps this host's own broadcasts out of the list; a
                            // known IP only has its ticks reset to 3.
                            if (AvailableClients.Find(x => x.ClientIp == clientInfo.ClientIp) == null && Dns.GetHostName() != clientInfo.ClientName)
                            {
                                AvailableClients.Add(clientInfo);
                            }
                            else if (AvailableClients.Find(x => x.ClientIp == clientInfo.ClientIp) != null)
                            {
                                AvailableClients.Find(x => x.ClientIp == clientInfo.ClientIp).ClientTicks = 3;
                            }
                        }

                    }
                }
                catch (SocketException exc)
                {
                    Console.WriteLine(exc);
                }
                finally
                {
                    broadcastListener.Close();
                    ListenerThread.CancelAsync();
                }
            };
            ListenerThread.RunWorkerAsync();
        }

        public static void StartSender()
        {
            // init message sender
            SenderTimer = new Timer((a) =>
            {
                try
                {
                    // Create UDP client
                    using Socket sendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                    // Send class name
                    IPEndPoint bcastEndpoint = new IPEndPoint(string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("interface.broadcastaddress")) ? IPAddress.Broadcast : IPAddress.Parse(ConfigurationServices.GetConfigSetting("interface.broadcastaddress")), BroadcastPort);
                    Byte[] sendBuf = System.Text.Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(new BroadCastInformation()
                    {
                        ClientName = Dns.GetHostName(),
                        ClientVersion = ConfigurationServices.Version,
                        ClientPort = WebserviceHost.HttpPort
                    }));
                    // The socket needs the Broadcast option before it can send to a broadcast
                    // address.
                    sendSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                    sendSocket.SendTo(sendBuf, bcastEndpoint);
                    sendSocket.Close();
                }
                catch(Exception e)
                {
                    LoggingServices.Log(e.Message + "\n" + e.StackTrace);
                }
            }, null, 5000, 5000);
        }

        public static void StartClientCheckTimer()
        {
            // Example: an entry added with 3 ticks falls to 2, 1 and then 0 over three runs of
            // this timer and is removed, unless a packet resets it to 3 in between.
            CheckTimer = new Timer((a) => {
                lock (AvailableClients)
                {
                    foreach (var client in AvailableClients)
                    {
                        client.ClientTicks -= 1;
                    }
                    AvailableClients.RemoveAll(x => x.ClientTicks == 0);
                }
            }, null, 5000, 5000);

        }
    }
}
