// Stand-in for the NuGet package Microsoft.Azure.Devices.Client, which is not served here: only the
// members that TextPipeAzure calls. A message's body goes to http://<HostName>/devices/<DeviceId>/messages/events.
using System;
using System.Threading.Tasks;

namespace Microsoft.Azure.Devices.Client
{
    public class DeviceClient
    {
        readonly HttpSender sender;

        DeviceClient(string url)
        {
            sender = new HttpSender(url);
        }

        public static DeviceClient CreateFromConnectionString(string connectionString)
        {
            var parts = HttpSender.Parse(connectionString);
            if (!parts.TryGetValue("HostName", out var host) || !parts.TryGetValue("DeviceId", out var device))
                throw new ArgumentException("The connection string needs HostName and DeviceId.", nameof(connectionString));
            return new DeviceClient($"http://{host}/devices/{device}/messages/events");
        }

        public Task SendEventAsync(Message message) => sender.PostAsync(message.Body);

        public Task CloseAsync() => sender.CloseAsync();
    }

    public class Message
    {
        internal readonly byte[] Body;

        public Message(byte[] byteArray)
        {
            Body = byteArray;
        }
    }
}
