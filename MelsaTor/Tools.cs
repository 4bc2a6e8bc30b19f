/*
 * Provides shared delegate types for the main loop, messages and mouse input. It also holds a
 * structure laid out like the Win32 MSG record and small static helpers for swapping, clamping,
 * quadratic roots, byte comparison and file reading.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

//a collection of useful little helper functions
namespace MelsaTor
{
    public delegate void LoopHandler(double elapsedTime);

    public delegate void MessageAddedDelegate(System.Drawing.Color color, string text);

    public delegate void MouseMoveHandler(InputHandler input);

    public delegate void LmbDownHandler(InputHandler input);

    public delegate void LmbUpHandler(InputHandler input);

    public delegate void RmbDownHandler(InputHandler input);

    public delegate void RmbUpHandler(InputHandler input);

    /// <summary>
    /// The fields follow the Win32 MSG order of window handle, message, parameters, time and cursor
    /// point.
    /// </summary>
    public struct Message
    {
        public IntPtr hWnd;
        public int msg;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public System.Drawing.Point p;
    }

    public class Tools
    {
        public static void Swap<T>(ref T a, ref T b)
        {
            T c = a;
            a = b;
            b = c;
        }
        public static double Clamp(double v, double min, double max)
        {
            // When min exceeds max, the result is always min.
            return Math.Max(Math.Min(v, max), min);
        }

        /// <summary>
        /// Solves ax² + bx + c = 0 and returns zero, one or two real roots.
        /// </summary>
        public static List<double> RealQuadraticRoots(double a, double b, double c)
        {
            var ret = new List<double>();
            //square root of b^2 - 4ac
            double rightOfRadical = (b * b) - 4 * a * c;

            // The discriminant is compared with zero exactly, so a tiny positive value gives two
            // nearly equal roots.
            if (rightOfRadical < 0)
                return ret;
            else if (rightOfRadical == 0)
            {
                ret.Add(-b / (2 * a));
                return ret;
            }
            else
            {
                // The + root comes first. For a=1, b=-3 and c=2 the discriminant is 1, which gives
                // 2 and then 1.
                ret.Add((-b + Math.Sqrt(rightOfRadical)) / (2 * a));
                ret.Add((-b - Math.Sqrt(rightOfRadical)) / (2 * a));
                return ret;
            }
        }


        public static bool SameBytes(byte[] A, byte[] B)
        {
            // Arrays of different length differ before any byte is compared.
            if (A.Length != B.Length)
                return false;

            for (int i = 0; i < A.Length; i++)
                if (A[i] != B[i])
                    return false;

            return true;
        }

        public static string ReadEntireFile(string filename)
        {
            // Returns the whole file as one string, read with StreamReader's default encoding
            // detection.
            TextReader read = new StreamReader(filename);
            string ret = read.ReadToEnd();
            read.Close();
            return ret;
        }
    }
}
