/*
 * Helpers for the tests that create temp folders, write metatiles, start and stop the server
 * process, and talk to it over a raw socket or HTTP. Start finds a free loopback port, launches
 * the server under mono from the main build output, and polls until the port accepts connections;
 * Stop kills the process if it is still running. WaitFor is the shared polling loop for both
 * server startup and the X window checks. Png, Image and Pixel build tiles and read back ARGB
 * values, so assertions compare plain integers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace tileserver.Tests
{
    // Starts the built tileserver.exe as a user would, on loopback, and writes the metatiles it reads.
    static class Server
    {
        /// <summary>
        /// Maps the test build directory onto the main one, so .../tests/bin/Debug/ becomes
        /// .../bin/Debug/, where tileserver.exe and any preloaded library are looked up.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), "bin");
        /// <summary>
        /// Query prefix shared by the WMS tests; its trailing &amp; lets callers append srs,
        /// layers, bbox and sizes.
        /// </summary>
        public const string GetMap = "?request=GetMap&service=WMS&version=1.1.1&format=image/png&";

        public static string NewFolder()
        {
            // A GUID name keeps the folders of different tests apart; they are left in the temp
            // directory afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "tileserver-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static Process Start(string folder, string options, out int port, string preload = null)
        {
            // Binding to port 0 makes the OS choose a free port, which is read and then released
            // so the server can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            ProcessStartInfo info = new ProcessStartInfo("mono", "tileserver.exe -folder " + folder + " -port " + port + " " + options);
            info.WorkingDirectory = Bin;
            info.UseShellExecute = false;
            if (preload != null)
                info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Bin, preload);
            Process process = Process.Start(info);
            // An out parameter cannot be captured by a lambda, so its value is copied first.
            // WaitFor's result is ignored, and the process is returned even if the port never
            // opened within about ten seconds.
            int p = port;
            WaitFor(() => Listening(p));
            return process;
        }

        public static void Stop(Process process)
        {
            // Also handles a process that already exited on its own, as the server does at the end
            // of the tray test.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }

        public static bool Listening(int port)
        {
            try
            {
                // A successful connect counts as listening, and the connection is closed at once.
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // 100 tries 100 ms apart give roughly a ten-second limit. The condition is checked
            // before the first sleep.
            for (int i = 0; i < 100; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public static string Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe. Stderr is not captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static string Ask(int port, string line)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                // The writer is left undisposed because disposing it would close the network
                // stream before the reply is read. The answer is expected as a single line.
                StreamWriter writer = new StreamWriter(client.GetStream());
                writer.WriteLine(line);
                writer.Flush();
                return new StreamReader(client.GetStream()).ReadLine();
            }
        }

        public static byte[] Get(int port, string pathAndQuery, out int status)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + pathAndQuery);
            // Without a proxy, loopback requests go straight to the server.
            request.Proxy = null;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // Statuses such as 400 and 501 throw WebException, whose Response still carries
                // the status and body the tests check.
                response = (HttpWebResponse)e.Response;
            }
            status = (int)response.StatusCode;
            using (MemoryStream data = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(data);
                response.Close();
                return data.ToArray();
            }
        }

        // a tile of one colour, with an optional rectangle of another
        public static byte[] Png(int size, Color color, Rectangle mark = default(Rectangle), Color markColor = default(Color))
        {
            using (Bitmap bitmap = new Bitmap(size, size))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (MemoryStream data = new MemoryStream())
            {
                // With the defaults the mark is an empty rectangle, so only the fill colour
                // remains.
                g.Clear(color);
                g.FillRectangle(new SolidBrush(markColor), mark);
                bitmap.Save(data, ImageFormat.Png);
                return data.ToArray();
            }
        }

        public static Bitmap Image(byte[] png)
        {
            // The MemoryStream is not disposed, since a Bitmap needs its source stream for its
            // whole life.
            return new Bitmap(new MemoryStream(png));
        }

        public static int Pixel(byte[] png, int x, int y)
        {
            // ToArgb makes named colours and decoded pixels compare equal as integers, which
            // Color's own equality would not do.
            using (Bitmap image = Image(png))
                return image.GetPixel(x, y).ToArgb();
        }

        // one mod_tile metatile holding the given tiles, which all lie in the same 8x8 block, after padding bytes
        public static void WriteMeta(string folder, string layer, int zoom, Dictionary<Point, byte[]> tiles, int padding = 0)
        {
            // The block corner comes from the last key, rounded down to a multiple of 8, so
            // 525,343 gives 520,336.
            int x = 0, y = 0;
            foreach (Point tile in tiles.Keys)
            {
                x = tile.X & ~7;
                y = tile.Y & ~7;
            }
            int[] hash = new int[5];
            // Each of the five path parts takes four bits of x as its high nibble and four bits of
            // y as its low nibble, lowest bits first. For 520,336 (0x208, 0x150) that gives 128,
            // 5, 33, 0, 0, so the file is zoom/0/0/33/5/128.meta.
            for (int i = 0, hx = x, hy = y; i < 5; i++, hx >>= 4, hy >>= 4)
                hash[i] = ((hx & 15) << 4) | (hy & 15);
            string path = Path.Combine(folder, layer, zoom + "", hash[4] + "", hash[3] + "", hash[2] + "", hash[1] + "");
            Directory.CreateDirectory(path);
            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(path, hash[0] + ".meta"))))
            {
                writer.Write(Encoding.ASCII.GetBytes("META"));
                // The header holds the magic, a tile count of 64, then x, y and zoom, all
                // little-endian ints, 20 bytes in total.
                writer.Write(64);
                writer.Write(x);
                writer.Write(y);
                writer.Write(zoom);
                List<byte[]> data = new List<byte[]>();
                // Data starts after the header, the 64 offset and size pairs, and the padding.
                // With padding 1 << 24 the first tile sits at 532 + 16777216 = 16777748.
                int offset = 20 + 64 * 8 + padding;
                for (int entry = 0; entry < 64; entry++)
                {
                    byte[] png;
                    // Entries run column by column, so entry 8 is x+1,y and entry 9 is x+1,y+1.
                    // Tiles not given get size 0.
                    if (!tiles.TryGetValue(new Point(x + entry / 8, y + entry % 8), out png))
                        png = new byte[0];
                    writer.Write(offset);
                    writer.Write(png.Length);
                    offset += png.Length;
                    data.Add(png);
                }
                // Zero bytes fill the gap between the index and the data, so the stored offsets
                // point at the right bytes.
                writer.Write(new byte[padding]);
                foreach (byte[] png in data)
                    writer.Write(png);
            }
        }
    }
}
