/*
 * Builds a JSON-RPC 2.0 request string. The constructor makes a fresh Guid id, fills a
 * JsonRpcStruct with the method, the params and that id as text, and serializes it with Json.NET.
 * Callers then send ReadyJson and can match the reply by Id.
 */
using Newtonsoft.Json;
using System;

namespace Resto.Front.Plugins.Brilenor.Rpc
{
    class RpcRequestConstructor<T>
    {
        public string ReadyJson { get; set; }
        public Guid Id { get; set; }

        public RpcRequestConstructor(string method, T _params)
        {
            Id = Guid.NewGuid();
            JsonRpcStruct<T> req = new JsonRpcStruct<T>() { Jsonrpc = "2.0", Method = method, Params = _params, Id = Id.ToString() };
            ReadyJson = JsonConvert.SerializeObject(req);
        }
    }


    class JsonRpcStruct<T>
    {
        /// <summary>
        /// Json.NET writes these internal properties only because each one carries JsonProperty,
        /// and it writes them under the lowercase JSON-RPC member names.
        /// </summary>
        [JsonProperty("jsonrpc")]
        internal string Jsonrpc { get; set; }
        [JsonProperty("method")]
        internal string Method { get; set; }
        [JsonProperty("params")]
        internal T Params { get; set; }
        [JsonProperty("id")]
        internal string Id { get; set; }
    }
}
