/*
 * Saves a Color as four named float channels and builds it again on load; each key must match the
 * one written, or GetSingle throws and loading fails.
 */
using System.Runtime.Serialization;
using UnityEngine;

/// <summary>
/// Save-file surrogate for Color, which is not serializable by itself.
/// </summary>
public sealed class ColorSerializer : ISerializationSurrogate
{
    public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
    {
        Color v = (Color)obj;
        info.AddValue("r", v.r);
        info.AddValue("g", v.g);
        info.AddValue("b", v.b);
        info.AddValue("a", v.a);
    }

    public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
    {
        // Channels come back exactly as saved, with no clamping to 0..1.
        return new Color(info.GetSingle("r"), info.GetSingle("g"), info.GetSingle("b"), info.GetSingle("a"));
    }
}
