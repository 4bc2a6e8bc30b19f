/*
 * Declares an empty class with no members.
 */
namespace Sil3D
{
	public class Sil3DConstants
	{
	}
}
