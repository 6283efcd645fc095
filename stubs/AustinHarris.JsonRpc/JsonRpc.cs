// Stand-in for AustinHarris.JsonRpc, the JSON-RPC 2.0 server library the plug-in answers the
// loyalty service's calls with. Written from the plug-in's calls: constructing a JsonRpcService
// subclass registers its [JsonRpcMethod] methods, and JsonRpcProcessor.Process answers a request
// text by calling the method with its params bound by Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AustinHarris.JsonRpc
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JsonRpcMethodAttribute : Attribute
    {
        public JsonRpcMethodAttribute(string name = null) { Name = name; }
        public string Name { get; }
    }

    public class JsonRpcException : Exception
    {
        public int code;
        public string message;
        public object data;

        public JsonRpcException(int code, string message, object data) : base(message)
        {
            this.code = code;
            this.message = message;
            this.data = data;
        }
    }

    public abstract class JsonRpcService
    {
        internal static readonly Dictionary<string, (object Target, MethodInfo Method)> Methods = new Dictionary<string, (object, MethodInfo)>();

        protected JsonRpcService()
        {
            var methods = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            lock (Methods)
                foreach (var method in methods)
                {
                    var attribute = method.GetCustomAttribute<JsonRpcMethodAttribute>();
                    if (attribute != null) Methods[attribute.Name ?? method.Name] = (this, method);
                }
        }
    }

    public static class JsonRpcProcessor
    {
        /// <summary>
        /// Unlike AustinHarris.JsonRpc, which passes context on so the called method can read it
        /// through JsonRpcContext, this stub ignores the context argument.
        /// </summary>
        public static Task<string> Process(string request, object context = null)
        {
            return Task.Run(() => Handle(request));
        }

        private static string Handle(string request)
        {
            JToken id = null;
            try
            {
                JObject call;
                // A batch request, a JSON array of calls that the library answers call by call,
                // fails here at JObject.Parse and gets a single -32700 parse error.
                try { call = JObject.Parse(request); }
                catch (JsonException e) { throw new JsonRpcException(-32700, "Parse error. " + e.Message, null); }
                id = call["id"];

                var name = (string)call["method"];
                (object Target, MethodInfo Method) entry = default;
                bool found;
                lock (JsonRpcService.Methods) found = name != null && JsonRpcService.Methods.TryGetValue(name, out entry);
                if (!found) throw new JsonRpcException(-32601, $"Method not found: {name}", null);

                var arguments = Bind(entry.Method.GetParameters(), call["params"]);
                object result;
                try { result = entry.Method.Invoke(entry.Target, arguments); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                return Answer(id, "result", result == null ? JValue.CreateNull() : JToken.FromObject(result));
            }
            catch (JsonRpcException e)
            {
                return Answer(id, "error", JToken.FromObject(new { code = e.code, message = e.message, data = e.data }));
            }
            catch (Exception e)
            {
                return Answer(id, "error", JToken.FromObject(new { code = -32603, message = e.Message, data = (object)null }));
            }
        }

        private static object[] Bind(ParameterInfo[] parameters, JToken @params)
        {
            var arguments = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                var token = @params is JObject named ? named[p.Name] : @params is JArray list && i < list.Count ? list[i] : null;
                try
                {
                    if (token != null && token.Type != JTokenType.Null)
                        arguments[i] = token.ToObject(p.ParameterType);
                    else if (p.HasDefaultValue)
                        arguments[i] = p.DefaultValue;
                    else if (p.ParameterType.IsValueType)
                        throw new JsonRpcException(-32602, $"Invalid params: {p.Name} is missing", null);
                }
                catch (Exception e) when (!(e is JsonRpcException))
                {
                    throw new JsonRpcException(-32602, $"Invalid params: {p.Name}. {e.Message}", null);
                }
            }
            return arguments;
        }

        private static string Answer(JToken id, string kind, JToken value)
        {
            var answer = new JObject { ["jsonrpc"] = "2.0", [kind] = value, ["id"] = id?.DeepClone() ?? JValue.CreateNull() };
            return answer.ToString(Formatting.None);
        }
    }
}
