namespace Tallelor.Utility
{
    /// <summary>
    /// Hash that gives the same value on every run, unlike string.GetHashCode, which .NET
    /// randomizes per process, so ids stay stable.
    /// </summary>
    internal class HashCode32
    {
        public static unsafe int GetHashCode32(string s)
        {
            fixed (char* str = s)
            {
                char* chPtr = str;
                int num = 352654597;
                int num2 = num;
                int* numPtr = (int*)chPtr;

                // Reads two chars per int, four chars per loop. The string's null terminator covers
                // odd lengths.
                for (int i = s.Length; i > 0; i -= 4)
                {
                    num = ((num << 5) + num + (num >> 27)) ^ numPtr[0];
                    if (i <= 2)
                    {
                        break;
                    }
                    num2 = ((num2 << 5) + num2 + (num2 >> 27)) ^ numPtr[1];
                    numPtr += 2;
                }
                return num + (num2 * 1566083941);
            }
        }
    }
}
