/*
 * Opens a WebSocketSharp connection limited to TLS 1.2 and routes its message, open and error
 * events to the given MessagesClient. connect returns false instead of throwing when the
 * connection fails, and ws stays public so the caller can poll IsAlive.
 */
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using WebSocketSharp;

namespace ws
{
    internal class WebSocketClient
    {
        public WebSocket ws;

        public WebSocketClient()
        {
            Console.WriteLine("Websocket client start");
        }

        /// <summary>
        /// Handlers are attached before Connect, so the open event raised while connecting reaches
        /// onOpen.
        /// </summary>
        public bool connect(string url, MessagesClient msgClient)
        {
            Console.WriteLine("Connectando a " + url);
            ws = new WebSocket(url);

            ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            ws.OnMessage += (sender, e) =>
            {
                msgClient.onMsg(e.Data);
            };

            ws.OnOpen += (sender, e) =>
            {
                msgClient.onOpen();
            };

            ws.OnError += (sender, e) =>
            {
                msgClient.onError(e);
            };

            try
            {
                ws.Connect();
                Console.WriteLine("WS Conectado");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("WS Error connect " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends synchronously despite the Task signature and reports a failure as false rather
        /// than throwing.
        /// </summary>
        public async Task<bool> sendStringAsync(string data)
        {
            Console.WriteLine("Sending message");

            try
            {
                ws.Send(data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
