// Stand-in for NModbus4's Modbus.Device.ModbusSerialMaster (NModbus4 is not served here): a small Modbus RTU
// master over a SerialPort with just the members the station calls. Real RTU frames with CRC-16; function
// codes 3 (holding registers) and 4 (input registers); an exception response or a timeout is raised as an error.
using System;
using System.IO;
using System.IO.Ports;

namespace Modbus.Device
{
    public class ModbusSerialTransport
    {
        private readonly SerialPort _port;

        internal ModbusSerialTransport(SerialPort port) { _port = port; }

        /// <summary>Milliseconds to wait for each part of a response before a TimeoutException.</summary>
        public int ReadTimeout { get; set; } = 1000;

        /// <summary>
        /// Each request is sent once, and the first failure throws. NModbus4's transport retries a
        /// failed request, three times by default, and rejects more than 125 registers with an
        /// ArgumentException; this stub does neither.
        /// </summary>
        internal ushort[] ReadRegisters(byte slaveAddress, byte functionCode, ushort startAddress, ushort numberOfPoints)
        {
            byte[] request = WithCrc(new byte[] { slaveAddress, functionCode, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints });
            _port.ReadTimeout = ReadTimeout;
            _port.DiscardInBuffer();
            _port.Write(request, 0, request.Length);

            byte[] head = ReadExactly(3);
            if (head[0] != slaveAddress)
                throw new IOException($"Modbus response from slave {head[0]}, expected {slaveAddress}.");
            // An exception response is thrown here as an IOException, whereas NModbus4 throws its
            // SlaveException.
            if (head[1] == (functionCode | 0x80))
            {
                CheckCrc(head, ReadExactly(2));
                throw new IOException($"Modbus slave {slaveAddress} answered function {functionCode} with exception code {head[2]}.");
            }
            if (head[1] != functionCode || head[2] != numberOfPoints * 2)
                throw new IOException($"Unexpected Modbus response (function {head[1]}, {head[2]} bytes).");

            byte[] rest = ReadExactly(head[2] + 2);
            byte[] frame = new byte[3 + head[2]];
            Array.Copy(head, frame, 3);
            Array.Copy(rest, 0, frame, 3, head[2]);
            CheckCrc(frame, new[] { rest[head[2]], rest[head[2] + 1] });

            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)((frame[3 + 2 * i] << 8) | frame[4 + 2 * i]);
            return registers;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
                read += _port.Read(buffer, read, count - read); // throws TimeoutException after ReadTimeout
            return buffer;
        }

        private static void CheckCrc(byte[] frame, byte[] crc)
        {
            ushort expected = Crc16(frame, frame.Length);
            if (crc[0] != (byte)expected || crc[1] != (byte)(expected >> 8))
                throw new IOException("Modbus response failed its CRC check.");
        }

        private static byte[] WithCrc(byte[] frame)
        {
            ushort crc = Crc16(frame, frame.Length);
            byte[] result = new byte[frame.Length + 2];
            frame.CopyTo(result, 0);
            result[frame.Length] = (byte)crc;
            result[frame.Length + 1] = (byte)(crc >> 8);
            return result;
        }

        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }

    public class ModbusSerialMaster
    {
        private ModbusSerialMaster(ModbusSerialTransport transport) { Transport = transport; }

        public ModbusSerialTransport Transport { get; }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort) => new ModbusSerialMaster(new ModbusSerialTransport(serialPort));

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => Transport.ReadRegisters(slaveAddress, 3, startAddress, numberOfPoints);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => Transport.ReadRegisters(slaveAddress, 4, startAddress, numberOfPoints);
    }
}
