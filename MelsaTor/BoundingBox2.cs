/*
 * Keeps an axis-aligned 2D box as min and max corners that grow to cover added points and boxes.
 * It also derives size, centre, area, corners and a System.Drawing rectangle from them, and can
 * shift, widen or mirror the box.
 */
using System;

namespace MelsaTor
{
    public class BoundingBox2
    {
        /// <summary>
        /// The box starts inverted, with min at the largest value and max at the smallest. The
        /// first AddPoint therefore sets both corners to that point.
        /// </summary>
        public Vector2 min = new Vector2(double.MaxValue, double.MaxValue);
        public Vector2 max = new Vector2(double.MinValue, double.MinValue);

        public Vector2 Side
        {
            // Negative on an untouched or flipped box. For min (1,2) and max (4,6) it is (3,4),
            // which gives Area 12 and Center (2.5,4).
            get { return max - min; }
        }

        public Vector2 Center
        {
            get { return min + Side / 2.0f; }
        }

        public double Area
        {
            get { return Side.X * Side.Y; }
        }

        public Vector2[] Corners
        {
            get
            {
                // The corners go round the rectangle in order, so consecutive entries share an
                // edge.
                return new Vector2[]
                {
                    new Vector2(min.X, min.Y),
                    new Vector2(min.X, max.Y),
                    new Vector2(max.X, max.Y),
                    new Vector2(max.X, min.Y)
                };
            }
        }

        public System.Drawing.Rectangle DrawingRectangle
        {
            get
            {
                // Each value is cast to int, which truncates toward zero.
                return new System.Drawing.Rectangle
                 ((int)min.X, (int)min.Y, (int)Side.X, (int)Side.Y);
            }
        }

        public BoundingBox2()
        {
        }

        public BoundingBox2(BoundingBox2 r)
        {
            min = r.min;
            max = r.max;
        }

        public static BoundingBox2 FromPointAndSize(double x, double y, double width, double height)
        {
            return FromPointAndSize(new Vector2(x, y), new Vector2(width, height));
        }

        public static BoundingBox2 FromPointAndSize(Vector2 pt, Vector2 size)
        {
            return new BoundingBox2 { min = pt, max = pt + size };
        }

        public static BoundingBox2 FromMinAndMax(Vector2 min, Vector2 max)
        {
            return new BoundingBox2 { min = min, max = max };
        }

        public void FlipHorizontally()
        {
            double oldMaxX = max.X;
            // Swapping the X bounds leaves max.X below min.X, so Side.X and Area become negative.
            max.X = min.X;
            min.X = oldMaxX;
        }

        public void Offset(Vector2 translation)
        {
            min += translation;
            max += translation;
        }

        public void AddPoint(Vector2 pos)
        {
            min.X = Math.Min(pos.X, min.X);
            min.Y = Math.Min(pos.Y, min.Y);

            max.X = Math.Max(pos.X, max.X);
            max.Y = Math.Max(pos.Y, max.Y);

        }

        public void AddBox(BoundingBox2 box)
        {
            // Adding the other box's two corners is enough, because every point of that box lies
            // between them.
            AddPoint(box.min);
            AddPoint(box.max);
        }

        public bool Intersects(BoundingBox2 r)
        {
            // The comparisons are strict, so boxes that only touch along an edge do not intersect.
            // ContainsPoint is inclusive by contrast.
            return max.X > r.min.X && max.Y > r.min.Y && min.X < r.max.X && min.Y < r.max.Y;
        }

        public bool ContainsPoint(Vector2 point)
        {
            return point.X >= min.X && point.X <= max.X
                && point.Y >= min.Y && point.Y <= max.Y;
        }

        public void Expand(double size)
        {
            // A negative size shrinks the box and can invert it.
            min.X -= size;
            min.Y -= size;
            max.X += size;
            max.Y += size;
        }
    }

}
