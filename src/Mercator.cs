/*
 * Converts between degrees and pixel positions in a spherical Mercator world image
 * TILE_SIZE·2^zoom pixels wide. x grows east from longitude -180 and y grows south from the top
 * edge. It also measures great-circle distances. Program may change TILE_SIZE at startup through
 * -tilesize, and all pixel results follow it.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
namespace tileserver
{
    class Mercator 
    {
        public static int TILE_SIZE = 256;
        static double MAX_LAT = 85.05112877980659;
        static double MIN_LAT = -85.05112877980659;
        static double EARTH_RADIUS = 6378137F;
        public static double radius(int aZoomlevel)
        {
            // This is the radius of a circle whose circumference is the world width in pixels; at
            // zoom 0 with 256-pixel tiles it is 256/(2π) ≈ 40.74.
            return TILE_SIZE * (1 << aZoomlevel) / (2 * Math.PI);
        }
        public static int getMaxPixels(int aZoomlevel)
        {
            return TILE_SIZE * (1 << aZoomlevel);
        }
        public static int falseEasting(int aZoomlevel)
        {
            return getMaxPixels(aZoomlevel) / 2;
        }
        public static int falseNorthing(int aZoomlevel)
        {
            return -1 * getMaxPixels(aZoomlevel) / 2;
        }
        public static double getDistance(int x1,int y1,int x2,int y2,int zoomLevel)
        {
            double lat1 = YToLatitude(y1, zoomLevel);
            double lon1 = XToLongitude(x1, zoomLevel);
            double lat2 = YToLatitude(y2, zoomLevel);
            double lon2 = XToLongitude(x2, zoomLevel);
            return getDistance(lat1, lon1, lat2, lon2);
        }
        /// <summary>
        /// Applies the spherical law of cosines to get the central angle, times EARTH_RADIUS, so
        /// the result is in EARTH_RADIUS's unit.
        /// </summary>
        public static double getDistance(double la1,double lo1,double la2,double lo2)
        {

            double t1 = ToRadians(la1);
            double p1 = ToRadians(lo1);
            double t2 = ToRadians(la2);
            double p2 = ToRadians(lo2);
            double arccos = Math.Acos(Math.Sin(t1) * Math.Sin(t2) + Math.Cos(t1) * Math.Cos(t2) * Math.Cos(p2 - p1));
            return EARTH_RADIUS * arccos;
 
        }
        public static double longitudeToX(double aLongitude, int aZoomlevel)
        {
            int maxPixels = getMaxPixels(aZoomlevel);

            // Example: longitude 0 at zoom 1 gives 512·180/360 = 256, the middle of a 512-pixel
            // world. Longitude 180 would give 512, so the result is capped at maxPixels - 1.
            double x = maxPixels * (aLongitude + 180) / 360.0f;

            return Math.Min(x, maxPixels - 1);
        }
        public static int longitudeToTileX(double aLongitude, int aZoomlevel)
        {
             
            return (int)(longitudeToX(aLongitude, aZoomlevel) / TILE_SIZE);
        }
        public static double latitudeToY(double aLat, int aZoomlevel)
        {             
            // Clamping to ±MAX_LAT keeps (1+a)/(1-a) finite, so the poles map to the image edges
            // instead of infinity.
            if (aLat < MIN_LAT)
            {
                aLat = MIN_LAT;
            }
            else if (aLat > MAX_LAT)
            {
                aLat = MAX_LAT;
            }
            double a = Math.Sin(ToRadians(aLat));
            double b = Math.Log((1 + a) / (1 - a));
            int maxpixels = getMaxPixels(aZoomlevel);
            // b/(4π) is the Mercator y as a fraction of the world height. So latitude 0 maps to
            // maxpixels/2, and northern latitudes map to smaller y.
            double y = maxpixels * (0.5f - b / (2 * 2*Math.PI));
            return Math.Min(y, maxpixels - 1);
        }
        public static int latitudeToTileY(double aLat, int aZoomlevel)
        { 
            return (int)(latitudeToY(aLat, aZoomlevel) / TILE_SIZE);
        }
        public static double XToLongitude(int aX, int aZoomlevel)
        {
            return 360.0f * aX / getMaxPixels(aZoomlevel) - 180;
        }
        public static double YToLatitude(int aY, int aZoomlevel)
        {
            // Adding falseNorthing (minus half the world) measures y from the equator before the
            // inverse Mercator formula is applied.
            aY += falseNorthing(aZoomlevel);
            double a = Math.PI / 2 - 2 * Math.Atan(Math.Exp(-1 * aY / radius(aZoomlevel)));
            return -1 * ToDegrees(a);
        }
        public static double distanceOnePixel(double latitude, int zoom)
        {
            double earthCircumference = 2 * Math.PI * EARTH_RADIUS;
            // Divides the circumference, shrunk by cos(latitude), by 2^(zoom+8), the world width
            // in pixels for 256-pixel tiles.
            return earthCircumference * Math.Cos(ToRadians(latitude)) / Math.Pow(2, zoom + 8);

        }
        /// <summary>
        /// Converts pixel (x, y) and its east neighbour to degrees and returns the distance between
        /// them.
        /// </summary>
        public static double distanceOnePixel(int x,int y, int zoom)
        {
            double lon1 = XToLongitude(x, zoom);
            double lat1= YToLatitude(y, zoom);
            double lon2 = XToLongitude(x+1, zoom);
            double lat2 = YToLatitude(y, zoom);
            return getDistance(lat1, lon1, lat2, lon2);
        }
        private static double ToRadians(double degrees)
        {
            return (Math.PI / 180) * degrees;
        }
        private static double ToDegrees(double radians)
        {
            return (180 / Math.PI) * radians;
        }
    }
}
