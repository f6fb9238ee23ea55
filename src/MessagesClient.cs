/*
 * Runs the client's life cycle. It reads database settings from the arguments and claims an
 * instance flag in the ws table. It then fetches a WebSocket URL over HTTP and stores incoming
 * messages as rows of the maker table. The constructor does all the work and loops into new
 * sessions, so the process ends only through Environment.Exit. WebSocketClient calls back onOpen,
 * onMsg and onError from its event handlers. The flag acts as a lock: startup exits when estado is
 * already 1, and cleanDBExit sets it back to 0 when the socket closes and on quitws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;

namespace ws
{
    internal class MessagesClient
    {
        private string dbName;
        private string userDb;
        private string passDb;
        private DB db;
        private bool incomingMessages;
        private WebSocketClient wsClient;
        private string channelWebserver = "";
        private bool running = true;
        /// <summary>
        /// args[0] is the channel name. Optional args 1 to 3 override the database name, user and
        /// password defaults. The log folder and file are created before anything is logged.
        /// </summary>
        public MessagesClient(string[] args)
        {
            // With no arguments the process exits here, before args[0] is read.
            if (args.Length < 1)
            {
                messageExit("Parámetros Incorrectos channel dbName userDB passDB");
            }

            if (!Directory.Exists("C://temp"))
            {
                Directory.CreateDirectory("C://temp");
            }
            if (!File.Exists("C://temp/ws.log"))
            {
                File.Create("C://temp/ws.log").Close();
            }

            channelWebserver = args[0];
            dbName = "fss1";
            userDb = "root";
            passDb = "";

            if (args.Length >= 2)
            {
                dbName = args[1];
            }
            if (args.Length >= 3)
            {
                userDb = args[2];
            }

            if (args.Length >= 4)
            {
                passDb = args[3];
            }

            // Each pass creates a fresh DB object and runs a whole session. When a session ends,
            // the loop starts another.
            while (true)
            {
                connectDB();
                var task = runAsync();
                task.Wait();
                // runAsync sets running to false just before its task completes, so this loop ends
                // as soon as Wait returns.
                do
                {
                } while (running);
            }
        }

        public bool connectDB()
        {
            db = new DB("127.0.0.1", "3306", userDb, passDb, dbName);
            return true;
        }

        /// <summary>
        /// Contains no await, so it runs to completion on the caller's thread.
        /// </summary>
        public async Task runAsync()
        {
            // The first column of the first row is the instance flag. A null result exits with the
            // DB error, no rows exits, and a value of 1 means another instance is active, so this
            // one exits.
            List<List<string>> queryResult = db.query("SELECT estado from ws");

            if (queryResult == null)
            {
                messageExit(db.getLastError());
            }

            if (queryResult.Count <= 0)
            {
                messageExit("Tabla ws desactivada");
            }

            if (queryResult[0][0] == "1")
            {
                messageExit("Instancia ws activa");
            }

            // Claims the flag; an UPDATE yields an empty list on success, so only null means
            // failure.
            queryResult = db.query("UPDATE ws set estado =1");

            if (queryResult == null)
            {
                messageExit(db.getLastError());
            }

            string apiUrl = Environment.GetEnvironmentVariable("WS_API_URL") ?? "https://www.orders.example/api_be/?ws";
            string url = null;
            // Retries every 5 seconds until the endpoint answers; the whole response body is used
            // as the WebSocket URL.
            while (url == null)
            {
                url = Request.getString(apiUrl);
                if (url == null)
                {
                    Helper.wsLog("TimeOut " + apiUrl);
                    Console.WriteLine("Obteniendo la url nuevamente");
                    timeOut(5);
                }
            }

            Console.WriteLine("Url WebSocket: " + url);
            wsClient = new WebSocketClient();
            if (wsClient.connect(url, this))
            {
                // Holds this thread while the socket is alive; messages arrive through event
                // callbacks meanwhile.
                do
                {
                } while (wsClient.ws.IsAlive);
            }
            Helper.wsLog("Websocket Closed");
            cleanDBExit();
            running = false;
        }

        public void onError(WebSocketSharp.ErrorEventArgs errMsg)
        {
            Helper.wsLog("Error WS: " + errMsg.Message);
            Helper.wsLog("Error WS: " + errMsg);
        }

        /// <summary>
        /// Subscribes to the channel by sending a small JSON object as soon as the socket opens.
        /// </summary>
        public async void onOpen()
        {
            Helper.wsLog("WS Conectado");
            var msg = "{\"suscription\":\"" + channelWebserver + "\"}";
            await wsClient.sendStringAsync(msg);
        }

        public void onMsg(string message)
        {
            Helper.wsLog("Mensaje Recibido: " + message);

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(message);
            Console.ResetColor();
            // quitws resets the instance flag before exiting, so the next start is not refused.
            if (message == "quitws")
            {
                cleanDBExit();
                Helper.wsLog("Saliendo...");
                Environment.Exit(0);
            }

            // Status replies and empty messages are only echoed. Any other message becomes a maker
            // row with fixed comando and iduser values and the raw text as param, bound as a
            // parameter.
            if (message != "conectado" && message != "suscrito" && message.Length > 0)
            {
                var sql = "INSERT maker SET comando=@comando,iduser=@iduser, hora_ini=now(),param=@param";
                string[] nameField = { "@comando", "@iduser", "@param" };
                string[] dataField = { "msgweb", "00000001", message };
                List<List<string>> queryResult = db.query(sql, nameField, dataField);
                if (queryResult == null)
                {
                    messageExit(db.getLastError());
                }

                // Announced only for the first stored message.
                if (!incomingMessages)
                {
                    Console.WriteLine("Recibiendo Difusiones");
                    incomingMessages = true;
                }
            }
            else
            {
                Console.WriteLine(message + " canal " + channelWebserver);
            }
        }

        /// <summary>
        /// Logs the text and ends the process with exit code 0, even when reporting an error.
        /// </summary>
        public void messageExit(string error)
        {
            Helper.wsLog(error);
            running = false;
            closeApp();
        }

        public void closeApp()
        {
            Environment.Exit(0);
        }

        public void timeOut(int second)
        {
            Thread.Sleep(second * 1000);
        }

        public void cleanDBExit()
        {
            // Retries the reset with no limit until it succeeds, and creates a new DB object only
            // if db is null.
            List<List<string>> dbReturn = db.query("UPDATE ws set estado =0");
            while (dbReturn == null)
            {
                Helper.wsLog("UPDATE ws set estado =0 return NULL");
                if (db == null)
                {
                    connectDB();
                    Helper.wsLog("DB IS NULL");
                }
                dbReturn = db.query("UPDATE ws set estado =0");
            }
        }
    }
}
