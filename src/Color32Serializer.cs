/*
 * Saves a Color32 as four named byte entries and builds it again on load, so the keys written in
 * GetObjectData must match the keys read back in SetObjectData.
 */
using System.Runtime.Serialization;
using UnityEngine;

/// <summary>
/// Save-file surrogate for Color32, which is not serializable by itself.
/// </summary>
public sealed class Color32Serializer : ISerializationSurrogate
{
    public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
    {
        Color32 v = (Color32)obj;
        info.AddValue("r", v.r);
        info.AddValue("g", v.g);
        info.AddValue("b", v.b);
        info.AddValue("a", v.a);
    }

    public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
    {
        // Returns a new value instead of filling obj, since Color32 is a struct.
        return new Color32(info.GetByte("r"), info.GetByte("g"), info.GetByte("b"), info.GetByte("a"));
    }
}
