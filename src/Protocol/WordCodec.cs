/*
 * Packs and unpacks 32-bit values as low-word-first register pairs, and checks that an int fits a
 * single register.
 */
using System;

namespace LANSARIA.Protocol
{
    public static class WordCodec
    {
        /// <summary>
        /// The bits are reinterpreted without range checks, so (0xFFFE, 0xFFFF) gives −2.
        /// </summary>
        public static int ToI32(ushort lowWord, ushort highWord)
        {
            return unchecked((int)(((uint)highWord << 16) | lowWord));
        }

        public static uint ToU32(ushort lowWord, ushort highWord)
        {
            return ((uint)highWord << 16) | lowWord;
        }

        /// <summary>
        /// Returns [low, high], the inverse of ToI32; −2 splits into [0xFFFE, 0xFFFF].
        /// </summary>
        public static ushort[] SplitI32(int value)
        {
            uint raw = unchecked((uint)value);
            return [(ushort)(raw & 0xFFFF), (ushort)(raw >> 16)];
        }

        public static ushort[] SplitU32(uint value)
        {
            return [(ushort)(value & 0xFFFF), (ushort)(value >> 16)];
        }

        public static ushort ToWord(int value)
        {
            // Negative values throw here rather than wrapping.
            if (value is < 0 or > ushort.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "数值超出单个寄存器范围 0～65535");
            }

            return (ushort)value;
        }
    }
}
