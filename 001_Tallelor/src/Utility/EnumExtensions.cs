using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Tallelor.Utility
{
    public static class EnumExtensions
    {
        public static String GetDescription<T>(this T enumerationValue)
            where T : struct
        {
            Type type = enumerationValue.GetType();
            // The struct constraint also admits non-enum value types, so the check happens at run
            // time.
            if (!type.IsEnum)
            {
                throw new ArgumentException("EnumerationValue must be of Enum type", "enumerationValue");
            }

            //Tries to find a DescriptionAttribute for a potential friendly name
            //for the enum
            MemberInfo[] memberInfo = type.GetMember(enumerationValue.ToString());
            // A value with no single named member, such as combined flags, finds nothing here and
            // falls back to ToString.
            if (memberInfo != null && memberInfo.Length > 0)
            {
                object[] attrs = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attrs != null && attrs.Length > 0)
                {
                    //Pull out the description value
                    return ((DescriptionAttribute)attrs[0]).Description;
                }
            }
            //If we have no description attribute, just return the ToString of the enum
            return enumerationValue.ToString();
        }
        /// <summary>
        /// Converts an Enum to its integer value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int EnumToInt<K>(this K value) where K : Enum
        {
            // Unboxing to int works only for enums whose underlying type is int. Any other
            // underlying type throws InvalidCastException.
            return (int)(object)value;
        }

        /// <summary>
        /// Converts an int to its enum Value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static K IntToEnum<K>(this int value)
        {
            // K must be an int-based enum. Values not defined in K are returned without error.
            return (K)(object)value;
        }
    }
}
