/*
 * JSON request and reply body; Zoom and Layers apply to every tile in ListTiles.
 */
using System;
using System.Security.Cryptography.X509Certificates;
namespace tileserver
{
    class Tiles
    {
        public int Width;
        public int Height;
        public int Zoom;
        public String[] Layers;
        public Tile[] ListTiles;
        public String Sender="";
    }
}
