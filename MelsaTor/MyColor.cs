/*
 * Stores a color as four double channels, normally in the 0 to 1 range, built from System.Drawing
 * colors or from raw values. It converts back to WPF or System.Drawing colors, or to a packed BGR
 * integer, and compares colors channel by channel.
 */
using System;

namespace MelsaTor
{
    public struct MyColor
    {
        public double R;
        public double G;
        public double B;
        public double A;
        public MyColor(System.Drawing.Color color)
        {
            // Each 0 to 255 byte is scaled into 0 to 1, so 255 becomes 1.0 and 128 about 0.502.
            A = color.A * (1.0 / 255.0);
            R = color.R * (1.0 / 255.0);
            G = color.G * (1.0 / 255.0);
            B = color.B * (1.0 / 255.0);
        }
        public MyColor(MyColor r)
        {
            A = r.A;
            R = r.R;
            G = r.G;
            B = r.B;
        }

        public static implicit operator MyColor(System.Drawing.Color color)
        {
            return new MyColor()
            {
                A = color.A * (1.0 / 255.0),
                R = color.R * (1.0 / 255.0),
                G = color.G * (1.0 / 255.0),
                B = color.B * (1.0 / 255.0)
            };
        }
        public MyColor(double r, double g, double b, double a)
        {
            // If any single channel exceeds 1, all four are read as 0 to 255 values and divided by
            // 255. For example, (255, 128, 0, 1) gives R 1, G about 0.502, B 0 and A about 0.0039,
            // because alpha is scaled too.
            if (r > 1 || g > 1 || b > 1 || a > 1)
            {
                R = r / 255.0;
                G = g / 255.0;
                B = b / 255.0;
                A = a / 255.0;

            }
            else
            {
                R = r;
                G = g;
                B = b;
                A = a;
            }
        }
        public static bool operator ==(MyColor a, MyColor b)
        {
            return a != null && b != null && a.A == b.A && a.R == b.R && a.G == b.G && a.B == b.B;
        }
        public static bool operator !=(MyColor a, MyColor b)
        {
            return !(a == b);
        }
        public static bool operator ==(MyColor a, System.Drawing.Color b)
        {
            // b is first scaled to 0 to 1 channels so that both sides are compared on the same
            // scale.
            return a == new MyColor(b);
        }
        public static bool operator !=(MyColor a, System.Drawing.Color b)
        {
            return !(a == b);
        }
        public override bool Equals(Object obj)
        {
            // Boxed MyColor values are compared by channel, and any other object falls back to the
            // base comparison.
            if (obj is MyColor)
            {
                MyColor v = (MyColor)obj;
                return obj != null && A == v.A && R == v.R && G == v.G && B == v.B;
            }
            else
                return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public System.Windows.Media.Color SystemColor
        {
            get
            {
                // Each channel is multiplied by 255 and truncated rather than rounded, so 0.999
                // becomes 254.
                return System.Windows.Media.Color.FromArgb((byte)(A * 255), (byte)(R * 255), (byte)(G * 255), (byte)(B * 255));
            }
        }

        public System.Drawing.Color SystemDrawingColor
        {
            get
            {
                return System.Drawing.Color.FromArgb((byte)(A * 255), (byte)(R * 255), (byte)(G * 255), (byte)(B * 255));
            }
        }

        /// <returns>Uses a BGR format so this does not work by reversing a constructor</returns>
        public int BGR
        {
            get
            {
                int val = 0;
                // Blue goes into bits 16 to 23, green into bits 8 to 15 and red into bits 0 to 7,
                // and alpha is dropped. For example, R 1, G 0, B 0.5 gives 127 << 16 = 8323072,
                // plus 255, which is 8323327.
                val |= (int)(B * 255) << (8 * 2);
                val |= (int)(G * 255) << (8 * 1);
                val |= (int)(R * 255);
                return val;
            }
        }

        /// <summary>
        /// Every value here is at most 1, so the constructor keeps it unscaled.
        /// </summary>
        public static MyColor Gray = new MyColor(.5, .5, .5, 1);
        public static MyColor White = new MyColor(1, 1, 1, 1);
        public static MyColor Transparent = new MyColor(0, 0, 0, 0);
        public static MyColor Black = new MyColor(0, 0, 0, 1);
    }
}
