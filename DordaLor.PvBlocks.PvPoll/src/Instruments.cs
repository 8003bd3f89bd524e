/*
 * Holds the built-in catalogue of instrument Modbus definitions, each with a name, a start address
 * and an ordered register list. The ModbusDevices property is expression-bodied, so every read
 * builds a fresh list with fresh definitions and registers, and changes made to a returned object
 * are gone on the next read. ListDevicesCommand reads it only to print each Name in list order.
 */
using mbregdef;

namespace DordaLor.PvBlocks.PvPoll;

/// <summary>
/// Has no fields of its own; callers create an instance just to read ModbusDevices, and every
/// instance returns equal content.
/// </summary>
public class Instruments
{
    /// <summary>
    /// Returns five definitions in the order pvmon, ms57, mc20, tsh330, rr1070, and callers that
    /// iterate see that order. The names are distinct, so a lookup by Name matches at most one
    /// definition. ms57 and rr1070 carry identical 18-entry lists starting at address 0. mc20
    /// starts at 20 and tsh330 at 100, and each has three FLOAT32 registers with an explicit
    /// Endianness: BADCFEHG for mc20 and ABCD for tsh330. Registers without an explicit Endianness
    /// take MbRegister's own value.
    /// </summary>
    public List<ModbusDefinition> ModbusDevices
        => new List<ModbusDefinition>([
        new ModbusDefinition
{
    // pvmon starts at address 99 with six registers: Activity and Reserved as UINT8 excluded from
    // export, then Voltage, Current, Temperature and Irradiance as UINT16.
    Name = "pvmon",
    StartAddress = 99,
    MbRegisters = new List<MbRegister> {
            new MbRegister { Format = RegisterType.UINT8, Label = "Activity", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT16, Label = "Voltage" },
            new MbRegister { Format = RegisterType.UINT16, Label = "Current" },
            new MbRegister { Format = RegisterType.UINT16, Label = "Temperature" },
            new MbRegister { Format = RegisterType.UINT16, Label = "Irradiance" }, } },
        new ModbusDefinition
{
    Name = "ms57",
    StartAddress = 0x00,
    MbRegisters = new List<MbRegister> {
            new MbRegister { Format = RegisterType.UINT8, Label = "Model" },
            new MbRegister { Format = RegisterType.UINT8, Label = "Fixed Zero", EnableExport = false },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Comp. Irradiance" },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Sensor temperature" },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Xaxis tilt" },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Yaxis tilt" },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Raw Irradiance" },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Millivolt Irradiance" },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Temperature External" },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Humidity", EnableExport = false },} },
        new ModbusDefinition
    {
        Name = "mc20",
        StartAddress = 20,
        MbRegisters = new List<MbRegister>
    {
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Millivolts", Endianness = Endianness.BADCFEHG },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Irradiance", Endianness = Endianness.BADCFEHG },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Temperature", Endianness = Endianness.BADCFEHG }, } },
        new ModbusDefinition
{
    Name = "tsh330",
    StartAddress = 100,
    MbRegisters = new List<MbRegister> {
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Temperature", Endianness = Endianness.ABCD },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Humidity", Endianness = Endianness.ABCD },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Dewpoint", Endianness = Endianness.ABCD },} },

        new ModbusDefinition
{
    Name = "rr1070",
    StartAddress = 0,
    MbRegisters = new List<MbRegister> {
            new MbRegister { Format = RegisterType.UINT8, Label = "Model" },
            new MbRegister { Format = RegisterType.UINT8, Label = "Fixed Zero", EnableExport = false },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Comp. Irradiance" },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Sensor temperature" },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Xaxis tilt" },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Yaxis tilt" },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Raw Irradiance" },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Millivolt Irradiance" },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Temperature External" },
            new MbRegister { Format = RegisterType.FLOAT32, Label = "Humidity", EnableExport = false },
}} ]);

}
