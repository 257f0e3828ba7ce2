using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PCSolver.Core
{
    /// <summary>
    /// 결과 파일·되돌리기 기록용 얇은 수단. Newtonsoft.Json 하나에만 기댄다.
    /// 한곳에서 읽고 쓰므로 표기가 흩어지지 않는다.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// One shared settings object, so records are written and read with identical options.
        /// </summary>
        static JsonSerializerSettings Build()
        {
            return new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                DateParseHandling = DateParseHandling.None,      // 읽을 때마다 시각이 바뀌지 않게 문자열로 둔다
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                TypeNameHandling = TypeNameHandling.None,        // 안전하지 않은 형식 이름을 읽지 않는다
                Converters = { new StringEnumConverter() }       // 열거형은 숫자가 아니라 이름으로 저장한다
            };
        }

        static readonly JsonSerializerSettings Settings = Build();

        public static string Serialize(object value) { return JsonConvert.SerializeObject(value, Settings); }

        public static T Deserialize<T>(string json) { return JsonConvert.DeserializeObject<T>(json, Settings); }

        /// <summary>한곳에서 파일에 쓴다. BOM 을 붙일지는 호출자가 정한다.</summary>
        public static void WriteFile(string path, object value, bool withBom)
        {
            System.IO.File.WriteAllText(path, Serialize(value), new UTF8Encoding(withBom));
        }

        public static T ReadFile<T>(string path)
        {
            // Reads as UTF-8. Unlike TryRead, this applies no size limit and no BOM trimming.
            return Deserialize<T>(System.IO.File.ReadAllText(path, new UTF8Encoding(false)));
        }
    }
}
