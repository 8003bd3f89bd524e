/*
 * Holds one Modbus register's raw 16-bit words and turns them into display text according to
 * Format. The value getters switch on Format and call private converters, which combine the words
 * in Ushorts into a char, a 16- or 32-bit integer or a float. WordLength reports how many words
 * that format takes up. Ushorts and the derived members are left out of JSON, so the format, byte
 * order, export flag and label are what gets serialized.
 */
using System;
using System.Text.Json.Serialization;

namespace mbregdef
{
    public class MbRegister
    {
        #region Properties

        public RegisterType Format { get; set; }
        public Endianness Endianness { get; set; }


        /// <summary>
        /// This is recomputed from Ushorts on every read, and numbers use the current culture's
        /// ToString. A Format outside the six handled names throws ArgumentOutOfRangeException.
        /// </summary>
        [JsonIgnore]
        public string ValueString
        {
            get
            {
                switch (Format)
                {
                    case RegisterType.Ascii:
                        return ConvertToAscii();
                    case RegisterType.F32:
                        return ConvertToDouble().ToString();
                    case RegisterType.U32:
                        return ConvertToUInt32().ToString();
                    case RegisterType.S32:
                        // The 32-bit pattern is reinterpreted as signed in an unchecked context,
                        // so words {0xFFFF, 0xFFFF} give -1.
                        return ((int)ConvertToUInt32()).ToString();
                    case RegisterType.U16:
                        // Both words are combined through ConvertToInt, so {5, 0} gives 5 and {5,
                        // 1} gives 65541.
                        return ConvertToInt().ToString();
                    case RegisterType.S16:
                        // Only word 0 is read, as a two's-complement short, so 0xFFFF gives -1.
                        return ((short)Ushorts[0]).ToString();
                    default:
                        throw new ArgumentOutOfRangeException(nameof(Format), $"Not expected direction value: {Format}");
                }
            }
        }

        /// <summary>
        /// This matches ValueString except for F32, which is rounded to three decimals, so 1.0
        /// becomes 1.000.
        /// </summary>
        [JsonIgnore]
        public string ValueStringShort
        {
            get
            {
                switch (Format)
                {
                    case RegisterType.Ascii:
                        return ConvertToAscii();
                    case RegisterType.F32:
                        return ConvertToDouble().ToString("F3");
                    case RegisterType.U32:
                        return ConvertToUInt32().ToString();
                    case RegisterType.S32:
                        return ((int)ConvertToUInt32()).ToString();
                    case RegisterType.U16:
                        return ConvertToInt().ToString();
                    case RegisterType.S16:
                        return ((short)Ushorts[0]).ToString();
                    default:
                        throw new ArgumentOutOfRangeException(nameof(Format), $"Not expected direction value: {Format}");
                }
            }
        }

        private ushort[] ConvertFloatToUint16s(float floatValue)
        {
            var floatBytes = BitConverter.GetBytes(floatValue);
            return new ushort[]
            {
                BitConverter.ToUInt16(floatBytes, 0),
                BitConverter.ToUInt16(floatBytes, 2)
            };
        }
        /// <summary>
        /// buffer[0] is the high word, and its bytes go to positions 2 and 3. On a little-endian
        /// host, {0x3F80, 0x0000} gives bytes 00 00 80 3F, which is 1.0f.
        /// </summary>
        private float ConvertUint16sToFloat(ushort[] buffer)
        {
            byte[] floatBytes = new byte[4];

            var buffer1Bytes = BitConverter.GetBytes(buffer[1]);
            floatBytes[0] = buffer1Bytes[0];
            floatBytes[1] = buffer1Bytes[1];

            var buffer0Bytes = BitConverter.GetBytes(buffer[0]);
            floatBytes[2] = buffer0Bytes[0];
            floatBytes[3] = buffer0Bytes[1];

            return BitConverter.ToSingle(floatBytes, 0);
        }
        string ConvertToAscii() => Convert.ToChar(Ushorts[0]).ToString();
        int ConvertToInt() => 65536 * Ushorts[1] + Ushorts[0];
        /// <summary>
        /// Word 0 is the high half, and the UInt32 cast keeps 65536 * 65535 from overflowing int,
        /// so {1, 2} gives 65538.
        /// </summary>
        private uint ConvertToUInt32() => 65536 * (UInt32)Ushorts[0] + Ushorts[1];
        double ConvertToDouble() => ConvertUint16sToFloat(Ushorts);

        [JsonIgnore]
        public int WordLength => ToWordLength();

        /// <summary>
        /// The 32-bit formats take 2 words and the rest take 1. ModbusDefinition.WordLength sums
        /// these values.
        /// </summary>
        private int ToWordLength()
        {
            switch (Format)
            {
                case RegisterType.Ascii:
                    return 1;
                case RegisterType.F32:
                    return 2;
                case RegisterType.U32:
                    return 2;
                case RegisterType.S32:
                    return 2;
                case RegisterType.U16:
                    return 1;
                case RegisterType.S16:
                    return 1;
                default:
                    throw new ArgumentOutOfRangeException(nameof(Format), $"Not expected direction value: {Format}");
            }
        }

        /// <summary>
        /// A deserialized register starts from two zero words. The converters read indexes 0 and 1,
        /// so the array needs two elements even for one-word formats.
        /// </summary>
        [JsonIgnore]
        public UInt16[] Ushorts { get; set; } = new UInt16[2];
        public bool EnableExport { get; set; } = true;

        public string Label { get; set; } = "";

        #endregion

    }
}
