/*
 * Computes a 32-bit hash of a string by reading its UTF-16 chars as int pairs and mixing alternate
 * ints into two running values. The service transfer helper uses it to turn a file name into an
 * upload id.
 */
namespace Tallelor.Utility
{
    internal class HashCode32
    {
        public static unsafe int GetHashCode32(string s)
        {
            fixed (char* str = s)
            {
                char* chPtr = str;
                int hash1 = 352654597;
                int hash2 = hash1;
                int* numPtr = (int*)chPtr;

                // Reads two chars per int, four chars per loop. The string's null terminator covers
                // odd lengths.
                for (int i = s.Length; i > 0; i -= 4)
                {
                    hash1 = ((hash1 << 5) + hash1 + (hash1 >> 27)) ^ numPtr[0];
                    if (i <= 2)
                    {
                        break;
                    }
                    hash2 = ((hash2 << 5) + hash2 + (hash2 >> 27)) ^ numPtr[1];
                    numPtr += 2;
                }
                // For an empty string the loop never runs, so the result comes from the two seeds
                // alone.
                return hash1 + (hash2 * 1566083941);
            }
        }
    }
}
