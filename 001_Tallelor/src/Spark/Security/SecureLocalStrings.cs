/*
 * Converts between plain strings and read-only SecureString values, and compares two SecureStrings
 * by copying each into an unmanaged BSTR. Every BSTR is zero-filled and freed in a finally block,
 * so the plaintext copy is cleared even when reading fails or a comparison returns early.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Tallelor.Spark.Security
{
    public static class SecureLocalStrings
    {
        public static SecureString ToSecureString(string input)
        {
            var secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            // Making the string read-only means callers cannot append to it afterwards; a null
            // input throws at the foreach before this point.
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }

        public static bool IsEqualTo(this SecureString? ss1, SecureString? ss2)
        {
            if (ss1 == null || ss2 == null)
                return false;

            var bstr1 = IntPtr.Zero;
            var bstr2 = IntPtr.Zero;
            try
            {
                bstr1 = Marshal.SecureStringToBSTR(ss1);
                bstr2 = Marshal.SecureStringToBSTR(ss2);
                // A BSTR stores its length in bytes in the four bytes just before the pointer, so
                // the loop compares byte by byte over that length; unequal lengths return false
                // without comparing any content.
                var length1 = Marshal.ReadInt32(bstr1, -4);
                var length2 = Marshal.ReadInt32(bstr2, -4);
                if (length1 == length2)
                {
                    for (var x = 0; x < length1; ++x)
                    {
                        var b1 = Marshal.ReadByte(bstr1, x);
                        var b2 = Marshal.ReadByte(bstr2, x);
                        if (b1 != b2) return false;
                    }
                }
                else return false;
                return true;
            }
            finally
            {
                if (bstr2 != IntPtr.Zero) Marshal.ZeroFreeBSTR(bstr2);
                if (bstr1 != IntPtr.Zero) Marshal.ZeroFreeBSTR(bstr1);
            }
        }
    }
}
