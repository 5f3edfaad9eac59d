/*
 * End-to-end tests that write mod_tile metatiles into a fresh folder, start the server process on
 * a free loopback port, and check the PNG tiles it returns. Each test pairs Server.Start with
 * Server.Stop in a finally block, so the process is killed even when an assertion fails. Requests
 * go either as one JSON line over a raw socket or as WMS GetMap URLs over HTTP. Pixels are read
 * back as ARGB integers and compared with the colours that were written. The tray test also drives
 * X windows through trayer, xwininfo and xdotool, so it needs a running display.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace tileserver.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Colour the server is expected to paint where no stored tile exists, as for tile 0,0 in
        /// the JSON test and tile 0,1 of the zoom 1 world map.
        /// </summary>
        static readonly int Background = Color.FromArgb(170, 211, 223).ToArgb();

        [Fact]
        public void JsonServiceMergesLayersOfEachTile()
        {
            string folder = Server.NewFolder();
            // Both base tiles round down to metatile 520,336, so one file at zoom 10 holds them.
            Server.WriteMeta(folder, "base", 10, new Dictionary<Point, byte[]> {
                { new Point(525, 343), Server.Png(256, Color.Red) },
                { new Point(524, 343), Server.Png(256, Color.Lime) } });
            // roads' tile lies past 16 MiB in its metatile; no -extension, so .meta
            Server.WriteMeta(folder, "roads", 10, new Dictionary<Point, byte[]> {
                { new Point(525, 343), Server.Png(256, Color.Transparent, new Rectangle(0, 0, 128, 256), Color.Blue) } }, 1 << 24);
            int port;
            Process server = Server.Start(folder, "", out port);
            try
            {
                // One JSON line asks for three tiles from both layers. The answer is read back as
                // one line, and its Data entries are expected in the order of ListTiles.
                string answer = Server.Ask(port, "{\"Width\":256,\"Height\":256,\"Zoom\":10,\"Layers\":[\"base\",\"roads\"]," +
                    "\"ListTiles\":[{\"X\":525,\"Y\":343},{\"X\":524,\"Y\":343},{\"X\":0,\"Y\":0}]}");
                MatchCollection data = Regex.Matches(answer, "\"Data\":\"([^\"]+)\"");
                Assert.Equal(3, data.Count);
                byte[] merged = System.Convert.FromBase64String(data[0].Groups[1].Value);
                // roads covers only the left half with blue, so 10,10 shows roads drawn over base,
                // while 255,255 shows base red through the transparent right half.
                Assert.Equal(Color.Blue.ToArgb(), Server.Pixel(merged, 10, 10));
                Assert.Equal(Color.Red.ToArgb(), Server.Pixel(merged, 255, 255));
                // 524,343 exists only in base, so merging leaves it lime.
                Assert.Equal(Color.Lime.ToArgb(), Server.Pixel(System.Convert.FromBase64String(data[1].Groups[1].Value), 0, 0));
                // 0,0 has no metatile in either layer and comes back as background.
                Assert.Equal(Background, Server.Pixel(System.Convert.FromBase64String(data[2].Groups[1].Value), 128, 128));
            }
            finally
            {
                Server.Stop(server);
            }
        }

        [Fact]
        public void WmsOsgeoPlacesEachTileFromTheBox()
        {
            string folder = Server.NewFolder();
            // Tiles go under a world subfolder, which the request selects by starting its path
            // with /world.
            Server.WriteMeta(Path.Combine(folder, "world"), "base", 3, new Dictionary<Point, byte[]> {
                { new Point(1, 2), Server.Png(256, Color.Red) },
                { new Point(2, 2), Server.Png(256, Color.Lime) } });
            int port, status;
            Process server = Server.Start(folder, "-wms -extension .meta", out port);
            try
            {
                // With srs=OSGEO the box has three numbers, which the expected pixels show are the
                // first tile's x and y and the zoom: the 512x256 map holds tile 1,2 on the left
                // and tile 2,2 on the right.
                byte[] map = Server.Get(port, "/world" + Server.GetMap + "srs=OSGEO&layers=base&bbox=1,2,3&width=512&height=256", out status);
                Assert.Equal(200, status);
                Assert.Equal(new Size(512, 256), Server.Image(map).Size);
                Assert.Equal(Color.Red.ToArgb(), Server.Pixel(map, 255, 255));
                Assert.Equal(Color.Lime.ToArgb(), Server.Pixel(map, 256, 0));
            }
            finally
            {
                Server.Stop(server);
            }
        }

        // with -tilesize 512 the box -170,0,-10,80 covers 300x200 pixels first at zoom 1, from pixel 28,115 on
        [Fact]
        public void WmsEpsg4326ChoosesZoomAndCropsWithTileSize()
        {
            string folder = Server.NewFolder();
            Server.WriteMeta(folder, "base", 1, new Dictionary<Point, byte[]> {
                { new Point(0, 0), Server.Png(512, Color.Red, new Rectangle(28, 115, 1, 1), Color.Black) },
                { new Point(1, 0), Server.Png(512, Color.Lime) },
                { new Point(1, 1), Server.Png(512, Color.Blue) } });
            int port, status;
            Process server = Server.Start(folder, "-wms -tilesize 512", out port);
            try
            {
                // At zoom 0 the box spans only about 228x199 pixels of a 512-pixel world, below
                // the 300x200 asked for, so zoom 1 is expected. Black at 0,0 and red at 1,1 show
                // that the crop starts exactly at the mark.
                byte[] map = Server.Get(port, "/" + Server.GetMap + "srs=EPSG:4326&layers=base&bbox=-170,0,-10,80&width=300&height=200", out status);
                Assert.Equal(new Size(300, 200), Server.Image(map).Size);
                Assert.Equal(Color.Black.ToArgb(), Server.Pixel(map, 0, 0));
                Assert.Equal(Color.Red.ToArgb(), Server.Pixel(map, 1, 1));
                // Here zoom=1 is given outright and the box spans the whole Mercator range, so
                // each 512-pixel tile fills one quarter of the 1024x1024 map: 768,256 lies in tile
                // 1,0, 768,768 in tile 1,1, and 256,768 in tile 0,1, which was never written.
                map = Server.Get(port, "/" + Server.GetMap + "srs=WGS84&layers=base&bbox=-180,-85,180,85&width=1024&height=1024&zoom=1", out status);
                Assert.Equal(Color.Lime.ToArgb(), Server.Pixel(map, 768, 256));
                Assert.Equal(Color.Blue.ToArgb(), Server.Pixel(map, 768, 768));
                Assert.Equal(Background, Server.Pixel(map, 256, 768));
            }
            finally
            {
                Server.Stop(server);
            }
        }

        [Fact]
        public void WmsErrorsComeAsPagesWithTheirCode()
        {
            int port, status;
            Process server = Server.Start(Server.NewFolder(), "-wms", out port);
            try
            {
                // Server.Get returns the body of error responses too, so the message text of each
                // failure can be checked along with its status.
                string page = Encoding.UTF8.GetString(Server.Get(port, "/?request=GetCapabilities", out status));
                Assert.Equal(400, status);
                Assert.Contains("Request not supported", page);
                page = Encoding.UTF8.GetString(Server.Get(port, "/" + Server.GetMap + "srs=EPSG:3857&layers=base&bbox=0,0,1,1&width=256&height=256", out status));
                Assert.Equal(501, status);
                Assert.Contains("SRS not supported", page);
                page = Encoding.UTF8.GetString(Server.Get(port, "/" + Server.GetMap + "srs=EPSG:4326&layers=base&bbox=10,10,10,10&width=256&height=256", out status));
                Assert.Equal(501, status);
                Assert.Contains("Bad coordinates with given size", page);
                // An OSGEO box with no width or height is expected to give 400 rather than 501.
                Server.Get(port, "/" + Server.GetMap + "srs=OSGEO&layers=base&bbox=0,0,1", out status);
                Assert.Equal(400, status);
            }
            finally
            {
                Server.Stop(server);
            }
        }

        [Fact]
        public void HideAndNameKeepServing()
        {
            int port;
            // The folder is empty, so the test checks only that a tile still comes back and the
            // process stays up. user32.dll is loaded into the mono process through LD_PRELOAD from
            // the build output.
            Process server = Server.Start(Server.NewFolder(), "-hide -name X", out port, "user32.dll");
            try
            {
                string answer = Server.Ask(port, "{\"Width\":256,\"Height\":256,\"Zoom\":1,\"Layers\":[\"base\"],\"ListTiles\":[{\"X\":0,\"Y\":0}]}");
                // iVBOR is how base64 of the PNG signature begins, so the Data field holds an
                // encoded PNG.
                Assert.Contains("\"Data\":\"iVBOR", answer);
                Assert.False(server.HasExited);
            }
            finally
            {
                Server.Stop(server);
            }
        }

        // the tray under Xvfb, docked in trayer at the top left
        [Fact]
        public void TrayShowsBalloonAndCloseAsks()
        {
            // trayer's system tray window (now and then trayer cannot open the display at once), then the icon docked in its panel
            Process trayer = null;
            // Up to three attempts are made, and another trayer is started only while the previous
            // one has exited.
            for (int i = 0; i < 3 && (trayer == null || trayer.HasExited); i++)
            {
                trayer = Process.Start(new ProcessStartInfo("trayer", "--edge top --align left") { UseShellExecute = false });
                // Each attempt waits until trayer either exits or shows its window in the X tree.
                Server.WaitFor(() => trayer.HasExited || Server.Run("xwininfo", "-root -tree").Contains("\"trayer\": ()"));
            }
            int port;
            Process server = Server.Start(Server.NewFolder(), "", out port);
            try
            {
                // The server's tray icon is expected as a 24x24 window at 0,0 in trayer's panel.
                // The mouse position 12,14 used below lies inside it.
                Assert.True(Server.WaitFor(() => Server.Run("xwininfo", "-tree -name panel").Contains("24x24+0+0")));
                // A double click on the icon is expected to open the balloon, which is found by
                // its title text in the window tree.
                Server.Run("xdotool", "mousemove 12 14 click --repeat 2 1");
                Assert.True(Server.WaitFor(() => Server.Run("xwininfo", "-root -tree").Contains("\"Provide gis tile service\"")));
                // Answering No must close the dialog and leave the server running.
                Close("Return");
                Assert.True(Server.WaitFor(() => Server.Run("xdotool", "search --name \"Are you sure?\"") == ""));
                Assert.False(server.HasExited);
                // Tab moves focus off the default No button, so Return picks the other button. The
                // server must then exit within ten seconds and free its port.
                Close("Tab Return");
                Assert.True(server.WaitForExit(10000));
                Assert.False(Server.Listening(port));
            }
            finally
            {
                Server.Stop(server);
                Server.Stop(trayer);
            }
        }

        // the menu's Close, then keys to the dialog: Return is No, its default button
        static void Close(string keys)
        {
            // A right click opens the icon's menu, and the pause gives it time to appear before
            // the click on the Close item at 70,26.
            Server.Run("xdotool", "mousemove 12 14 click 3");
            Thread.Sleep(500);
            Server.Run("xdotool", "mousemove 70 26 click 1");
            string dialog = "";
            // The lambda stores the window id found by xdotool, so the keys below go straight to
            // the dialog rather than to whatever has focus. The second pause lets the dialog take
            // input.
            Assert.True(Server.WaitFor(() => (dialog = Server.Run("xdotool", "search --name \"Are you sure?\"").Trim()) != ""));
            Thread.Sleep(500);
            Server.Run("xdotool", "key --window " + dialog + " " + keys);
        }
    }
}
