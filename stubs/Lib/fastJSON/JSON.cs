// Stand-in for the fastJSON library, which no package registry serves: the members that src/
// calls, handing the work on to Newtonsoft.Json through CommonUtil.JSON.
namespace fastJSON
{
    public static class JSON
    {
        public static string ToJSON(object obj)
        {
            return CommonUtil.JSON.Stringify(obj);
        }

        public static object Parse(string json)
        {
            return CommonUtil.JSON.Decode(json);
        }
    }
}

namespace fastJSON
{
    /// <summary>
    /// fastJSON's serializer options; the members that src/ sets.
    /// </summary>
    public class JSONParameters
    {
        public bool UseEscapedUnicode = true;
    }
}
