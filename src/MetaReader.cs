/*
 * Reads tile images out of metatile files on disk. fillTiles starts one TileReader thread per
 * requested tile and waits for all of them. Each thread reads its tile for every layer: getTile
 * derives the metatile path and the tile's index within it, and getData cuts the bytes out using
 * the offset and size stored at that index. Missing files and bad indices give empty arrays
 * instead of exceptions.
 */
using System;
using System.Net; 
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace tileserver
{
    class MetaReader
    {
        /// <summary>
        /// Construction starts work on a new thread, and join blocks until that run ends. The
        /// readers share one Tiles object, each with its own Tile.
        /// </summary>
        private class TileReader
        {
            string path;
            Tiles tiles;
            Tile tile;
            private Thread thread;
            public TileReader(string path, Tiles tiles, Tile tile)
            {
                this.path = path;
                this.tiles = tiles;
                this.tile = tile;
                thread = new Thread(new ThreadStart(work));
                thread.Start();
             }
            public void join()
            {
                thread.Join();
            }
            /// <summary>
            /// Starts work again on a new thread for another tile, replacing the thread that join
            /// waits on.
            /// </summary>
            public void getTiles(Tiles tiles, Tile tile)
            {
                this.tiles = tiles;
                this.tile = tile;
                thread = new Thread(new ThreadStart(work));
                thread.Start();
            }
            private void work()
            {
                List<Byte[]> ldata = new List<byte[]>();
                // Collects one array per layer in Layers order, empty where the layer has no tile,
                // and hands them to ImageFactory.merge.
                for (int i = 0; i < tiles.Layers.Length; i++)
                {
                    byte[] data = MetaReader.getTile(path,tiles.Layers[i], tiles.Zoom, tile.X, tile.Y);
                    ldata.Add(data);
                }
                ImageFactory.merge(tiles, tile, ldata);
            }
        }
        /// <summary>
        /// Every reader is started before any is joined, so tiles load in parallel and the method
        /// returns only after every run has ended. An empty ListTiles returns at once.
        /// </summary>
        public static void fillTiles(string path, Tiles tiles)
        {
            List<TileReader> trs = new List<TileReader>();
            for (int i = 0; i < tiles.ListTiles.Length; i++)
            {
                TileReader tr = new TileReader(path, tiles, tiles.ListTiles[i]);
                trs.Add(tr);
            }
            for (int i = 0; i < trs.Count; i++)
            {
                TileReader tr = trs.ElementAt(i);
                tr.join();
            }
        }

        private static byte[] getTile( string path, string layer, int zoom, int tilex, int tiley)
        {
            // Each index is split into four-bit groups from bits 16–19, 12–15, 8–11 and 4–7, then
            // bit 3 and bits 0–2; higher bits are not used. X and Y groups pair into directory and
            // file names, and the low bits give the index. Example: tilex 300, tiley 5 give
            // 0/0/16/32/128 and index 4·8+5 = 37.
            int r10tilex = (tilex & 0xf0000) >> 16;
            int r8tilex = (tilex & 0xf000) >> 12;
            int r6tilex = (tilex & 0xf00) >> 8;
            int r4tilex = (tilex & 0xf0) >> 4;
            int r2tilex = (tilex & 0x8) >> 3;
            int r1tilex = tilex & 0x7;

            int r10tiley = (tiley & 0xf0000) >> 16;
            int r8tiley = (tiley & 0xf000) >> 12;
            int r6tiley = (tiley & 0xf00) >> 8;
            int r4tiley = (tiley & 0xf0) >> 4;
            int r2tiley = (tiley & 0x8) >> 3;
            int r1tiley = tiley & 0x7;

            int r8x = r10tilex * 16 + r10tiley;
            int r4x = r8tilex * 16 + r8tiley;
            int r2x = r6tilex * 16 + r6tiley;
            int r1x = r4tilex * 16 + r4tiley;
            int core1x = (r2tilex * 16 + r2tiley) * 8;
            int dm8i = (r1tilex * 8) + r1tiley;
            try
            {
                // Program.fileExtension is ".meta" unless -extension changes it.
                String metaname = path + "/" + layer +  "/" + zoom + "/" + r8x + "/" + r4x + "/" + r2x + "/" + r1x + "/" + core1x + Program.fileExtension;
                return getTileFromMeta(metaname, layer, zoom,  dm8i);
            }
            catch (Exception exp)
            {
                
            }
            return new byte[0];
        }
        /// <summary>
        /// Reads the whole file into memory, then extracts entry indice. If opening fails the
        /// buffer stays empty and getData returns an empty array. The later Close calls cover a
        /// failure after opening; errors for a null or already-closed stream are ignored.
        /// </summary>
        private static byte[] getTileFromMeta(String fileName, String layer, int zoom, int indice)
        {
            byte[] buffer = new byte[0];
            FileStream filestream = null;
            BufferedStream bufferedstream = null;
            try
            {
                filestream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                bufferedstream = new BufferedStream(filestream);
                int size = (int)filestream.Length;
                buffer = new byte[size];
                bufferedstream.Read(buffer, 0, size);
                bufferedstream.Close();
                filestream.Close();
            }
            catch (Exception exp)
            {
            }
            try
            {
                bufferedstream.Close();
            }
            catch(Exception exp)
            { }
            try
            {
                filestream.Close();
            }
            catch (Exception exp)
            { }
            return getData(buffer, indice);
        }
        private static byte[] getData(byte[] data, int indice)
        {
            try
            {
                // Entries start at byte 20, 8 bytes each: a little-endian offset, then a size.
                // Entry 37 is read at 316 and 320. Any out-of-range offset or size makes the
                // method return an empty array.
                int pos = 0;
                pos += 20 ;
                pos += indice * 8;
                int offset = readInt(data, pos);
                pos += 4;
                int size = readInt(data, pos);
                byte[] ret = new byte[size];
                System.Array.Copy(data, offset, ret, 0, size);
                return ret;
            }
            catch (Exception exp)
            {
            }
            return new byte[0];
        }

        /// <summary>
        /// Fetches url with default credentials and returns what one Read call delivered, at most
        /// 65536 bytes; a non-OK status or an error gives an empty array.
        /// </summary>
        private byte[] getTileWMS(string url, int zoom, int tilex, int tiley)
        {
            byte[] data = new byte[65536];
            byte[] data2=new byte[0];
            Stream stream = null;
            try
            {
                
                    WebRequest request = WebRequest.Create(url);
                    request.Credentials = CredentialCache.DefaultCredentials;
                    WebResponse response = request.GetResponse();
                    if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                    {
                        stream = response.GetResponseStream();
                        int size = stream.Read(data, 0, data.Length);
                        data2 = new byte[size];
                        System.Array.Copy(data, data2, size);
                    }
                    response.Close();
                }
                catch (Exception exp)
                {
                }
            try
            {
                stream.Close();
            }
            catch (Exception e)
            {

            }
                return data2;
        }
        /// <summary>
        /// Copies longitud bytes starting at apuntador and decodes them as UTF-8.
        /// </summary>
        private static string readString(byte[] datos, int apuntador, int longitud)
        {
            byte[] bytes = new byte[longitud];
            System.Array.Copy(datos, apuntador, bytes, 0, longitud);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        /// <summary>
        /// Reads a little-endian value: bytes 01 02 00 00 give 1 + 2·256 = 513. A fourth byte above
        /// 0x7F gives a negative result.
        /// </summary>
        private static int readInt(byte[] datos, int apuntador)
        {
            int p1 = datos[apuntador++] & 0xff;
            int p2 = (datos[apuntador++] & 0xff) << 8;
            int p3 = (datos[apuntador++] & 0xff) << 16;
            int p4 = (datos[apuntador++] & 0xff) << 24;
            return p1 + p2 + p3 + p4;
        }



        
    }
}
