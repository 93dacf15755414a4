/*
 * Exchanges text commands over a serial port: each command is written as a line, followed by a
 * fixed pause, then whatever bytes have arrived are read back as ASCII. All send overloads reach
 * the array version, which opens the port on demand and closes it after the batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Chimera
{
    public class SerialConnection : IDisposable
    {
        SerialPort _port;

        /// <summary>
        /// The write timeout also serves as the pause between writing a command and reading its
        /// reply, in milliseconds.
        /// </summary>
        const int _writeTimeout = 500;
        const int _readTimeout = 20*1000;

        public SerialConnection(
            string portName,
            int baudRate = 115200,
            Parity parity = Parity.None,
            int stopBit = 1,
            int dataBit = 8)
        {
            // The stop-bit count is cast directly to StopBits, so 1 maps to One and 2 to Two.
            _port = new SerialPort(portName, baudRate, parity, dataBit, (StopBits)stopBit);
            _port.ReadTimeout = _readTimeout;
            _port.WriteTimeout = _writeTimeout;
            _port.DtrEnable = true;
            _port.RtsEnable = true;
            _port.Handshake = Handshake.None;
        }

        public void Dispose()
        {
            if (_port.IsOpen) _port.Close();
            _port.Dispose();
        }

        public void open()
        {
            Debug.WriteLine("IsOpen=" + _port.IsOpen, "SerialConnection.open");
            _port.Open();
        }

        public void close()
        {
            Debug.WriteLine("IsOpen=" + _port.IsOpen, "SerialConnection.close");
            _port.Close();
        }

        /// <summary>
        /// Reads only bytes already buffered, looping until none remain; it does not wait for more,
        /// so an empty result means nothing had arrived yet.
        /// </summary>
        public string read()
        {
            Debug.Write("SerialConnection.read: ");
            string rsp = "";

            try
            {
                int read = 0;
                byte[] buffer = new byte[_port.ReadBufferSize];
                while (_port.BytesToRead > 0)
                {
                    read = _port.Read(buffer, 0, buffer.Length);
                    rsp += Encoding.ASCII.GetString(buffer, 0, read);
                }

                Debug.WriteLine(rsp);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message, "SerialConnection.read$Exception");
            }

            return rsp;
        }

        public string[] send(string command)
        {
            return send(new string[] { command });
        }

        public string[] send(IEnumerable<string> commands)
        {
            return send(commands.ToArray());
        }

        public string[] send(string[] commands)
        {
            Debug.WriteLine(string.Join("\r\n", commands), "SerialConnection.send");
            string[] buff = new string[commands.Length];

            for (int i = 0, n = commands.Length; i < n; i++)
            {
                // Each slot starts empty so a failed command leaves an empty reply at its index,
                // keeping replies aligned with commands.
                buff[i] = "";
                try
                {
                    if (!_port.IsOpen) _port.Open();
                    _port.WriteLine(commands[i]);
                    Thread.Sleep(_writeTimeout);
                    
                    buff[i] = read();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message, "SerialConnection.send$Exception");
                }
            }

            // Closing after the batch means the next send reopens the port.
            if (_port.IsOpen) _port.Close();
            return buff;
        }
    }
}
