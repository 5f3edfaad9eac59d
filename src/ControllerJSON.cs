/*
 * Serves tile requests as one JSON line per TCP connection. ControllerJSON's thread accepts
 * clients on Program.port and passes each to a ClientController. On its own thread, that
 * controller reads a Tiles object, lets MetaReader.fillTiles load data for every tile and layer,
 * writes the filled object back as JSON and closes the socket.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
namespace tileserver
{
    public class ControllerJSON
    {
        private Thread thread;
        private MetaReader metaReader = new MetaReader();
        public ControllerJSON()
        {
            thread = new Thread(new ThreadStart(work));
            thread.Start();
        }
        public void work()
        {
            Console.WriteLine(Program.folder);
            Console.WriteLine(Program.cache);
            Console.WriteLine(Program.fileExtension);
            Console.WriteLine(Program.port);
            TcpListener serverSocket = new TcpListener(IPAddress.Any, Program.port);
            TcpClient clientSocket = null;
            // If accepting throws, the listener is stopped and the outer loop starts it again, so
            // the server keeps accepting after an error.
            while (true)
            {
                serverSocket.Start();
                try
                {
                    while (true)
                    {
                        clientSocket = serverSocket.AcceptTcpClient();
                        // No reference is kept; the thread started by the constructor goes on
                        // serving the client.
                        new ClientController(clientSocket, metaReader);
                    }
                }
                catch (Exception e)
                { }
                try
                {
                    serverSocket.Stop();
                }
                catch (Exception e)
                { }
            }
        }
    }
    class ClientController
    {
        private TcpClient clientSocket;
        private MetaReader metaReader;
        private Thread thread;
        private StreamReader streamReader;
        private StreamWriter streamWriter;
        public ClientController(TcpClient clientSocket, MetaReader metaReader)
        {
            this.metaReader = metaReader;
            this.clientSocket = clientSocket;
            // With 2000 ms timeouts, a client that sends no line or stops reading fails the read
            // or write, and the catch then closes the socket.
            this.clientSocket.ReceiveTimeout = 2000;
            this.clientSocket.SendTimeout = 2000;
            streamReader = new StreamReader(clientSocket.GetStream(), Encoding.GetEncoding("Windows-1252"), true);
            streamWriter = new StreamWriter(clientSocket.GetStream());
            thread = new Thread(new ThreadStart(work));
            thread.Start();
        }
        private void work()
        {
            try
            {
                // Only the first line is read, so a request must be one line of JSON.
                String data = streamReader.ReadLine();
                Tiles tiles = JsonConvert.DeserializeObject<Tiles>(data);
                MetaReader.fillTiles(Program.folder, tiles);
                // jsonans already ends in "\n" and WriteLine adds a line terminator, so the reply
                // is followed by an empty line.
                String jsonans = JsonConvert.SerializeObject(tiles, Formatting.None) + "\n";
                streamWriter.WriteLine(jsonans);
                streamWriter.Flush();
            }
            catch (Exception exp)
            { }
            try
            {
                clientSocket.Close();
            }
            catch (Exception e)
            { }
        }
    }
}
