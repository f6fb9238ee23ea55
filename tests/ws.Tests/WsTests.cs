/*
 * Drives ws.exe end to end. Each test starts the server with startServer and launches ws.exe
 * through start, which gathers stdout from every child into one shared buffer. It then posts to
 * channels over HTTP and checks the results both in that buffer and in the fss1 database, read
 * with the mysql client. The constructor resets the tables before each test and Dispose kills
 * every process the test started, so tests share only the database. Checks poll with waitFor
 * rather than sleeping a fixed time, because ws.exe reacts asynchronously.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ws.Tests
{
    // Runs the built ws.exe under Mono as its users do, against setup.sh's MariaDB
    // and the stand-in orders web server (stubs/WebServer), one test at a time.
    public class WsTests : IDisposable
    {
        /// <summary>
        /// The server also listens on port + 1 for its WebSocket endpoint, so both 18089 and 18090
        /// must be free.
        /// </summary>
        private const int port = 18089;
        private static readonly string apiUrl = "http://127.0.0.1:" + port + "/api_be/?ws";
        private static readonly HttpClient http = new HttpClient();
        private static readonly string root = findRoot(AppContext.BaseDirectory);
        private static readonly string wsExe = Path.Combine(root, "src/bin/Debug/net48/ws.exe");
        private readonly List<Process> processes = new List<Process>();
        private readonly StringBuilder output = new StringBuilder();

        public WsTests()
        {
            // Leaves ws with a single row holding '0' and maker empty, the state every test
            // assumes before ws.exe starts.
            sql("DELETE FROM ws; INSERT INTO ws VALUES ('0'); DELETE FROM maker");
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                // Kill(true) ends the whole process tree, so a server or ws.exe left running
                // cannot keep a port or a database row busy for the next test.
                process.Kill(true);
            }
        }

        [Fact]
        public async Task storesBroadcastsOfItsChannel()
        {
            startServer();
            var ws = subscribe("canal1");
            await post("canal2", "otro");
            await post("canal1", "pedido 1");
            await post("canal1", "pedido 2");
            // Three posts are made, but only the two to canal1 may be stored. ORDER BY param fixes
            // the row order, and mysql's batch mode prints tab-separated columns with one row per
            // line, matching the expected string.
            waitFor(() => sql("SELECT COUNT(*) FROM maker") == "2", "dos filas en maker");
            Assert.Equal("msgweb\t00000001\tpedido 1\nmsgweb\t00000001\tpedido 2", sql("SELECT comando, iduser, param FROM maker ORDER BY param"));
            // 70000 characters exceed what param holds, so ws.exe is expected to exit on the
            // database error and print it.
            await post("canal1", new string('x', 70000));
            Assert.True(ws.WaitForExit(20000), text());
            Assert.Contains("Data too long for column 'param'", text());
        }

        [Fact]
        public async Task quitwsStopsIt()
        {
            startServer();
            var ws = subscribe("canal1");
            await post("canal1", "quitws");
            Assert.True(ws.WaitForExit(20000), text());
            Assert.Equal(0, ws.ExitCode);
            // On quitws, estado must go back to '0' and the command itself must not be stored in
            // maker.
            Assert.Equal("0", sql("SELECT estado FROM ws"));
            Assert.Equal("", sql("SELECT * FROM maker"));
        }

        [Fact]
        public async Task reconnectsWhenTheServerComesBack()
        {
            var server = startServer();
            subscribe("canal1");
            (await http.DeleteAsync("http://127.0.0.1:" + port + "/api_be/?canal=canal1")).EnsureSuccessStatusCode();
            // A close from the server side must make ws.exe report it and subscribe again before
            // the server is killed.
            waitFor(() => Regex.IsMatch(text(), "(?s)Websocket Closed.*Mensaje Recibido: suscrito"), "suscripción tras el cierre");
            server.Kill(true);
            // With the server down, ws.exe must time out asking apiUrl. After the restart there
            // should be three subscriptions and three connections in all: at start, after the
            // close and after the restart.
            waitFor(() => text().Contains("TimeOut " + apiUrl), "TimeOut");
            startServer();
            waitFor(() => count("Mensaje Recibido: suscrito") >= 3, "tercera suscripción");
            await post("canal1", "pedido 3");
            waitFor(() => sql("SELECT param FROM maker") == "pedido 3", "pedido 3 en maker");
            Assert.Equal(3, count(": WS Conectado"));
        }

        [Fact]
        public void refusesToStart()
        {
            // With no arguments ws.exe prints its usage. The later runs cover an estado of '1',
            // which must stay unchanged, an empty ws table and a wrong password.
            Assert.Contains("Parámetros Incorrectos channel dbName userDB passDB", runToExit());
            sql("UPDATE ws SET estado = '1'");
            Assert.Contains("Instancia ws activa", runToExit("canal1", "fss1", "ws", "ws"));
            Assert.Equal("1", sql("SELECT estado FROM ws"));
            sql("DELETE FROM ws");
            Assert.Contains("Tabla ws desactivada", runToExit("canal1", "fss1", "ws", "ws"));
            Assert.Contains("Access denied for user 'ws'", runToExit("canal1", "fss1", "ws", "mala"));
        }

        private Process subscribe(string channel)
        {
            var ws = start("mono", wsExe, channel, "fss1", "ws", "ws");
            // Counts from the start of the shared buffer, so it holds only while no earlier
            // subscription has been printed in this test.
            waitFor(() => count("Mensaje Recibido: suscrito") == 1, "suscrito");
            Assert.Equal("1", sql("SELECT estado FROM ws"));
            return ws;
        }

        private string runToExit(params string[] args)
        {
            // Clearing first makes the returned text hold only this run's output.
            lock (output) output.Clear();
            var ws = start("mono", args.Prepend(wsExe).ToArray());
            Assert.True(ws.WaitForExit(20000), text());
            // The timed wait can return before redirected output has been fully read, while the
            // untimed call also waits for the output events to finish.
            ws.WaitForExit();
            return text();
        }

        private Process startServer()
        {
            var server = start("dotnet", Path.Combine(root, "stubs/WebServer/bin/Debug/net10.0/WebServer.dll"), port.ToString());
            // Polls until the GET for the WebSocket address succeeds, meaning the server is
            // listening. A refused connection counts as false instead of throwing.
            waitFor(() => http.GetAsync(apiUrl).ContinueWith(answer => answer.IsCompletedSuccessfully && answer.Result.IsSuccessStatusCode).Result, "servidor");
            return server;
        }

        private Process start(string program, params string[] args)
        {
            // Every child, the server included, gets WS_API_URL pointing at this test server.
            var info = new ProcessStartInfo(program, args) { RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() };
            info.Environment["WS_API_URL"] = apiUrl;
            var process = Process.Start(info)!;
            processes.Add(process);
            // Output events arrive on other threads, so every read and write of output takes its
            // lock. The null line at end of stream adds an empty line.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        private string text()
        {
            lock (output) return output.ToString();
        }

        private int count(string line)
        {
            return Regex.Matches(text(), Regex.Escape(line)).Count;
        }

        private void waitFor(Func<bool> condition, string what)
        {
            // Allows 40 seconds and checks every 200 ms. On timeout, the failure message carries
            // all output gathered so far.
            var limit = DateTime.Now.AddSeconds(40);
            while (!condition())
            {
                Assert.True(DateTime.Now < limit, "Sin " + what + ":\n" + text());
                Thread.Sleep(200);
            }
        }

        private static async Task post(string channel, string message)
        {
            var answer = await http.PostAsync("http://127.0.0.1:" + port + "/api_be/?canal=" + channel, new StringContent(message));
            answer.EnsureSuccessStatusCode();
        }

        private static string sql(string query)
        {
            // -N drops column names and -B gives tab-separated output, so the trimmed result is
            // just the values, for example "2" for a COUNT.
            var info = new ProcessStartInfo("mysql", new[] { "-h127.0.0.1", "-uws", "-pws", "-N", "-B", "fss1", "-e", query }) { RedirectStandardOutput = true };
            using var mysql = Process.Start(info)!;
            string result = mysql.StandardOutput.ReadToEnd();
            mysql.WaitForExit();
            return result.Trim();
        }

        private static string findRoot(string folder)
        {
            // The trailing slash is stripped first because GetDirectoryName of a path ending in
            // '/' returns that same folder, which would loop.
            return File.Exists(Path.Combine(folder, "ws.slnx")) ? folder : findRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);
        }
    }
}
