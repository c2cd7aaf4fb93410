using Newtonsoft.Json;
using MelsaRa.SafeErase.Function.Agent.Models;
using System;
using System.Text;

namespace MelsaRa.SafeErase.Function.Agent.Communication
{
    /// <summary>
    /// Handles serialization and deserialization of IPC messages.
    /// </summary>
    public static class MessageProtocol
    {
        /// <summary>
        /// These settings are shared by all four methods, so both directions agree: null properties
        /// are left out when writing, and each message is compact JSON.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        /// <summary>
        /// Serializes an agent request to JSON bytes.
        /// </summary>
        /// <param name="request">The request to serialize.</param>
        /// <returns>UTF-8 encoded JSON bytes.</returns>
        public static byte[] SerializeRequest(AgentRequest request)
        {
            // Rejected here because SerializeObject would otherwise emit the literal "null" as a
            // message.
            ArgumentNullException.ThrowIfNull(request);

            var json = JsonConvert.SerializeObject(request, JsonSettings);
            // GetBytes writes no byte-order mark, so the payload starts directly with JSON.
            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Deserializes JSON bytes to an agent response.
        /// </summary>
        /// <param name="data">UTF-8 encoded JSON bytes.</param>
        /// <returns>Deserialized response.</returns>
        public static AgentResponse DeserializeResponse(byte[] data)
        {
            // Empty input is refused before decoding. Malformed JSON throws from the JSON library
            // instead.
            if (data == null || data.Length == 0)
                throw new ArgumentException("Data cannot be null or empty", nameof(data));

            var json = Encoding.UTF8.GetString(data);
            // A body of just "null" or whitespace deserializes to null. It is turned into an
            // exception so callers never receive null.
            return JsonConvert.DeserializeObject<AgentResponse>(json, JsonSettings)
                ?? throw new InvalidOperationException("Failed to deserialize response");
        }

        /// <summary>
        /// Deserializes JSON bytes to an agent request.
        /// </summary>
        /// <param name="data">UTF-8 encoded JSON bytes.</param>
        /// <returns>Deserialized request.</returns>
        public static AgentRequest DeserializeRequest(byte[] data)
        {
            if (data == null || data.Length == 0)
                throw new ArgumentException("Data cannot be null or empty", nameof(data));

            var json = Encoding.UTF8.GetString(data);
            return JsonConvert.DeserializeObject<AgentRequest>(json, JsonSettings)
                ?? throw new InvalidOperationException("Failed to deserialize request");
        }

        /// <summary>
        /// Serializes an agent response to JSON bytes.
        /// </summary>
        /// <param name="response">The response to serialize.</param>
        /// <returns>UTF-8 encoded JSON bytes.</returns>
        public static byte[] SerializeResponse(AgentResponse response)
        {
            ArgumentNullException.ThrowIfNull(response);

            var json = JsonConvert.SerializeObject(response, JsonSettings);
            return Encoding.UTF8.GetBytes(json);
        }
    }
}
