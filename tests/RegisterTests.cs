using mbregdef;

namespace PvPoll.Tests;

public class RegisterTests
{
    private static MbRegister Register(RegisterType format, params ushort[] words) => new() { Format = format, Ushorts = words };

    [Fact]
    public void ValuesFollowEachFormatsWordOrder()
    {
        // 1.5f is 0x3FC00000: word 0 holds the high half.
        Assert.Equal("1.5", Register(RegisterType.F32, 0x3FC0, 0x0000).ValueString);
        Assert.Equal("1.500", Register(RegisterType.F32, 0x3FC0, 0x0000).ValueStringShort);
        Assert.Equal("65538", Register(RegisterType.U32, 1, 2).ValueString);
        // Signed formats: word 0 is the high half of an S32, as of a U32, and an S16 keeps its sign.
        Assert.Equal("-131071", Register(RegisterType.S32, 0xFFFE, 0x0001).ValueStringShort);
        Assert.Equal("-1", Register(RegisterType.S16, 0xFFFF, 0).ValueString);
        Assert.Equal("7", Register(RegisterType.U16, 7, 0).ValueString);
        Assert.Equal("A", Register(RegisterType.Ascii, 65, 0).ValueStringShort);

        var definition = new ModbusDefinition { MbRegisters = [Register(RegisterType.F32), Register(RegisterType.UINT8), Register(RegisterType.U32), Register(RegisterType.Ascii)] };
        Assert.Equal(6, definition.WordLength);
    }
}
