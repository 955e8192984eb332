using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Test_NetDLL1
{
    public class Tests
    {
		public static int TestFunc1(int a, int b)
        {
            return a * b;
        }
        
		public static byte TestFunc2(IntPtr apStr1, IntPtr apStr2, IntPtr apResult, IntPtr apResultLen)
        {
            string pStr1 = Marshal.PtrToStringAuto(apStr1);
            string pStr2 = Marshal.PtrToStringAuto(apStr2);

            string t = pStr1 + pStr2;
            // Capacity counts the terminator, so one slot is kept free; a capacity of 5 with
            // "abcdef" copies 4 characters and reports 5.
            int ad = Math.Min(Marshal.ReadInt32(apResultLen) - 1, t.Length);
            Marshal.Copy(t.ToCharArray(), 0, apResult, ad);
            Marshal.WriteInt16(apResult, ad * 2, 0);
            Marshal.WriteInt32(apResultLen, ad + 1);
            return 0;            
        }        
    }
}
