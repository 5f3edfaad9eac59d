using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Imaging;
namespace tileserver
{
    class ImageFactory
    {
        /// <summary>
        /// Fetches tiles x1..x2 by y1..y2 inclusive and renders them into one width by height PNG.
        /// For example, x1 = 10 and x2 = 12 give 3 columns.
        /// </summary>
        public static Byte[] getImageData(int x1, int y1, int x2, int y2, int zoom, String[] layers, int width, int height, string path)
        {
            int cols = (x2 - x1 + 1);
            int rows = (y2 - y1 + 1);
            Tiles tiles = new Tiles();
            tiles.Zoom = zoom;
            tiles.Width = Program.TILE_SIZE;
            tiles.Height = Program.TILE_SIZE;
            tiles.Layers = layers;
            tiles.ListTiles = new Tile[cols * rows];
            int index = 0;
            // Tiles are stored column-major, with x outer and y inner. merge walks the list with a
            // running index and must use the same order.
            for(int x=x1; x<=x2; x++)
            {
                for (int y = y1; y <= y2; y++)
                {
                    Tile t = new Tile();
                    t.X = x;
                    t.Y = y;
                    tiles.ListTiles[index] = t;
                    index++;
                }
            }
            // The request path sits between the data folder and the layer name.
            MetaReader.fillTiles(Program.folder + "/" + path + "/", tiles);
            return merge(tiles, width, height, cols, rows);
        }
        /// <summary>
        /// Draws tile i at (column * TILE_SIZE, row * TILE_SIZE), and anything past width or height
        /// is clipped. Every tile's Data must decode as an image, because one failure aborts the
        /// merge and is rethrown after cleanup.
        /// </summary>
        public static Byte[] merge(Tiles tiles, int width, int height, int cols, int rows)
        {
            byte[] result = new byte[0];
            Exception error = null;
            Bitmap targetBitmap = null;
            Graphics g = null;
            try
            {

                targetBitmap = new Bitmap(width, height);
                g = Graphics.FromImage(targetBitmap);
                g.Clear(Color.FromArgb(255, 170, 211, 223));
                int index = 0;
                for (int x = 0; x < cols; x++)
                {
                    for (int y = 0; y < rows; y++)
                    {
                        Byte[] data = tiles.ListTiles[index].Data;
                        MemoryStream ms = new MemoryStream(data, 0, data.Length);
                        ms.Write(data, 0, data.Length);
                        ms.Position = 0;
                        Image image = Image.FromStream(ms, true);
                        if (image != null)
                        {
                            g.DrawImageUnscaled(image, new Point(x * Program.TILE_SIZE, y * Program.TILE_SIZE));
                            image.Dispose();
                        }
                        index++;
                    }
                }
                using (MemoryStream m = new MemoryStream())
                {
                    targetBitmap.Save(m, ImageFormat.Png);
                    m.Close();
                    result = m.ToArray();
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            try
            {
                targetBitmap.Dispose();
            }
            catch (Exception e)
            {
            }
            try
            {
                g.Dispose();
            }
            catch (Exception e)
            {
            }
            if (error != null)
                throw error;
            return result;
        }
        /// <summary>
        /// Stacks the layer images in list order at (0, 0), so later layers cover earlier ones. A
        /// layer that fails to decode, such as the empty array returned for a missing file, is
        /// skipped. If the whole merge fails, tile.Data is left as it was.
        /// </summary>
        public static void merge(Tiles tiles, Tile tile, List<Byte[]> ldata)
        {
            Bitmap targetBitmap = null;
            Graphics g = null;
            try
            {
                targetBitmap = new Bitmap(tiles.Width, tiles.Height);
                g = Graphics.FromImage(targetBitmap);
                g.Clear(Color.FromArgb(255, 170, 211, 223));
                for (int i=0;i<ldata.Count;i++)
                {
                    Image image = null;
                    try
                    {
                        Byte[] data = ldata.ElementAt(i);
                        MemoryStream ms = new MemoryStream(data, 0, data.Length);
                        ms.Write(data, 0, data.Length);
                        ms.Position = 0;
                        image = Image.FromStream(ms, true);
                        g.DrawImageUnscaled(image, new Point(0, 0));
                        image.Dispose();
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        // Covers the case where decoding threw before the first Dispose. A null
                        // image throws here, and that is ignored.
                        image.Dispose();
                    }
                    catch (Exception e)
                    { }
                }
                using (MemoryStream m = new MemoryStream())
                {
                    targetBitmap.Save(m, ImageFormat.Png);
                    m.Close();
                    tile.Data = m.ToArray();
                }
                targetBitmap.Dispose();
            }
            catch (Exception e)
            {
            }
            try
            {
                g.Dispose();
            }
            catch (Exception e)
            {
            }
            try
            {
                targetBitmap.Dispose();
            }
            catch (Exception e)
            {

            }
        }
        /// <summary>
        /// Draws the source shifted by (-x, -y), so source pixel (x, y) lands at (0, 0), and fills
        /// any uncovered area with the background colour. For example, x = 232 makes source column
        /// 232 the first column.
        /// </summary>
        public static byte[] crop(byte[] data, int x, int y, int width, int height)
        {
            byte[] result = new byte[0];
            Image sourceImage = null;
            Bitmap targetBitmap = null;
            Graphics g = null;
            try
            {
                MemoryStream ms = new MemoryStream(data, 0, data.Length);
                ms.Write(data, 0, data.Length);
                ms.Position = 0;
                sourceImage = Image.FromStream(ms, true);
                targetBitmap = new Bitmap(width, height);
                g = Graphics.FromImage(targetBitmap);
                g.Clear(Color.FromArgb(255, 170, 211, 223));
                g.DrawImageUnscaled(sourceImage, new Point(-x, -y));
            }
            catch (Exception e)
            {
            }
            using (MemoryStream m = new MemoryStream())
            {
                targetBitmap.Save(m, ImageFormat.Png);
                m.Close();
                result = m.ToArray();
            }
            try
            {
                g.Dispose();
            }
            catch (Exception e)
            {
            }
            try
            {
                sourceImage.Dispose();
            }
            catch (Exception e)
            {
            }
            try
            {
                targetBitmap.Dispose();
            }
            catch (Exception e)
            {

            }
            return result;
        }
    }
}
