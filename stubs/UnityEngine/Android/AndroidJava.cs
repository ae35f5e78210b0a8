// Stand-in for Unity's Android bridge (a device): the Java objects the scripts reach are an activity
// whose display reports this host's Screen.dpi as its x and y densities.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        private readonly Dictionary<string, object> fields = new Dictionary<string, object>();

        public AndroidJavaObject(string className, params object[] args) { ClassName = className; }

        public string ClassName { get; private set; }

        public T Get<T>(string fieldName) { return fields.TryGetValue(fieldName, out object v) ? (T)v : default(T); }

        public T Call<T>(string methodName, params object[] args)
        {
            return (T)(object)new AndroidJavaObject(ClassName + "." + methodName);
        }

        public void Call(string methodName, params object[] args)
        {
            if (methodName == "getMetrics" && args.Length == 1 && args[0] is AndroidJavaObject metrics)
            {
                metrics.fields["xdpi"] = Screen.dpi;
                metrics.fields["ydpi"] = Screen.dpi;
            }
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }

        public T GetStatic<T>(string fieldName) { return (T)(object)new AndroidJavaObject(ClassName + "." + fieldName); }
    }
}
