/*
 * Pairs a request telegram with the network stream of its client.
 */
using System.Net.Sockets;

namespace KNX_Middleware
{
    public class Request
    {
        public RequestTelegram Telegram;
        public NetworkStream clientStream;


    }
}
