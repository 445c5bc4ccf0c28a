/*
 * Lists field types, each tagged through DescriptionAttribute with a short code of byte width and
 * type letter. For example, Int32_4u carries "4u". Members number 0–9 in declaration order.
 */
using Tallelor.System.Hardware;
using Tallelor.Utility;
using System.ComponentModel;

namespace Tallelor.Storyboard
{
    public enum SBFieldType
    {
        [Description("4f")]
        Float_4f,

        [Description("8u")]
        Int64_8u,

        [Description("4u")]
        Int32_4u,

        [Description("2u")]
        Int16_2u,

        [Description("1u")]
        Int8_1u,

        [Description("8s")]
        SignedInt64_8s,

        [Description("4s")]
        SignedInt32_4s,

        [Description("2s")]
        SignedInt16_2s,

        [Description("1s")]
        SignedInt8_1s,

        [Description("1s")]
        String_1s,
    }
}
