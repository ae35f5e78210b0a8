/*
 * Adapts a Unity Vector3 or three doubles to the IVertex position array, and converts back by
 * narrowing each coordinate to float.
 */
using MIConvexHull;
using UnityEngine;

public class Vertex : IVertex
{
    public Vertex(double x, double y, double z) {
        Position = new double[] { x, y, z };
    }

    public Vertex(Vector3 ver) {
        Position = new double[] { ver.x, ver.y, ver.z };
    }

    double[] _Position;
    public double[] Position
    {
        get { return _Position; }
        set { _Position = value; }
    }

    public Vector3 ToVec()
    {
        return new Vector3((float)Position[0], (float)Position[1], (float)Position[2]);
    }
}
