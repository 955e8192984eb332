/*
 * Exposes two static functions meant for calls from native code: one multiplies two integers, the
 * other joins two pointed-to strings into a caller-supplied UTF-16 buffer.
 */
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

            string sJoined = pStr1 + pStr2;
            // apResultLen holds the capacity including the terminator, so 10 slots and a 15-char
            // join copy 9 chars and write back 10.
            int iCharsCopied = Math.Min(Marshal.ReadInt32(apResultLen) - 1, sJoined.Length);
            Marshal.Copy(sJoined.ToCharArray(), 0, apResult, iCharsCopied);
            Marshal.WriteInt16(apResult, iCharsCopied * 2, 0);
            Marshal.WriteInt32(apResultLen, iCharsCopied + 1);
            return 0;            
        }        
    }
}
