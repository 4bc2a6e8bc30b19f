/*
 * Holds a 3D segment between points a and b, with its direction, midpoint and a point-on-segment
 * test using a 0.000001 distance tolerance.
 */
namespace MelsaTor {
	public class LineSegment {
		public Vector3 a, b;
		/// <summary>
		/// Points from a toward b, so ReversePoints flips it.
		/// </summary>
		public Vector3 N { get { return (b - a).NormalizedCopy(); } }
		public Vector3 Midpoint { get { return (a + b) / 2.0; } }

		public LineSegment(Vector3 a, Vector3 b) {
			this.a = a;
			this.b = b;
		}
		public void ReversePoints() {
			Vector3 temp = a;
			a = b;
			b = temp;
		}
		public override string ToString() {
			return "A: " + a.ToString() + ", B: " + b.ToString();
		}
		public bool ContainsPoint(Vector3 point) {
			return GeometryFuncs.LineSegPointDistance(a, b, point) < 0.000001;
		}
	}
}
