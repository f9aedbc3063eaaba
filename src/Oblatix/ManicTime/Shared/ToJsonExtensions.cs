using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

public static class ToJsonExtensions
{
    public static string ToJson(this object value)
    {
        return JsonConvert.SerializeObject(value);
    }
}
