/*
 * Reads the current weight from a scale over a serial port or TCP, using one of four request/reply
 * formats. A connect method first closes any open link, stores the requested ScaleType, opens the
 * port or socket and keeps its stream. When the type is Auto, it probes each format until one
 * answers. Update then sends the chosen format's request on that shared stream, waits, reads a
 * fixed-length reply and turns a fixed slice of it into a number. Connect must run before Update,
 * since Update relies on the stream and the client or port fields that connect sets.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using System.Globalization;

namespace DriverCAS_DB2_CI
{
    /// <summary>
    /// Contract implemented by DriverCAS; the class is also marked ComVisible so COM clients can
    /// use it.
    /// </summary>
    public interface IDriverCAS
    {
        /// <summary>
        /// Соединиться с весами по протоколу TCP/IP.
        /// </summary>
        /// <param name="scaleType">Укажите тип весов, для авто-выбора укажите ScaleType.Auto</param>
        /// <param name="ip">IP адрес компьютера в сети</param>
        /// <param name="userTimeout">Время в миллисекундах, через которое слетит таймаут подключения</param>
        void ConnectTCP(IPEndPoint ip, ScaleType scaleType, int userTimeout);
        /// <summary>
        /// Соединиться с весами по протоколу TCP/IP.
        /// </summary>
        /// <param name="scaleType">Укажите тип весов, для авто-выбора укажите ScaleType.Auto</param>
        /// <param name="ip">IP адрес компьютера в сети</param>
        /// <param name="port">Порт компьютера в сети</param>
        /// <param name="userTimeout">Время в миллисекундах, через которое слетит таймаут подключения</param>
        void ConnectTCP(string ip, int port, ScaleType scaleType, int userTimeout);
        /// <summary>
        /// Соединиться с весами по протоколу COM.
        /// </summary>
        /// <param name="scaleType">Укажите тип весов, для авто-выбора укажите ScaleType.Auto</param>
        /// <param name="port">Номер COM порта</param>
        void ConnectRS232(string port, ScaleType scaleType);
        
        
        /// <summary>
        /// Отсоединиться от весов.
        /// </summary>
        void Disconnect();
        /// <summary>
        /// Запросить вес у весов.
        /// </summary>
        /// <returns>Текущий вес, кг</returns>
        double Update();
    }

    /// <summary>
    /// Типы весов.
    /// </summary>
    public enum ScaleType
    {
        DB2 = 0x01,
        CI5010_F22_3 = 0x02,
        CI5010_F22_5 = 0x03,
        DB2_NEW = 0x04,

        /// <summary>
        /// Auto is a sentinel that no reading method handles; AutoSelectType replaces it with a
        /// concrete type before any weight is parsed.
        /// </summary>
        Auto = 0x0FFFFFFF,
    }

    [ComVisible(true)]
    public class DriverCAS : IDriverCAS
    {
        /// <summary>
        /// Only the baud rate is set on the serial port; every other line setting stays at the
        /// SerialPort defaults.
        /// </summary>
        const int baudRate = 9600;
        /// <summary>
        /// Used as the write or send timeout and also as the pause in milliseconds between sending
        /// a request and reading its reply.
        /// </summary>
        const int timeout = 100;
        /// <summary>
        /// Number of attempts Update makes before it reports the last error.
        /// </summary>
        const int retry = 3;

        TcpClient tcpClient;
        SerialPort serialPort;
        /// <summary>
        /// Every failure leaving a public method is this type; other exceptions are wrapped with
        /// their full ToString text as the message.
        /// </summary>
        public class DriverCASException : Exception 
        {
            public DriverCASException(string s) : base(s) { }
        };

        /// <summary>
        /// Shared by all reading methods; it is the serial port's BaseStream or the TCP client's
        /// network stream, whichever connect ran last.
        /// </summary>
        Stream stream;
        ScaleType type = ScaleType.Auto;

        #region Work-method
        public bool IsConnected 
        {
            get
            {
                // True when either link is up, so callers need not know which transport was used.
                if(IsTcpConnected||IsRsConnected)
                    return true;
                return false;
            }
        }
        public bool IsTcpConnected 
        {
            get 
            { 
                if(tcpClient==null)
                    return false;
                return tcpClient.Connected;
            }
        }
        public bool IsRsConnected 
        {
            get
            {
                if(serialPort==null)
                    return false;
                return serialPort.IsOpen;
            }
        }

        public ScaleType ScaleType 
        {
            get
            {
                return type;
            }
        }

        public void ConnectRS232(string port, ScaleType scaleType) 
        {
            try
            {
                Disconnect();
                type = scaleType;
                serialPort = new SerialPort(port, baudRate);
                // The 10 ms read timeout is short on purpose, so that the drain loops in the
                // reading methods end quickly with a timeout once no stale bytes remain.
                serialPort.ReadTimeout = 10;
                serialPort.WriteTimeout = timeout;
                serialPort.Open();

                stream = serialPort.BaseStream;

                AutoSelectType();
            }
            catch (Exception ex)
            {
                // A failed connect closes what it opened, so no link is left half-open.
                Disconnect();
                if (ex is DriverCASException)
                    throw ex;
                throw new DriverCASException(ex.ToString());                
            }
        }
        public void ConnectTCP(string ip, int port, ScaleType scaleType, int userTimeout) 
        {
            // IPAddress.Parse runs outside the try block in the other overload, so a badly formed
            // address surfaces as its own FormatException rather than a DriverCASException.
            ConnectTCP(new IPEndPoint(IPAddress.Parse(ip), port), scaleType, userTimeout);
        }
        
        public void ConnectTCP(IPEndPoint ip, ScaleType scaleType, int userTimeout)
        {
            try
            {
                Disconnect();
                type = scaleType;
                tcpClient = new TcpClient();
                tcpClient.ReceiveTimeout = 10;
                tcpClient.SendTimeout = timeout;
                // The connect is started asynchronously so that the caller's userTimeout can bound
                // it instead of the socket's default connect timeout.
                IAsyncResult async = tcpClient.BeginConnect(ip.Address, ip.Port, null, tcpClient);
                DateTime dtStart = DateTime.Now;
                // Spins until the connect completes or the timeout passes; for example, with
                // userTimeout 2000 the exception fires on the first check after 2 s. A connect
                // that completes with an error also ends the loop, and GetStream then throws
                // because the client is not connected.
                while(!async.IsCompleted)
                {
                    if((DateTime.Now - dtStart).TotalMilliseconds>userTimeout)
                        throw new Exception("User timeout!");
                }
                stream = tcpClient.GetStream();
                AutoSelectType();
            }
            catch (Exception ex)
            {
                // Closes the client, which also drops a connect still pending after the timeout.
                Disconnect();
                if (ex is DriverCASException)
                    throw ex;
                throw new DriverCASException(ex.ToString());
            }
        }

        /// <summary>
        /// Probes the formats in a fixed order: CI5010_F22_3, CI5010_F22_5, DB2, then DB2_NEW. The
        /// first type whose Update returns without an exception stays in type. Each probe goes
        /// through Update's retry loop, so a silent scale costs up to 12 request/reply cycles, each
        /// with at least a 100 ms pause. If all four fail, type is left at DB2_NEW and the
        /// exception is thrown to the connect method, which disconnects.
        /// </summary>
        void AutoSelectType() 
        {
            if (type == ScaleType.Auto)
            {
                try
                {
                    type = ScaleType.CI5010_F22_3;
                    Update();
                }
                catch
                {
                    try
                    {
                        type = ScaleType.CI5010_F22_5;
                        Update();
                    }
                    catch
                    {
                        try
                        {
                            type = ScaleType.DB2;
                            Update();
                        }
                        catch
                        {
                            try
                            {
                                type = ScaleType.DB2_NEW;
                                Update();
                            }
                            catch
                            {
                                throw new DriverCAS.DriverCASException("Не удалось определить тип весов!");
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Closes both transports and clears their fields, so the IsConnected checks and Update's
        /// connection check see no link.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient = null;
                }
                if (serialPort != null)
                {
                    serialPort.Close();
                    serialPort = null;
                }
            }
            catch (Exception ex)
            {
                if (ex is DriverCASException)
                    throw ex;
                throw new DriverCASException(ex.ToString());
            }
        }

        public double Update() 
        {
            for (int i = 0; i < retry; i++) 
            { 
                try
                {
                    // This check is inside the try block, so Update makes all three attempts
                    // before it reports a missing connection.
                    if (tcpClient == null && serialPort==null)
                        throw new DriverCASException("Не был вызван метод Connect перед вызовом метода Update.");
                    double w = 0;
                    switch (type)
                    { 
                        case ScaleType.DB2:
                            w = UpdateDB2();
                            break;
                        case ScaleType.DB2_NEW:
                            w = UpdateDB2_NEW();
                            break;
                        case ScaleType.CI5010_F22_3:
                            w = UpdateCI5010_F22_3();
                            break;
                        case ScaleType.CI5010_F22_5:
                            w = UpdateCI5010_F22_5();
                            break;
                        // Resolves the type first and then calls Update again, which now
                        // dispatches to a concrete reading method.
                        case ScaleType.Auto:
                            AutoSelectType();
                            w = Update();
                            break;
                    }
                    // A type value matching no case leaves w at 0, and that 0 is returned.
                    return w;
                }
                catch (Exception ex)
                {
                    if (i < retry - 1)
                        continue;
                    else
                    {
                        if (ex is DriverCASException)
                            throw ex;
                        throw new DriverCASException(ex.ToString());
                    }
                }
            }
            // The final loop pass always returns or throws, so this line is reached only if retry
            // is zero or less.
            throw new DriverCASException("Системная ошибка!");
        }

        /// <summary>
        /// Sends a one-byte request and expects exactly 22 bytes back, with 13 and 10 at indexes 20
        /// and 21.
        /// </summary>
        double UpdateCI5010_F22_5()
        {
            try
            {
                List<byte> data = new List<byte>();
                data.Add(0x01);

                byte[] full = new byte[22];

                try
                {
                    while (stream.Read(full, 0, 1) != 0) ;
                }
                catch { }
                stream.Write(data.ToArray(), 0, data.Count);
                Thread.Sleep(timeout);
                // A single Read must return the whole reply. If the bytes arrive split across
                // reads, the length check fails and Update retries.
                int l = stream.Read(full, 0, full.Length);
                if (l != full.Length || full[20] != 13 || full[21] != 10)
                    throw new DriverCASException("Error update CI protocol. No found end string.");

                String str = "";
                // Builds the number from bytes 9 to 16. Digits and minus are kept, a comma or
                // period becomes a period, and anything else, such as spaces, is dropped. For
                // example, " -12,34 " becomes "-12.34", which parses to -12.34. If the slice holds
                // no digits, double.Parse throws and the error is wrapped.
                for (int i = 9; i < 17; i++)
                {
                    char c = (char)full[i];
                    if ((c >= '0' && c <= '9') || c == '-')
                        str += c;
                    if (c == ',' || c == '.')
                        str += '.';
                }
                return double.Parse(str, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                if (ex is DriverCASException)
                    throw ex;
                throw new DriverCASException(ex.ToString());
            }
        }

        /// <summary>
        /// Same flow as UpdateCI5010_F22_5, but with a six-byte request and a 28-byte reply that
        /// ends with 13 and 10 at indexes 26 and 27.
        /// </summary>
        double UpdateCI5010_F22_3()
        {
            try
            {
                List<byte> data = new List<byte>();
                data.Add(48);
                data.Add(49);
                data.Add(82);
                data.Add(87);
                data.Add(13);
                data.Add(10);

                byte[] full = new byte[28];

                try
                {
                    while (stream.Read(full, 0, 1) != 0) ;
                }
                catch { }
                stream.Write(data.ToArray(), 0, data.Count);
                Thread.Sleep(timeout);
                int l = stream.Read(full, 0, full.Length);
                if (l != full.Length || full[26] != 13 || full[27] != 10)
                    throw new DriverCASException("Error update CI protocol. No found end string.");

                String str = "";
                // The weight field here is bytes 15 to 22, parsed with the same keep-digits rule.
                for (int i = 15; i < 23; i++)
                {
                    char c = (char)full[i];
                    if ((c >= '0' && c <= '9') || c == '-')
                        str += c;
                    if (c == ',' || c == '.')
                        str += '.';
                }
                return double.Parse(str, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                if (ex is DriverCASException)
                    throw ex;
                throw new DriverCASException(ex.ToString());
            }
        }

        /// <summary>
        /// Sends an eight-byte request and expects 16 bytes whose first two are 1 and 2. The weight
        /// is read from bytes 3 to 13.
        /// </summary>
        double UpdateDB2()
        {
            try
            {
                List<byte> data = new List<byte>();
                data.Add(0x01);
                data.Add(0x02);
                data.Add(0x01);
                data.Add(0xf2);
                data.Add(0xe2);
                data.Add(0x03);
                data.Add(0x04);
                data.Add(0x07);

                byte[] full = new byte[16];
                try
                {
                    while(stream.Read(full, 0, 1)!=0);
                }
                catch { }
                stream.Write(data.ToArray(), 0, data.Count);
                // Flush pushes the request out before the fixed pause, so the sleep measures time
                // after sending.
                stream.Flush();
                
                Thread.Sleep(timeout);
                int l = stream.Read(full, 0, full.Length);
                if (l != full.Length || full[0] != 1 || full[1] != 2)
                    throw new DriverCASException("Error update DB2 protocol. No found b[0] = SOH.\n LEN:"+l);
                String str = "";
                for(int i=3;i<14;i++)
                {
                    char c = (char)full[i];
                    if((c>='0'&&c<='9')||c=='-')
                        str+=c;
                    if(c==','||c=='.')
                        str+='.';
                }
                // The parsed value is divided by 100, so a field reading "001234" yields 1234 /
                // 100 = 12.34.
                return double.Parse(str, CultureInfo.InvariantCulture) / 100.0;
            }
            catch (Exception ex)
            {
                if (ex is DriverCASException)
                    throw ex;
                throw new DriverCASException(ex.ToString());
            }
        }

        /// <summary>
        /// Sends a two-byte request and expects 16 bytes starting 0x06, 0x01, 0x02. The weight is
        /// read from bytes 4 to 10 and returned without scaling.
        /// </summary>
        double UpdateDB2_NEW()
        {
            try
            {
                List<byte> data = new List<byte>();
                data.Add(0x05);
                data.Add(0x11);

                byte[] full = new byte[16];
                try
                {
                    while(stream.Read(full, 0, 1)!=0);
                }
                catch { }
                stream.Write(data.ToArray(), 0, data.Count);
                stream.Flush();

                Thread.Sleep(timeout);
                int l = stream.Read(full, 0, full.Length);
                if (l != full.Length || full[0] != 0x06 || full[1] != 0x01 || full[2] != 0x02)
                    throw new DriverCASException("Error update DB2 protocol. No found b[0] = 6.\n LEN:"+l+"\nb[0]="+full[0]+";b[1]="+full[1]);
                String str = "";
                for (int i = 4; i < 11; i++)
                {
                    char c = (char)full[i];
                    if ((c >= '0' && c <= '9') || c == '-')
                        str += c;
                    if (c == ',' || c == '.')
                        str += '.';
                }
                return double.Parse(str, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // A DriverCASException from the header check passes through unchanged, while parse
                // or stream errors are wrapped so that Update sees one exception type.
                if (ex is DriverCASException)
                    throw ex;
                throw new DriverCASException(ex.ToString());
            }
        }

        #endregion
    }
}
