// Stand-in for the Josie JSON library: JNode and JObject, handing on to Newtonsoft.Json.
using Newtonsoft.Json.Linq;

namespace Josie
{
    public class JNode
    {
        internal readonly JToken token;

        internal JNode(JToken token) { this.token = token; }

        internal static JNode Wrap(JToken token)
        {
            if (token == null) return null;
            return token is Newtonsoft.Json.Linq.JObject o ? new JObject(o) : new JNode(token);
        }

        public JNode this[string key]
        {
            get { return Wrap((token as Newtonsoft.Json.Linq.JObject)?[key]); }
        }

        /// A string value gives its text without quotes; anything else its JSON.
        public override string ToString()
        {
            return token.Type == JTokenType.String ? (string)token : token.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static explicit operator string(JNode node) { return node?.ToString(); }
    }

    public class JObject : JNode
    {
        public JObject() : base(new Newtonsoft.Json.Linq.JObject()) { }
        public JObject(string json) : base(Newtonsoft.Json.Linq.JObject.Parse(json)) { }
        internal JObject(Newtonsoft.Json.Linq.JObject o) : base(o) { }

        public bool TryGetValue(string key, out JNode value)
        {
            value = Wrap(((Newtonsoft.Json.Linq.JObject)token)[key]);
            return value != null;
        }
    }
}
