using System.Runtime.Serialization;
using UnityEngine;

/// <summary>
/// Save-file surrogate for Vector2, which is not serializable by itself.
/// </summary>
public sealed class Vector2Serializer : ISerializationSurrogate
{
    public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
    {
        Vector2 v = (Vector2)obj;
        info.AddValue("x", v.x);
        info.AddValue("y", v.y);
    }

    public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
    {
        return new Vector2(info.GetSingle("x"), info.GetSingle("y"));
    }
}
