// Plays the host program's part: reads calls such as TextPipeAzure!Azure.send_message("x"), one a line,
// and calls the function by name, strings as native pointers. The pointers that a line leaves out are
// the host's outputs: the last two a text buffer and its capacity (256), any before them an int.
// It prints what the function returns, then the outputs.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

string line;
while ((line = Console.ReadLine()) != null)
{
    var call = Regex.Match(line, @"^(\w+)!(\w+)\.(\w+)\((.*)\)$");
    var dll = call.Groups[1].Value;
    var method = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, dll + ".dll")).GetType(dll + "." + call.Groups[2].Value)
        .GetMethod(call.Groups[3].Value, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
    var given = Regex.Matches(call.Groups[4].Value, "\"([^\"]*)\"|-?\\d+");
    var values = method.GetParameters().Select((p, i) => i >= given.Count ? Marshal.AllocHGlobal(512)
        : p.ParameterType == typeof(int) ? int.Parse(given[i].Value) : (object)Marshal.StringToHGlobalAuto(given[i].Groups[1].Value)).ToArray();
    if (values.Length > given.Count)
        Marshal.WriteInt32((IntPtr)values[^1], 256);
    var result = method.Invoke(null, values);
    var outputs = values.Skip(given.Count).Select((p, i) => given.Count + i == values.Length - 2 ? Marshal.PtrToStringUni((IntPtr)p) : Marshal.ReadInt32((IntPtr)p).ToString());
    Console.WriteLine($"{call.Groups[3].Value}: {string.Join(" | ", outputs.Prepend(result?.ToString() ?? "-"))}");
}
