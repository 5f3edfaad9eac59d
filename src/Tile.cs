/*
 * One tile's X and Y indices and its image bytes, empty by default.
 */
using System.Security.Cryptography.X509Certificates;
namespace tileserver
{
    class Tile
    {
        public int X;
        public int Y;
        public byte[] Data= new byte[0];
    }
}
