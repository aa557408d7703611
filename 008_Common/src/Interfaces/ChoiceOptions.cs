/*
 * Bit flags for choice requests; DEFAULT is zero, so options combine with bitwise OR.
 */
using System;
namespace Common.Interfaces {
    [Flags]
    public enum ChoiceOptions {
        DEFAULT                         = 0x0,
        ALLOW_CUSTOM_CHOICE             = 0x1,
        ALLOW_MULTIPLE_CHOICE_SELECTION = 0x2,
    }
}
