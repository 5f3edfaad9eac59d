/*
 * Serves WMS 1.1.1 GetMap requests over HTTP and answers each with PNG bytes built from a range of
 * tiles. The constructor starts an HttpListener and a thread running work, which handles one
 * request at a time. GetMap validates the parameters, turns the bbox into tile indices for the
 * chosen SRS and calls ImageFactory, and work writes the result chunked. Any failure becomes an
 * HTML page through sendError: a ControllerHTTPException keeps its own code, and any other
 * exception is sent as 400 with its message.
 */
using System;
using System.Drawing;
using System.Data;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Net;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Drawing.Imaging;

namespace tileserver
{
    public class ControllerHTTP
    {
        private Thread thread;
        private HttpListener weblistener;
        private MetaReader metaReader = new MetaReader();
        /// <summary>
        /// If adding the prefix or starting the listener throws, only the message is printed and no
        /// worker thread is created, so nothing is served.
        /// </summary>
        public ControllerHTTP(int port)
        {
            try
            {
                weblistener = new HttpListener();
                weblistener.Prefixes.Add("http://*:" + port + "/");
                Console.WriteLine("http://*:" + port + "/");
                weblistener.Start();
                thread = new Thread(new ThreadStart(work));
                thread.Start();
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
            }
        }
        /// <summary>
        /// GetContext blocks until the next request, so requests are handled one after another on
        /// this thread. The locals live outside the try so the catch blocks can still reach the
        /// failing request's response.
        /// </summary>
        public void work()
        {
            HttpListenerContext context=null;
            HttpListenerRequest request = null;
            HttpListenerResponse response = null;
            while (true)
            {
                try
                {
                    context = weblistener.GetContext();
                    request = context.Request;
                    response = context.Response;
                    string path = request.Url.LocalPath;
                    // getString gives "" for an absent parameter, so a missing request parameter
                    // lands in the else branch instead of throwing on null.
                    string strReq = getString(request, "request");
                    if (strReq.Equals("GetMap", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Byte[] data = GetMap(request, path);
                        response.StatusCode = 200;
                        // ContentLength64 is not set for the image, so chunked transfer is used;
                        // closing the stream completes the response.
                        response.SendChunked = true;
                        Stream stream = response.OutputStream;
                        stream.Write(data, 0, data.Length);
                        stream.Close();
                    }
                    else
                    {
                        // This is a plain Exception, as are the checks in GetMap, so it is
                        // answered with status 400 and the whole text, "501," included, as the
                        // message.
                        throw new Exception("501, Request not supported. Available requests (GetMap)");
                    }
                }
                catch (ControllerHTTPException exp)
                {
                    sendError(response, exp);
                }
                catch (Exception exp)
                {
                    sendError(response, new ControllerHTTPException(400, exp.Message));
                }
            }
        }
        /// <summary>
        /// If writing fails, the failure is swallowed so the work loop keeps running. This covers a
        /// client that already went away, and a null response when GetContext itself threw.
        /// </summary>
        private void sendError(HttpListenerResponse response, ControllerHTTPException exception)
        {
            try
            {
                string str = "<html><body>" + exception.getMessage() + "</body></html>";
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(str);
                response.StatusCode = exception.getCode();
                response.ContentLength64 = buffer.Length;
                Stream stream = response.OutputStream;
                stream.Write(buffer, 0, buffer.Length);
                stream.Close();
            }
            catch (Exception exp)
            { }
        }
        /// <summary>
        /// Checks service, version and format in that order, then branches on srs. OSGEO takes tile
        /// indices directly, EPSG:4326 or WGS84 take degrees, and every other SRS throws 501.
        /// </summary>
        private byte[] GetMap(HttpListenerRequest request, string path)
        {
            string service=getString(request, "service");
            if (!service.Equals("WMS", StringComparison.InvariantCultureIgnoreCase))
                throw new Exception("501, Service not supported, WMS required");
            string version=getString(request, "version");
            if (!version.Equals("1.1.1"))
                throw new Exception("501, Version not supported, 1.1.1 required");
            string format=getString(request, "format");
            if (!format.Equals("image/png", StringComparison.InvariantCultureIgnoreCase))
                throw new Exception("501, Image type not supported, image/png required");
            string srs=getString(request, "srs");
            if (srs.Equals("OSGEO", StringComparison.InvariantCultureIgnoreCase))
            {
                string[] layers = getStrings(request, "layers");
                string[] bbox=getStrings(request, "bbox");
                // The OSGEO bbox is "x,y,z" in tile indices; fewer than three entries throw
                // IndexOutOfRangeException, answered as 400.
                int x1 = int.Parse(bbox[0].Trim());
                int y1 = int.Parse(bbox[1].Trim());
                int z1 = int.Parse(bbox[2].Trim());
                int width = getInteger(request, "width");
                int height = getInteger(request, "height");
                // Example with TILE_SIZE 256 and width 600: Ceiling(600/256.0) = 3, so x2 = x1 + 2
                // and three tile columns are requested. A missing width reads as 0 and gives x2 =
                // x1 - 1.
                int x2 = x1 + (int)Math.Ceiling((double)width / Program.TILE_SIZE) - 1;
                int y2 = y1 + (int)Math.Ceiling((double)height / Program.TILE_SIZE) - 1;
                return ImageFactory.getImageData(x1, y1, x2, y2, z1, layers, width, height, path);
            }
            else if (srs.Equals("EPSG:4326", StringComparison.InvariantCultureIgnoreCase) ||
                    srs.Equals("WGS84", StringComparison.InvariantCultureIgnoreCase))
            {
                string[] layers = getStrings(request, "layers");
                string[] bbox = getStrings(request, "bbox");
                // The invariant culture makes the dot the decimal separator whatever the machine's
                // locale.
                double lon1 = double.Parse(bbox[0].Trim(), CultureInfo.InvariantCulture);
                double lat1 = double.Parse(bbox[1].Trim(), CultureInfo.InvariantCulture);
                double lon2 = double.Parse(bbox[2].Trim(), CultureInfo.InvariantCulture);
                double lat2 = double.Parse(bbox[3].Trim(), CultureInfo.InvariantCulture);
                int width = getInteger(request, "width");
                int height = getInteger(request, "height");
                // A missing or unparsable zoom reads as 0, which starts the search below.
                int zoom = getInteger(request, "zoom");
                if (zoom == 0)
                {
                    // Takes the lowest zoom from 1 to 31 at which the bbox spans at least width by
                    // height pixels. If none does, zoom stays 0 and the request fails with 501.
                    for (int z = 1; z < 32; z++)
                    {
                        int x1 = (int)Math.Round(Mercator.longitudeToX(lon1, z));
                        int y1 = (int)Math.Round(Mercator.latitudeToY(lat1, z));
                        int x2 = (int)Math.Round(Mercator.longitudeToX(lon2, z));
                        int y2 = (int)Math.Round(Mercator.latitudeToY(lat2, z));
                        int ancho = Math.Abs(x2 - x1);
                        int alto = Math.Abs(y1 - y2);
                        if (ancho >= width && alto >= height)
                        {
                            zoom = z;
                            break;
                        }
                    }
                }
                if (zoom > 0)
                {
                    // After the swaps lon1/lat1 is the south-west corner. latitudeToY grows
                    // southward, so y2 (the north edge) is the smaller row and the tile Y range
                    // runs from y2 to y1.
                    if (lon1 > lon2)
                    {
                        double m = lon2;
                        lon2 = lon1;
                        lon1 = m;
                    }
                    if (lat1 > lat2)
                    {
                        double m = lat2;
                        lat2 = lat1;
                        lat1 = m;
                    }

                    int x1 = (int)Math.Round(Mercator.longitudeToX(lon1, zoom));
                    int y1 = (int)Math.Round(Mercator.latitudeToY(lat1, zoom));
                    int x2 = (int)Math.Round(Mercator.longitudeToX(lon2, zoom));
                    int y2 = (int)Math.Round(Mercator.latitudeToY(lat2, zoom));
                    // xr and yr are the pixel offsets of the north-west corner inside its tile.
                    // Example: x1 = 300 gives xr = 44 and tileXMin = 1, so the stitched image
                    // starts at pixel 256 and the crop skips 44 columns.
                    int xr = x1 % Program.TILE_SIZE;
                    int yr = y2 % Program.TILE_SIZE;
                    // With an offset, the maximum is moved one tile past the corner tile and once
                    // more on each axis whose offset is non-zero. The image is sized to the whole
                    // range, and crop then cuts width by height starting at (xr, yr).
                    if (xr > 0 || yr > 0)
                    {
                        int tileXMin = x1 / Program.TILE_SIZE;
                        int tileYMin = y2 / Program.TILE_SIZE;
                        int tileXMax = x2 / Program.TILE_SIZE+1;
                        int tileYMax = y1 / Program.TILE_SIZE+1;
                        if (xr > 0)
                            tileXMax++;
                        if (yr > 0)
                            tileYMax++;
                        byte[] data = ImageFactory.getImageData(tileXMin, tileYMin, tileXMax, tileYMax, zoom, layers,
                                (tileXMax - tileXMin) * Program.TILE_SIZE, (tileYMax - tileYMin) * Program.TILE_SIZE, path);
                        return ImageFactory.crop(data, xr, yr, width, height);
                    }
                    else
                    {
                        // With both offsets zero the range runs between the corner tiles
                        // themselves, and the image is requested at width by height with no crop.
                        int tileXMin=x1 / Program.TILE_SIZE;
                        int tileYMin=y2 / Program.TILE_SIZE;
                        int tileXMax = x2 / Program.TILE_SIZE ;
                        int tileYMax = y1 / Program.TILE_SIZE ;
                        return ImageFactory.getImageData(tileXMin, tileYMin, tileXMax, tileYMax, zoom, layers,
                                width, height, path);
                    }
                }
                else
                {
                    throw new ControllerHTTPException(501, "Bad coordinates with given size");
                }
            }
            else if (srs.Equals("EPSG:3857", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ControllerHTTPException(501, "SRS not supported");
            }
            else
            {
                throw new ControllerHTTPException(501, "SRS not supported");
            }
        }
        /// <summary>
        /// Returns "" when the field is absent or reading it throws, so callers can use Equals or
        /// Split without null checks.
        /// </summary>
        private string getString(HttpListenerRequest request, string field)
        {
            try
            {
                string str=request.QueryString[field];
                if (str != null)
                    return str;
            }
            catch (Exception exp)
            { }
            return "";
        }
        /// <summary>
        /// Missing and unparsable values both come back as 0, so they cannot be told apart from an
        /// explicit 0.
        /// </summary>
        private int getInteger(HttpListenerRequest request, string field)
        {
            try
            {
               return int.Parse(getString(request,field));
            }
            catch (Exception exp)
            { }
            return 0;
        }
        /// <summary>
        /// Empty entries are dropped: "1,,2" gives two items and a missing field gives an empty
        /// array.
        /// </summary>
        private string[] getStrings(HttpListenerRequest request, string field)
        {
            return getString(request, field).Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        }
        private bool getBoolean(HttpListenerRequest request, string field)
        {
            return getString(request, field).Equals("true", StringComparison.InvariantCultureIgnoreCase);
        }

    }
}
