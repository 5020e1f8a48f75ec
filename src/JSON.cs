/*
 * Static wrappers that convert JSON text to a requested type and objects back to JSON, using
 * Newtonsoft.Json's default settings.
 */
using Newtonsoft.Json;

namespace GALRIVIO.JsonWebService
{


    public class JSON
    {
        public static DataType Deserialize<DataType>(string source)
        {
            return JsonConvert.DeserializeObject<DataType>(source);

        }

        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

    }
}
