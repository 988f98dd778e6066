/*
 * Stand-in for the helpers of the OpenAPI.Net protocol library: account mode, monetary
 * conversion (volumes and amounts travel in 1/100 units), the loopback address of the broker
 * server stand-in, and the framing of messages on the wire.
 */
using System.Buffers.Binary;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace OpenAPI.Net.Helpers
{
    public enum Mode
    {
        Live,
        Demo
    }

    public static class MonetaryConverter
    {
        public static double FromMonetary(long value) => value / 100d;

        public static long ToMonetary(double value) => (long)Math.Round(value * 100, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Where the broker server stand-in listens. Read once from OPENAPI_HOST, OPENAPI_LIVE_PORT
    /// and OPENAPI_DEMO_PORT; tests may assign the properties in code.
    /// </summary>
    public static class OpenApiSettings
    {
        public static string Host { get; set; } = Environment.GetEnvironmentVariable("OPENAPI_HOST") ?? "127.0.0.1";

        public static int LivePort { get; set; } = ReadPort("OPENAPI_LIVE_PORT", 5035);

        public static int DemoPort { get; set; } = ReadPort("OPENAPI_DEMO_PORT", 5036);

        private static int ReadPort(string name, int fallback) =>
            int.TryParse(Environment.GetEnvironmentVariable(name), out var port) ? port : fallback;
    }

    /// <summary>
    /// Frames: a 4-byte big-endian length followed by a ProtoMessage envelope whose payloadType
    /// names the message inside it.
    /// </summary>
    public static class ProtoWire
    {
        private static readonly Dictionary<uint, MessageParser> Parsers = BuildParsers();

        public static uint GetPayloadType(IMessage message)
        {
            var field = message.Descriptor.FindFieldByName("payloadType");
            return field == null ? 0u : Convert.ToUInt32(field.Accessor.GetValue(message));
        }

        public static ProtoMessage Pack(IMessage message, uint payloadType, string clientMsgId = null)
        {
            var envelope = new ProtoMessage { PayloadType = payloadType, Payload = message.ToByteString() };
            if (!string.IsNullOrEmpty(clientMsgId)) envelope.ClientMsgId = clientMsgId;
            return envelope;
        }

        public static Task WriteAsync(Stream stream, IMessage message, uint payloadType, string clientMsgId = null) =>
            WriteAsync(stream, Pack(message, payloadType, clientMsgId));

        public static async Task WriteAsync(Stream stream, ProtoMessage envelope)
        {
            var body = envelope.ToByteArray();
            var frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            await stream.WriteAsync(frame);
            await stream.FlushAsync();
        }

        /// <summary>Returns null when the stream ends.</summary>
        public static async Task<ProtoMessage> ReadAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            var header = new byte[4];
            if (!await ReadExactly(stream, header, cancellationToken)) return null;

            var length = BinaryPrimitives.ReadInt32BigEndian(header);
            if (length < 0 || length > 16 * 1024 * 1024) throw new IOException($"Bad frame length {length}");

            var body = new byte[length];
            if (!await ReadExactly(stream, body, cancellationToken)) return null;
            return ProtoMessage.Parser.ParseFrom(body);
        }

        /// <summary>The message inside the envelope, or null for an unknown payload type.</summary>
        public static IMessage Unpack(ProtoMessage envelope) =>
            Parsers.TryGetValue(envelope.PayloadType, out var parser) ? parser.ParseFrom(envelope.Payload) : null;

        private static async Task<bool> ReadExactly(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(offset), cancellationToken);
                if (read == 0) return false;
                offset += read;
            }

            return true;
        }

        private static Dictionary<uint, MessageParser> BuildParsers()
        {
            var parsers = new Dictionary<uint, MessageParser>();
            foreach (MessageDescriptor descriptor in OpenApiMessagesReflection.Descriptor.MessageTypes)
            {
                if (descriptor.FindFieldByName("payloadType") == null || descriptor.Name == nameof(ProtoMessage)) continue;
                parsers[GetPayloadType(descriptor.Parser.ParseFrom(ByteString.Empty))] = descriptor.Parser;
            }

            return parsers;
        }
    }
}
