using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalbevan
{
    /// <summary>
    /// A request as it arrives. It keeps every JSON member it was read from, so serializing it
    /// gives the same members back.
    /// </summary>
    public class ZalbevanMessageRequest
    {
        [JsonExtensionData]
        private IDictionary<string, JToken> members = new Dictionary<string, JToken>();
    }
}
