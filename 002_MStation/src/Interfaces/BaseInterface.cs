/*
 * Shared helpers for endpoint classes: reading a request body as text, and converting an object to
 * another type by serializing it to JSON and deserializing the result.
 */
using System.Text.Json;

namespace MStation.Interfaces;

public class BaseInterface
{
    protected async Task<string> GetRequestBody(HttpRequest req)
    {
        StreamReader reader = new StreamReader(req.Body);
        return await reader.ReadToEndAsync();
    }

    protected T? Cast<T>(object? obj)
    {
        string vstr = JsonSerializer.Serialize(obj);
        return JsonSerializer.Deserialize<T>(vstr);
    }

    public List<Delegate> handlers = new List<Delegate>();
}
