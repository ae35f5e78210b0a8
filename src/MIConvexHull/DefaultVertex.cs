/*
 * Minimal IVertex holding a settable coordinate array, which stays null until assigned.
 */
namespace MIConvexHull
{
    public class DefaultVertex : IVertex
    {
        public DefaultVertex()
        {}

        double[] _Position;
        public double[] Position
        {
            get { return _Position; }
            set { _Position = value; }
        }
    }
}
