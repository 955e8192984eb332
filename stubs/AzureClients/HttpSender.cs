// Shared part of the stand-ins in this folder for the NuGet packages Microsoft.Azure.EventHubs and
// Microsoft.Azure.Devices.Client: reads their connection strings and POSTs each body over plain
// HTTP to the stand-in hub in stubs/Hub. Sign-in is not rebuilt: keys are accepted, not checked.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Azure
{
    internal class HttpSender
    {
        readonly HttpClient http = new HttpClient();
        readonly string url;

        internal HttpSender(string url)
        {
            this.url = url;
        }

        internal static Dictionary<string, string> Parse(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                throw new ArgumentException("The connection string is empty.", nameof(connectionString));
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                    throw new ArgumentException($"'{part}' is not a key=value pair.", nameof(connectionString));
                parts[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            return parts;
        }

        // A send after Close faults, since the disposed HttpClient refuses it.
        internal async Task PostAsync(byte[] body)
        {
            (await http.PostAsync(url, new ByteArrayContent(body))).EnsureSuccessStatusCode();
        }

        internal Task CloseAsync()
        {
            http.Dispose();
            return Task.CompletedTask;
        }
    }
}
