// Stand-in for the NuGet packages Microsoft.Azure.EventHubs and Microsoft.Azure.Devices.Client, not
// served here: only the members that TextPipeAzure calls. Each body is POSTed over plain HTTP to the
// stand-in hub in stubs/Hub. Keys are accepted, not checked: sign-in is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Azure.EventHubs
{
    public class EventHubsConnectionStringBuilder
    {
        readonly Dictionary<string, string> parts;
        internal readonly Uri Endpoint;

        public EventHubsConnectionStringBuilder(string connectionString)
        {
            parts = Sender.Parse(connectionString);
            if (!parts.TryGetValue("Endpoint", out var endpoint) || !Uri.TryCreate(endpoint, UriKind.Absolute, out Endpoint))
                throw new ArgumentException("The connection string has no valid Endpoint.");
        }

        public string EntityPath
        {
            get { return parts.TryGetValue("EntityPath", out var path) ? path : null; }
            set { parts["EntityPath"] = value; }
        }

        public override string ToString() => string.Join(";", parts.Select(p => p.Key + "=" + p.Value));
    }

    public class EventHubClient
    {
        readonly Sender sender;

        EventHubClient(string url) { sender = new Sender(url); }

        public static EventHubClient CreateFromConnectionString(string connectionString)
        {
            var builder = new EventHubsConnectionStringBuilder(connectionString);
            if (string.IsNullOrEmpty(builder.EntityPath))
                throw new ArgumentException("The connection string has no EntityPath.");
            // Only the endpoint's host and port are kept, and the sb scheme becomes plain http;
            // the real client speaks AMQP to the namespace instead.
            return new EventHubClient($"http://{builder.Endpoint.Authority}/{builder.EntityPath}/messages");
        }

        public Task SendAsync(EventData eventData) => sender.PostAsync(eventData.Body);

        public Task CloseAsync() => sender.CloseAsync();
    }

    public class EventData
    {
        internal readonly byte[] Body;

        public EventData(byte[] array) { Body = array; }
    }
}

namespace Microsoft.Azure.Devices.Client
{
    public class DeviceClient
    {
        readonly Sender sender;

        DeviceClient(string url) { sender = new Sender(url); }

        public static DeviceClient CreateFromConnectionString(string connectionString)
        {
            var parts = Sender.Parse(connectionString);
            if (!parts.TryGetValue("HostName", out var host) || !parts.TryGetValue("DeviceId", out var device))
                throw new ArgumentException("The connection string needs HostName and DeviceId.");
            return new DeviceClient($"http://{host}/devices/{device}/messages/events");
        }

        public Task SendEventAsync(Message message) => sender.PostAsync(message.Body);

        public Task CloseAsync() => sender.CloseAsync();
    }

    public class Message
    {
        internal readonly byte[] Body;

        public Message(byte[] byteArray) { Body = byteArray; }
    }
}

namespace Microsoft.Azure
{
    class Sender
    {
        readonly HttpClient http = new HttpClient();
        readonly string url;

        internal Sender(string url) { this.url = url; }

        internal static Dictionary<string, string> Parse(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                throw new ArgumentException("The connection string is empty.");
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                    throw new ArgumentException($"'{part}' is not a key=value pair.");
                parts[part.Substring(0, eq)] = part.Substring(eq + 1);
            }
            return parts;
        }

        // A send after CloseAsync faults, as the disposed HttpClient refuses it.
        internal async Task PostAsync(byte[] body) => (await http.PostAsync(url, new ByteArrayContent(body))).EnsureSuccessStatusCode();

        internal Task CloseAsync()
        {
            http.Dispose();
            return Task.CompletedTask;
        }
    }
}
