// Stands in for the NModbus and NModbus.Serial packages, which no registry here serves: a Modbus RTU
// master that reads holding registers (function 0x03) over a serial port, and nothing more.
using System.IO.Ports;
using NModbus.Serial;

namespace NModbus
{
    public interface IModbusMaster
    {
        Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    }

    public class ModbusFactory
    {
        public IModbusMaster CreateRtuMaster(SerialPortAdapter adapter) => new RtuMaster(adapter.Port);
    }

    internal class RtuMaster : IModbusMaster
    {
        private const byte ReadHoldingRegisters = 0x03;
        private readonly SerialPort _port;

        public RtuMaster(SerialPort port)
        {
            _port = port;
        }

        public Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => Task.Run(() => Read(slaveAddress, startAddress, numberOfPoints));

        private ushort[] Read(byte unit, ushort start, ushort count)
        {
            byte[] request = WithCrc(new byte[] { unit, ReadHoldingRegisters, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count });
            _port.DiscardInBuffer();
            _port.Write(request, 0, request.Length);

            // Unit and function come first; an exception reply then holds one code, a normal one a
            // byte count and the data. Both end with the CRC.
            byte[] head = ReadBytes(2);
            bool exception = head[1] == (ReadHoldingRegisters | 0x80);
            byte[] body = ReadBytes(1);
            byte[] reply = head.Concat(body).Concat(ReadBytes(exception ? 2 : body[0] + 2)).ToArray();

            if (Crc(reply, reply.Length - 2) != (ushort)(reply[^2] | reply[^1] << 8))
                throw new IOException("Modbus reply has a bad CRC");
            if (reply[0] != unit)
                throw new IOException($"Modbus reply from unit {reply[0]}, expected {unit}");
            if (exception)
                throw new IOException($"Modbus exception reply, code {reply[2]}");
            if (reply[1] != ReadHoldingRegisters || reply[2] != count * 2)
                throw new IOException($"Modbus reply with function {reply[1]} and {reply[2]} bytes is not the one asked for");

            var words = new ushort[count];
            for (int i = 0; i < count; i++)
                words[i] = (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            return words;
        }

        /// <summary>
        /// Each Read waits up to the port's ReadTimeout and throws TimeoutException past it.
        /// </summary>
        private byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
                read += _port.Read(buffer, read, count - read);
            return buffer;
        }

        private static byte[] WithCrc(byte[] frame)
        {
            ushort crc = Crc(frame, frame.Length);
            return frame.Append((byte)crc).Append((byte)(crc >> 8)).ToArray();
        }

        /// <summary>
        /// CRC-16/Modbus: initial 0xFFFF, reflected polynomial 0xA001, sent low byte first.
        /// </summary>
        private static ushort Crc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}

namespace NModbus.Serial
{
    public class SerialPortAdapter : IDisposable
    {
        public SerialPortAdapter(SerialPort port)
        {
            Port = port;
        }

        internal SerialPort Port { get; }

        public void Dispose() => Port.Dispose();
    }
}
