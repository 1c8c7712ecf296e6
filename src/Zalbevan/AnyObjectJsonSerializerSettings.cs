using Newtonsoft.Json;

namespace Zalbevan
{
    /// <summary>
    /// Serializer settings for requests of any shape exchanged with the Garlanix Actions Service.
    /// </summary>
    public class AnyObjectJsonSerializerSettings : JsonSerializerSettings
    {
        public AnyObjectJsonSerializerSettings()
        {
        }
    }
}
