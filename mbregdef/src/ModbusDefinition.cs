/*
 * Defines the register formats and byte orders, plus a named block of registers that starts at a
 * Modbus address and whose length is the sum of its registers' word lengths.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace mbregdef
{
    public enum RegisterType
    {
        U16,
        S16,
        U32,
        S32,
        F32,
        Ascii,
        // Names the layouts use: a one-word UINT8 is read as one 16-bit word.
        UINT8 = U16,
        UINT16 = U16,
        FLOAT32 = F32
    }

    public enum Endianness
    {
        BigEndian,
        LittleEndian,
        BigEndianByteSwap,
        LittleEndianByteSwap,
        ABCD = BigEndian,
        BADCFEHG = BigEndianByteSwap
    }


    public class ModbusDefinition
    {
        public ushort StartAddress { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public ushort WordLength => (ushort)MbRegisters.Sum(register => register.WordLength);
        public string Name { get; set; } = "";
        public List<MbRegister> MbRegisters { get; set; } = new List<MbRegister>();
    }
}
