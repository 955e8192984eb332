/*
 * Host invokes static methods of named assemblies by reflection, passing strings as native UTF-16
 * pointers and text outputs as a buffer plus a length pointer. NetDllTests uses it to check
 * Test_NetDLL1's TestFunc1 and TestFunc2.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace DllTests
{
    // Calls the DLLs' functions as the host does: by name, strings as native pointers.
    static class Host
    {
        /// <summary>
        /// The type is looked up as &lt;dll&gt;.&lt;cls&gt;, and non-public methods are found too.
        /// The null target makes the call static.
        /// </summary>
        public static object Call(string dll, string cls, string name, params object[] args) =>
            Assembly.Load(dll).GetType(dll + "." + cls)
                .GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(null, args);

        public static IntPtr Str(string s) => Marshal.StringToHGlobalAuto(s);

        // A text buffer of capacity characters, not zero-filled, with a terminator behind; and its length.
        public static (IntPtr buffer, IntPtr length) Buffer(int capacity)
        {
            var buffer = Marshal.AllocHGlobal(capacity * 2 + 2);
            // The 0xFF bytes read as U+FFFF characters, so text written without its own terminator
            // would show trailing junk.
            Marshal.Copy(Enumerable.Repeat((byte)0xFF, capacity * 2).ToArray(), 0, buffer, capacity * 2);
            Marshal.WriteInt16(buffer, capacity * 2, 0);
            var length = Marshal.AllocHGlobal(4);
            // On entry, the length holds the capacity in characters.
            Marshal.WriteInt32(length, capacity);
            return (buffer, length);
        }
    }

    public class NetDllTests
    {
        [Fact]
        public void TestFunc1_Multiplies() => Assert.Equal(42, Host.Call("Test_NetDLL1", "Tests", "TestFunc1", 6, 7));

        [Fact]
        public void TestFunc2_JoinsIntoTheBufferCutToItsCapacity()
        {
            // Joining "abc" and "def" gives "abcdef", length 7. With capacity 5, only 4 characters
            // fit, "abcd", and the length is 5 including the terminator.
            foreach (var (capacity, text) in new[] { (256, "abcdef"), (5, "abcd") })
            {
                var (buffer, length) = Host.Buffer(capacity);
                Assert.Equal((byte)0, Host.Call("Test_NetDLL1", "Tests", "TestFunc2", Host.Str("abc"), Host.Str("def"), buffer, length));
                Assert.Equal((text, text.Length + 1), (Marshal.PtrToStringUni(buffer), Marshal.ReadInt32(length)));
            }
        }
    }
}
