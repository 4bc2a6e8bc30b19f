/*
 * Holds an angle in radians that is kept within 0 to 2π. It converts the angle to a signed range
 * and to a unit vector, and rotates it.
 */
using System;

namespace MelsaTor
{
    [Serializable]
    public struct RadianAngle
    {
        public double data;
        public static Angle ZERO = new Angle(0);
        //Stored as radians

        public RadianAngle(double angle)
        {
            // Clamp runs after construction and after Rotate, so data stays in range from then on.
            this.data = angle;
            Clamp();
        }

        public RadianAngle(Vector2 v)
        {
            // Atan2 takes y first, so the call receives v.Y then v.X. Its result lies in (-π, π],
            // and negative results are shifted up by 2π.
            data = Math.Atan2(v.Y, v.X);
            if (data < 0)
                data += 2 * Math.PI;
        }



        void Clamp()
        {
            // Whole turns are removed until the value is in range; exactly 2π is kept. For
            // example, 7 becomes about 0.717 and -1 becomes about 5.283.
            while (data > 2 * Math.PI)
                data -= 2 * Math.PI;
            while (data < 0)
                data += 2 * Math.PI;
        }

        /// <summary>
        /// Returns the stored value, which will be 0 to 2PI
        /// </summary>
        /// <returns></returns>
        public double ToRadians()
        {
            return data;
        }

        /// <summary>
        /// Returns 0 to PI if the value is 0 to PI, and -PI to 0 if the value is PI to 2PI
        /// </summary>
        /// <returns></returns>
        public double ToMinRadians()
        {
            // Values above π are mapped below zero, so 3π/2 returns -π/2.
            if (data > Math.PI)
                return data - (2 * Math.PI);
            return data;
        }

        public Vector2 ToVector()
        {
            Vector2 v = new Vector2();
            // Cosine and sine of the angle give a unit vector, so angle 0 maps to (1,0).
            v.X = Math.Cos(data);
            v.Y = Math.Sin(data);
            return v;
        }

        public Angle RotatedCopy(double angle)
        {
            return new Angle(data + angle);
        }

        public void Rotate(double angle)
        {
            data += angle;
            Clamp();
        }

        public override string ToString()
        {
            Vector2 v = ToVector();
            return string.Format("(X: {0}, Y: {1}) = {2}r", v.X, v.Y, ToRadians());
        }

        public static bool operator ==(RadianAngle a, RadianAngle b)
        {
            if (((object)a) == null || ((object)b) == null)
                return false;

            // Equality compares the stored radians exactly, with no tolerance.
            return a.data == b.data;
        }

        public static bool operator !=(RadianAngle a, RadianAngle b)
        {
            if (((object)a) == null || ((object)b) == null)
                return true;

            return a.data != b.data;
        }

        public override bool Equals(object obj)
        {
            return this == (RadianAngle)obj;
        }
    }

}
