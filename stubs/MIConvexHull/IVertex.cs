// Stand-in for the MIConvexHull library's vertex interface.
namespace MIConvexHull
{
    public interface IVertex
    {
        double[] Position { get; }
    }
}
