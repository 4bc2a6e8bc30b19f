/*
 * Stores a width-by-height grid of colours indexed as [x, y]. The indexer reads and writes the
 * array directly, so coordinates out of range throw.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace MelsaTor
{
    public class SimpleBitmap
    {
        Color[,] data;
        public int Width;
        public int Height;

        public SimpleBitmap(int width, int height)
        {
            this.Width = width;
            this.Height = height;
            data = new Color[Width, Height];
        }

        public Color this[int x, int y]
        {
            get { return data[x, y]; }
            set { data[x, y] = value; }
        }
    }
}
