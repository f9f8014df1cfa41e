// Stand-in for the SocketIOClient.Newtonsoft.Json package, which is not served: a serializer on Newtonsoft.Json.
using System.Collections.Generic;
using Newtonsoft.Json;
using SocketIOClient.JsonSerializer;

namespace SocketIOClient.Newtonsoft.Json;

public class NewtonsoftJsonSerializer : IJsonSerializer
{
    public JsonSerializeResult Serialize(object[] data) =>
        new() { Json = JsonConvert.SerializeObject(data), Bytes = new List<byte[]>() };

    public T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json);

    public T Deserialize<T>(string json, IList<byte[]> incomingBytes) => Deserialize<T>(json);
}
