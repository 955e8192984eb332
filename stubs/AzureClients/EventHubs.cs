// Stand-in for the NuGet package Microsoft.Azure.EventHubs, which is not served here: only the
// members that TextPipeAzure calls. An event's body goes to http://<Endpoint's authority>/<EntityPath>/messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Azure.EventHubs
{
    public class EventHubsConnectionStringBuilder
    {
        readonly Dictionary<string, string> parts;
        internal readonly Uri Endpoint;

        public EventHubsConnectionStringBuilder(string connectionString)
        {
            parts = HttpSender.Parse(connectionString);
            if (!parts.TryGetValue("Endpoint", out var endpoint) || !Uri.TryCreate(endpoint, UriKind.Absolute, out Endpoint))
                throw new ArgumentException("The connection string has no valid Endpoint.", nameof(connectionString));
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
        readonly HttpSender sender;

        EventHubClient(string url)
        {
            sender = new HttpSender(url);
        }

        public static EventHubClient CreateFromConnectionString(string connectionString)
        {
            var builder = new EventHubsConnectionStringBuilder(connectionString);
            if (string.IsNullOrEmpty(builder.EntityPath))
                throw new ArgumentException("The connection string has no EntityPath.", nameof(connectionString));
            return new EventHubClient($"http://{builder.Endpoint.Authority}/{builder.EntityPath}/messages");
        }

        public Task SendAsync(EventData eventData) => sender.PostAsync(eventData.Body);

        public Task CloseAsync() => sender.CloseAsync();
    }

    public class EventData
    {
        internal readonly byte[] Body;

        public EventData(byte[] array)
        {
            Body = array;
        }
    }
}
