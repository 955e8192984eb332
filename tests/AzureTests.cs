using System.Runtime.InteropServices;
using Xunit;

namespace DllTests
{
    // Azure's state is static: its tests stay in this one class, which xunit runs one at a time.
    public class AzureTests
    {
        static object Azure(string name, params object[] args) => Host.Call("TextPipeAzure", "Azure", name, args);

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
            Assert.Equal((code, "Custom", 7), LastError(7));
        }
    }
}
