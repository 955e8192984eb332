using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

namespace DllTests
{
    // Azure's state is static: its tests stay in this one class, which xunit runs one at a time.
    // Each test starts the stand-in hub on a free loopback port and reads the lines it prints.
    public class AzureTests : IDisposable
    {
        readonly Process hub;
        readonly BlockingCollection<string> lines = new();
        readonly string address;

        public AzureTests()
        {
            // Port 0 lets the OS pick a free port. The probe is stopped again so that the hub can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            address = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The hub is started from Hub.dll in the test output folder. The prefix ends in a
            // slash, as HttpListener requires.
            hub = Process.Start(new ProcessStartInfo("dotnet", $"{AppContext.BaseDirectory}Hub.dll http://{address}/") { RedirectStandardOutput = true });
            // A null Data marks the end of the hub's output, so it is not queued as a line.
            hub.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            hub.BeginOutputReadLine();
            // Tests must not send until the hub is listening, or their first request could find no
            // listener.
            Expect($"Hub listening on http://{address}/");
        }

        public void Dispose() => hub.Kill();

        /// <summary>
        /// Takes the next printed line, waiting up to 10 seconds, so the expected lines must be
        /// given in the order the hub prints them.
        /// </summary>
        void Expect(string line)
        {
            Assert.True(lines.TryTake(out var printed, 10000), "the hub printed nothing");
            Assert.Equal(line, printed);
        }

        static void ErrorArrives() => Assert.True(SpinWait.SpinUntil(() => LastError().code != 0, 10000));

        static object Azure(string name, params object[] args) => Host.Call("TextPipeAzure", "Azure", name, args);

        /// <summary>
        /// Returns the code, the text written into a buffer of the given capacity, and the length
        /// written back.
        /// </summary>
        static (int code, string message, int length) LastError(int capacity = 256)
        {
            var code = Marshal.AllocHGlobal(4);
            var (buffer, length) = Host.Buffer(capacity);
            Azure("GetLastDLLError", code, buffer, length);
            return (Marshal.ReadInt32(code), Marshal.PtrToStringUni(buffer), Marshal.ReadInt32(length));
        }

        [Fact]
        public void TestException_IsHandedOnByGetLastDLLError()
        {
            var code = (int)Azure("TestException");
            Assert.NotEqual(0, code);
            Assert.Equal((code, "Custom test exception :)", 25), LastError());
            // The message is 24 characters, so the full read reports 25 including the terminator.
            // With capacity 7, only 6 characters fit, "Custom", and the length is 7.
            Assert.Equal((code, "Custom", 7), LastError(7));
        }

        [Fact]
        public void SendMessageAndSendLots_ReachTheHub()
        {
            Assert.Equal(0, Azure("config", Host.Str($"Endpoint=sb://{address}/;SharedAccessKeyName=k;SharedAccessKey=a2V5"), Host.Str("hub1")));
            Assert.Equal(0, Azure("connect"));
            Assert.Equal(0, Azure("send_message", Host.Str("hello")));
            Expect("/hub1/messages hello");
            // send_lots 3 must deliver the bodies "Message 0" to "Message 2" in that order.
            Assert.Equal(0, Azure("send_lots", 3));
            for (int i = 0; i < 3; i++)
                Expect($"/hub1/messages Message {i}");
        }

        [Fact]
        public void EmptyHubName_KeepsTheConnectionStringsEntityPath()
        {
            // An empty hub name leaves EntityPath=hub2 in the connection string in effect.
            Azure("config", Host.Str($"Endpoint=sb://{address}/;EntityPath=hub2"), Host.Str(""));
            Assert.Equal(0, Azure("connect"));
            Azure("send_message", Host.Str("hello"));
            Expect("/hub2/messages hello");
        }

        [Fact]
        public void BadConnectionStrings_GiveTheErrorsCode()
        {
            // An empty connection string only fails at connect, with a message containing "empty".
            // A HostName without a DeviceId fails iot_connect at once.
            Azure("config", Host.Str(""), Host.Str(""));
            Assert.NotEqual(0, Azure("connect"));
            Assert.Contains("empty", LastError().message);
            Assert.NotEqual(0, Azure("iot_connect", Host.Str("HostName=x")));
            Assert.Contains("DeviceId", LastError().message);
        }

        [Fact]
        public void SendsAfterDisconnect_Fail()
        {
            Azure("config", Host.Str($"Endpoint=sb://{address}/"), Host.Str("hub1"));
            Azure("connect");
            Assert.Equal(0, Azure("disconnect"));
            // Once disconnected, send_message returns a nonzero code and sets a message.
            Assert.NotEqual(0, Azure("send_message", Host.Str("late")));
            Assert.NotEmpty(LastError().message);
            Azure("config", Host.Str(""), Host.Str(""));
            // send_lots still returns 0 here, so its failure is checked only through the last
            // error.
            Assert.Equal(0, Azure("send_lots", 1));
            ErrorArrives();
        }

        [Fact]
        public void IotSendMessage_ReachesTheHubUntilDisconnect()
        {
            // The IoT client posts to /devices/<DeviceId>/messages/events on the HostName.
            Assert.Equal(0, Azure("iot_connect", Host.Str($"HostName={address};DeviceId=dev1;SharedAccessKey=a2V5")));
            Assert.Equal(0, Azure("iot_send_message", Host.Str("any"), Host.Str("temp 21")));
            Expect("/devices/dev1/messages/events temp 21");
            Assert.Equal(0, Azure("iot_disconnect"));
            // The result of this late send is not checked; only the error that follows is awaited.
            Azure("iot_send_message", Host.Str("any"), Host.Str("late"));
            ErrorArrives();
        }
    }
}
