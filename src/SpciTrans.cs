using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.Threading;
using System.Linq;

namespace SPCITrans
{
    public class SpciTrans
    {
        #region Public API 
        
        /// <summary>
        /// Private, so the single instance is created only through Instance(). Logging settings are
        /// read once here and are fixed for the process lifetime.
        /// </summary>
        private SpciTrans()
        {
            SetLogingParams(out loglevel, out logfileWriter, out logging);
            commContexts = new Dictionary<String, SerialCommContext>();
        }

        /// <summary>
        /// Finalizer cleanup closes and disposes every registered port. Errors are swallowed
        /// because exceptions must not escape a finalizer.
        /// </summary>
        ~SpciTrans() 
        {
            foreach ( KeyValuePair<String, SerialCommContext> kvPair in commContexts ) 
            {
                SerialPort port = kvPair.Value.SerialPort;
                try 
                {
                    port.Close();
                    port.Dispose();
                }
                catch { }
            }
            commContexts.Clear();
        }


        /// <summary>
        /// This call is used to create an instance of the SpciTrans object. This call should be made before any of the other public
        /// API functions are called.
        /// </summary>
        public static SpciTrans Instance() 
        {
            lock ( syncObj ) 
            {
                if (instance == null) 
                {
                    instance = new SpciTrans();
                }
            }
            return instance;
        }


        /// <summary>
        /// This method is used to open a scanner connection on the specified COM port number.
        /// </summary>
        /// <param name="portNumber"> COM port number where the scanner is connected to.
        /// This value can any positive value. For example, if the host computer has a
        /// RS-232 COM port, it is COM1, and if the host computer has a USB port, it will
        /// typically be COM5.
        /// </param>
        /// 
        /// <param name="context"> An object to represent the established connection with the scanner
        /// on the specificied port. To obtain this value, the caller must provide a empty
        /// SerialCommContext (null) and the value will be populted when the returned status
        /// is <see cref="DeviceOpenStatus.Success"/>
        /// </param>
        /// 
        /// <returns> <br> <see cref="DeviceOpenStatus.Success"/> - The connection was successfully obtained on the specified port </br>
        ///          <br> <see cref="DeviceOpenStatus.IOError"/> - An error occurred trying to connect to the specified port </br>
        ///          <br> <see cref="DeviceOpenStatus.AccessDenied"/> - A connection was attempted on the specified port but was denied. This may occur if another application is holding a connection exclusively, such as Hyperterminal </br>
        ///          <br> <see cref="DeviceOpenStatus.ArgumentOutofRange"/> - An invalid argument was detected while trying to create connection on the specified port </br>
        ///          <br> <see cref="DeviceOpenStatus.InvalidOperation"/> - An invalid operation was attempted on the specified port </br>
        ///          <br> <see cref="DeviceOpenStatus.InvalidParameter"/> - An invalid parameter was detected while trying to create connection on the specified port </br>
        ///          <br> <see cref="DeviceOpenStatus.UnknownError"/> - An unknown error occurred while trying to create connection on the specified port</br>
        /// </returns>
        public DeviceOpenStatus OpenDevice(int portNumber, out SerialCommContext context)
        {
            // Re-opening a port that is already registered returns the existing context. A second
            // reader thread is started only if that port is closed.
            context = null;

            // Port numbers start at 1. For example, 5 becomes "COM5".
            if (portNumber <= 0)
                return DeviceOpenStatus.InvalidParameter;

            String name = COM + portNumber;
            SerialPort port = null;
            lock (syncObj)
            {
                if (commContexts.TryGetValue(name, out context))
                {
                    port = context.SerialPort;
                }
                else
                {
                    try
                    {
                        // Fixed link settings: 9600 baud, 8 data bits, no parity, 1 stop bit, no
                        // software handshake. Flow control is done by hand with RTS/CTS in
                        // SendBytes.
                        port = new SerialPort(name, DEFAULT_BAUD_RATE, Parity.None, DATA_BITS, StopBits.One);
                        port.Handshake = Handshake.None;
                        context = new SerialCommContext(port);
                        commContexts.Add(name, context);
                    }
                    catch (Exception e)
                    {
                        Instance().Log(LogLevel.Error, e.ToString());
                        return DeviceOpenStatus.IOError;
                    }
                }
            }

            // Opening and wiring the port runs under the per-port lock, so it does not interleave
            // with a transaction on the same context.
            lock (context.SyncObject)
            {
                if (!port.IsOpen)
                {
                    try
                    {
                        port.Open();
                        // Handlers are kept on the context so CloseDevice can detach exactly these
                        // delegates.
                        context.PinChangedEventHandler = new SerialPinChangedEventHandler(serialPort_PinChanged);
                        port.PinChanged += context.PinChangedEventHandler;
                        context.DataReceivedEventHandler = new SerialDataReceivedEventHandler(serialPort_DataReceived);
                        port.DataReceived += context.DataReceivedEventHandler;
                        // The ring buffer is reset before the reader thread starts, so no stale
                        // bytes from a previous session are parsed.
                        context.BufferHead = 0;
                        context.BufferTail = 0;

                        Thread readerThread = new Thread(new ParameterizedThreadStart(ReadSerialPort));
                        readerThread.Start(context);
                    }
                    catch (Exception e)
                    {
                        Instance().Log(LogLevel.Error, e.ToString());
                        // A failed open unregisters and disposes the port, so the next OpenDevice
                        // starts from a fresh SerialPort.
                        CloseDevice(context);
                        context = null;
                        if (e is InvalidOperationException)
                            return DeviceOpenStatus.InvalidOperation;
                        // ArgumentOutOfRangeException derives from ArgumentException, so it must
                        // be tested first to keep its own status.
                        if (e is ArgumentOutOfRangeException)
                            return DeviceOpenStatus.ArgumentOutofRange;
                        if (e is ArgumentException)
                            return DeviceOpenStatus.InvalidParameter;
                        if (e is IOException)
                            return DeviceOpenStatus.IOError;
                        if (e is UnauthorizedAccessException)
                            return DeviceOpenStatus.AccessDenied;

                        return DeviceOpenStatus.UnknownError;
                    }
                }
            }

            return DeviceOpenStatus.Success;
        }

        /// <summary>
        /// This method is used to close an active scanner connection. Note that the connection is tied to the specific
        /// serial port used to create the connection. It could be that a scanner had multiple connections on different
        /// serial ports. For the specified serial port, this method will close the connection. All subsequent attempts
        /// on this port will fail.
        /// </summary>
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner
        /// connection.
        /// </param>
	    /// <returns> <br> <c>true </c> - Connection is close </br>
        ///           <br> <c>false </c> - Connection was not closed </br>
        /// </returns>
        public bool CloseDevice(SerialCommContext context)
        {
            if (context == null)
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            // Setting ShutdownReaderThread makes the reader loop exit after its current wait of up
            // to 250 ms. Closing the port also makes a pending read throw
            // InvalidOperationException, which ends the thread.
            lock (context.SyncObject)
            {
                try 
                {
                    context.ShutdownReaderThread = true;

                    if (context.PinChangedEventHandler != null)
                        context.SerialPort.PinChanged -= context.PinChangedEventHandler;
                    if (context.DataReceivedEventHandler != null)
                        context.SerialPort.DataReceived -= context.DataReceivedEventHandler;
                    if (context.SerialPort.IsOpen)
                        context.SerialPort.Close();
                    context.SerialPort.Dispose();
                    lock (syncObj)
                    {
                        commContexts.Remove( context.PortName );
                    }
                }
                catch (Exception e) 
                {
                    Instance().Log( LogLevel.Error, e.Message );
                    Instance().Log( LogLevel.Error, e.StackTrace );
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// This method is used to negotiate a set of scanner capabilities with the
        /// 123Scan application.
        /// </summary>
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner
        /// connection.
        /// </param>
        /// 
        /// <returns> <br> <c>true </c> - Negotiation successful </br>
        ///           <br> <c>false </c> - Negotiation was unsuccessful </br>
        /// </returns>
        public bool InitializeSPCI(ref SerialCommContext context)
        {
            Instance().Log( LogLevel.Verbose, "-----------------InitializeSPCI---------------" );

            if (context == null)
                return false;

            try
            {
                lock (syncObj)
                {
                    if (!commContexts.ContainsValue(context))
                        return false;
                }

                lock (context.SyncObject)
                {
                    // Send Capability Request
                    for (int i = 0; i < MAXIMUM_SEND_ATTEMPTS; i++)
                    {
                        UInt16 packetNum = context.GetPacketNumber();
                        Packet reqPacket;
                        if (i == 0)
                        {
                            Packet.CreatePacket(HeaderTypes.Single, PacketTypes.Command, (byte)ActionOpcodes.CapabilityRequest,
                                StatusType.Default, packetNum, null, out reqPacket);
                        }
                        else
                        {
                            // indicate that this is a resend operation due to a context exchange.
                            Packet.CreatePacket(HeaderTypes.Single, PacketTypes.Command, (byte)ActionOpcodes.CapabilityRequest,
                                StatusType.SubsequentTransTempChange, packetNum, null, out reqPacket);
                        }
                        // Stale queued packets are dropped so the awaited reply belongs to this
                        // request.
                        context.ClearResponseQueue();
                        if (SendBytes(context, reqPacket.PacketBytes))
                        {
                            Instance().Log( LogLevel.Verbose, String.Format( "___________ Command Packet Sent _________  \r\n{0}", reqPacket.ToString() ) );
                        }
                        else
                        {
                            return false;  // send timeout
                        }

                        if (context.ResponseQueueEvent.WaitOne(RESPONSE_TIMEOUT, false))
                        {
                            Packet resPacket;
                            // The event was set but the queue was empty, so this counts as a spent
                            // attempt and the loop moves on.
                            if (!context.RemoveResponsePacket(out resPacket)) continue;
                            Instance().Log( LogLevel.Verbose, String.Format( "___________ Response Packet _________  \r\n{0} ", resPacket.ToString() ) );
                            if (resPacket.IsCapabilityReply())
                            {
                                CapabilityReply capabilityReply;
                                if (CapabilityReply.CreateCapabilityReply(resPacket.DataContent, 0, resPacket.DataContent.Length,
                                    out capabilityReply))
                                {
                                    context.Capability = capabilityReply;
                                    if (!SendAck(context))
                                    {
                                        return false;
                                    }
                                    Instance().Log( LogLevel.Verbose, String.Format( "___________ Capability Reply _________  \r\n{0} ", capabilityReply ) );
                                    return true;
                                }
                                else
                                {
                                    SendNak(context, NakReasonCodes.BadContext);
                                    return false;
                                }
                            }

                            if (resPacket.IsNak())
                            {
                                // The first content byte is the NAK reason. Only reasons that
                                // Packet accepts as retryable lead to another attempt.
                                if (Packet.ShouldPacketBeResent((NakReasonCodes)resPacket.DataContent[0]))
                                {
                                    continue;
                                }
                                else
                                {
                                    return false;
                                }
                            }

                            SendNak(context, NakReasonCodes.BadContext);
                            return false;
                        }
                        else
                        {
                            if (i == (MAXIMUM_SEND_ATTEMPTS - 1))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Instance().Log( LogLevel.Error, e.Message );
                Instance().Log( LogLevel.Error, e.StackTrace );
                return false;
            }
            return false;
        }

        /// <summary>
        /// This method is used to get the firmware version for the scanner.
        /// 
        /// Note: This method is part of SPCI 1.0 and it is not supported in version 2.0. It is supported
        /// in 1.0 for backward compatibility.
        /// </summary>
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner.
        /// </param>
        /// <param name="firmwareRevision"> The firmware revision that is read from the scanner. The firmware version consists of a 
        /// Boot block, Flash block and ADF block.
        /// </param>
        /// 
        /// <returns> <br> <c>true </c> - Firmware version was accessed successfully </br>
        ///           <br> <c>false </c> - Firmware version could not be acccesed</br>
        /// </returns>
        [Obsolete( "SPCI 2.0 protocol does not have this SPCI 1.0 command" ) ]
        public bool GetFirmwareVersion( SerialCommContext context, out string firmwareRevision)
        {
            Instance().Log( LogLevel.Verbose, "----------GetFirmwareVersion---------" );
            firmwareRevision = null;

            if ( context == null )
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            lock (context.SyncObject)
            {
                // Send Firmware Revision Request Command
                for (int i = 0; i < MAXIMUM_SEND_ATTEMPTS; i++)
                {
                    Packet firmwarePacket;
                    if (i == 0)
                    {
                        Packet.CreatePacket(HeaderTypes.Single, PacketTypes.NonActionCommand, (byte)NonActionCommandOpcodes.RevisionRequest,
                            StatusType.Default, context.GetPacketNumber(), null, out firmwarePacket);
                    }
                    else
                    {
                        // indicate that this is a resend operation due to a context exchange.
                        Packet.CreatePacket(HeaderTypes.Single, PacketTypes.NonActionCommand, (byte)NonActionCommandOpcodes.RevisionRequest,
                            StatusType.SubsequentTransTempChange, context.GetPacketNumber(), null, out firmwarePacket);
                    }
                    context.ClearResponseQueue();
                    if (SendBytes(context, firmwarePacket.PacketBytes))
                    {
                        Instance().Log( LogLevel.Verbose, String.Format( "___________ Command Packet Sent _________  \r\n{0}", firmwarePacket.ToString() ) );
                    }
                    else
                    {
                        return false;  // send timeout
                    }

                    // The queue is also checked directly, so a reply that arrived before the wait
                    // started is not missed.
                    if (context.ResponseQueueEvent.WaitOne(RESPONSE_TIMEOUT, false) || !context.IsResponseQueueEmpty())
                    {
                        Packet resPacket;
                        if (context.RemoveResponsePacket(out resPacket))
                        {
                            Instance().Log( LogLevel.Verbose, String.Format( "___________ Response Packet _________  \r\n{0} ", resPacket.ToString() ) );
                            if (resPacket.IsReplyRevision())
                            {
                                if (!SendAck(context))
                                {
                                    return false;
                                }
                                firmwareRevision = ReadString(resPacket.DataContent, 0, resPacket.DataContent.Length);
                                Instance().Log( LogLevel.Verbose, String.Format( "___________ Firmware Revision _________  \r\n{0} ", firmwareRevision ) );
                                return true;
                            }

                            if (resPacket.IsNak())
                            {
                                // A retryable NAK leads to another attempt.
                                if (Packet.ShouldPacketBeResent((NakReasonCodes)resPacket.DataContent[0]))
                                {
                                    continue;
                                }
                                else
                                {
                                    return false;
                                }
                            }

                            // An unsolicited capability reply is ACKed and the request is sent
                            // again as the next attempt.
                            if (resPacket.IsCapabilityReply())
                            {
                                if (SendAck(context))
                                {
                                    continue;
                                }
                                else
                                {
                                    return false;
                                }
                            }

                            SendNak(context, NakReasonCodes.BadContext);
                            return false;
                        }
                    }
                    else
                    {
                        if (i == (MAXIMUM_SEND_ATTEMPTS - 1))
                        {
                            return false;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// This method is used to get the parameter set value for the specified parameter number.
        /// </summary>
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner.
        /// </param>
        /// <param name="parameterNumber"> The parameter setting for which the caller is requesting the data.
        /// </param>
        /// <param name="paramValue"> 
        /// This is an output parameter that returns a buffer that contains the parameter number and the associated value
        /// that is returned for the particular parameter. The value could be 1, 2 or 4 bytes (Int, Short, Char) or it
        /// could be some ASCII string. If the CCSIDs do not match, the API will convert the parameter settings to the proper
        /// CCSIDs based on the negotiated capabilities. For ex: If the application is sending an Array of characters that 
        /// require a mandatory translation, then the conversion is done inside the API.
        /// 
        /// If the operation fails, a null value is returned.
        /// </param>
        /// 
        /// <returns>
        /// <br> <c>true </c> - Get parameter operation succeeded </br>
        /// <br> <c>false </c> - Get parameter operation failed</br>
        /// </returns>
        public bool GetParameter(SerialCommContext context, int parameterNumber, out byte[] paramValue)
        {
            Instance().Log( LogLevel.Verbose, "-----------------GetParameter---------------" );
            paramValue = null;

            if (context == null)
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            lock (context.SyncObject)
            {
                byte[] dataContent;
                if (GetParamRequestDataContent((UInt16)parameterNumber, out dataContent))
                {
                    if (SendDataRequestMessage(context, dataContent, out paramValue))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// This method is used to get the parameter send value for the specified parameter number.
        /// </summary>
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner.
        /// </param>
        /// <param name="parameterNumber"> The parameter setting for which the caller is requesting the data
        /// </param>
        /// <param name="paramSendValue"> 
        /// This is an output  parameter that returns the <see cref="ParamSendValue"/> that is returned for the 
        /// particular parameter. The value could be 1, 2 or 4 bytes (Int, Short, Char) or it
        /// could be some ASCII string. If the CCSIDs do not match, the API will convert the parameter settings to the proper
        /// CCSIDs based on the negotiated capabilities. For ex: If the application is sending an Array of characters that 
        /// require a mandatory translation, then the conversion is done inside the API.
        /// 
        /// If the operation fails, a null value is returned.
        /// </param>
        /// 
        /// <returns>
        /// <br> <c>true </c> - Get parameter operation succeeded </br>
        /// <br> <c>false </c> - Get parameter operation failed</br>
        /// </returns>
        public bool GetParameter( SerialCommContext context, int parameterNumber, out ParamSendValue paramSendValue )
        {
            paramSendValue = null;

            if (context == null)
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            lock ( context.SyncObject )
            {
                byte[] dataContent;
                if (GetParameter(context, parameterNumber, out dataContent))
                {
                    // Success with no data content is reported as an Invalid-typed value with no
                    // payload instead of as a failure.
                    if (dataContent == null)
                    {
                        paramSendValue = new ParamSendValue( (ushort)(parameterNumber), SettingType.Invalid, null );
                        return true;
                    }
                    else
                    {
                        int dataLength = dataContent.Length;
                        if (!ParamSendValue.CreateParamSendValue(dataContent, 0, dataLength, out paramSendValue))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This method is used to get the value of the parameters for the specified parameter numbers.
        /// </summary>
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner.
        /// </param>
        /// <param name="paramNumberList"> List of parameter setting numbers for which the caller is requesting the data.
        /// </param>
        /// <param name="paramBuffer"> This is an output parameter that returns the buffer containing the parameter values
        /// returned for all the parameters specified in the input <paramref name="paramNumberList"/>. If the applicaiton
        /// is only interested in the value of one setting and not sending them as a bunch, then it is more efficient to
        /// call the method <see cref="GetParameter(SerialCommContext,int,out Byte[])"/>. This method should be used to
        /// get a bunch of scanner settings.
        /// 
        /// If the operation fails a null value is returned.
        /// </param>
        /// 
        /// <returns>
        /// <br> <c>true </c> - Get parameters operation succeeded </br>
        /// <br> <c>false </c> - Get parameters operation failed</br>
        /// </returns>
        public bool GetParameters( SerialCommContext context, List<UInt16> paramNumberList, out Byte[] paramBuffer )
        {
            paramBuffer = null;
            Instance().Log( LogLevel.Verbose, "-----------------GetParameters---------------" );

            if (context == null)
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            lock ( context.SyncObject )
            {
                byte[] dataContent;
                if ( GetParamRequestDataContent( paramNumberList, out dataContent ) )
                {
                    if ( SendDataRequestMessage( context, dataContent, out paramBuffer ) )
                    {
                        return true;
                    }
                }
            }
            return false;                        
        }

        /// <summary>
        /// This method is used to get the Dictionary of parameter setting together with their associated values.
        /// </summary>
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner.
        /// </param>
        /// <param name="paramNumberList"> List of parameter setting numbers for which the caller is requesting the data.
        /// </param>
        /// <param name="paramValues"> This is an output parameter that returns the Dictionary containing the parameter 
        /// values returned for all the parameters specified in the input <paramref name="paramNumberList"/>. If the 
        /// applicaiton is only interested in the value of one setting and not sending them as a bunch, then it is more 
        /// efficient to call the method <see cref="GetParameter(SerialCommContext,int,out Byte[])"/>. This method should 
        /// be used to get a bunch of scanner settings.
        /// 
        /// If the operation fails a null value is returned.
        /// </param>
        /// 
        /// <returns>
        /// <br> <c>true </c> - Get parameters operation succeeded </br>
        /// <br> <c>false </c> - Get parameters operation failed</br>
        /// </returns>
        public bool GetParameters(SerialCommContext context, List<UInt16> paramNumberList, out Dictionary<UInt16,ParamSendValue> paramValues)
        {
            paramValues = null;

            if (context == null)
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            lock ( context.SyncObject )
            {
                byte[] dataContent;
                if ( GetParameters( context, paramNumberList, out dataContent ) )
                {
                    paramValues = new Dictionary<UInt16,ParamSendValue>();
                    // Null content still counts as success, with an empty dictionary.
                    if (dataContent != null && !ParamSendValue.CreateParamSendValues(dataContent, ZERO_INDEX, dataContent.Length, ref paramValues))
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This method is used to get all the supported scanner parameter settings and their values.
        /// </summary>
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner.
        /// </param>
        /// <param name="isDefault"> Flag is used to request either the permanent values for the settings or the default
        /// values for all the settings. If the value of this flag is true, the default values are returned.
        /// Otherwise the current scanner values are returned for all the parameter settings.
        /// </param>
        /// <param name="paramBuffer"> This is an output parameter that returns the buffer containing the parameter values
        /// returned all the scanner parameters
        /// 
        /// If the operation fails a null value is returned.
        /// </param>
        /// 
        /// <returns>
        /// <br> <c>true </c> - Get all parameters operation succeeded </br>
        /// <br> <c>false </c> - Get all parameters operation failed</br>
        /// </returns>
        public bool GetAllParameters(SerialCommContext context, bool isDefault, out Byte[] paramBuffer)
        {
            Instance().Log( LogLevel.Verbose, "-----------------GetAllParameters---------------" );
            // On an early rejection the out buffer is a 1-byte placeholder, not null. On success
            // it is replaced by the reply.
            paramBuffer = new byte[] { 0 };

            if (context == null)
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            lock (context.SyncObject)
            {
                // The second content byte selects default (0xFD) or current (0xFE) values for all
                // settings. The first byte is 0.
                byte paramRequestType = (isDefault) ? (byte)0xFD : (byte)0xFE;
                byte[] dataContent = new byte[] { 0, paramRequestType };

                if (SendDataRequestMessage(context, dataContent, out paramBuffer) && paramBuffer != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// This method is used to get all the supported scanner parameter settings and their values.
        /// </summary>
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner.
        /// </param>
        /// <param name="isDefault"> Flag is used to request either the permanent values for the settings or the default
        /// values for all the settings. If the value of this flag is true, the default values are returned.
        /// Otherwise the current scanner values are returned for all the parameter settings.
        /// </param>
        /// <param name="paramValues"> This is an output parameter that returns the Dictionary containing the
        /// parameter values returned for all the parameters supported. 
        /// 
        /// If the operation fails a null value is returned.
        /// </param>
        /// 
        /// <returns>
        /// <br> <c>true </c> - Get parameters operation succeeded </br>
        /// <br> <c>false </c> - Get parameters operation failed</br>
        /// </returns>
        public bool GetAllParameters(SerialCommContext context, bool isDefault, out Dictionary<UInt16,ParamSendValue> paramValues)
        {
            paramValues = null;

            if (context == null)
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            lock ( context.SyncObject )
            {
                byte[] dataContent;
                if ( GetAllParameters( context, isDefault, out dataContent ) )
                {
                    paramValues = new Dictionary<UInt16,ParamSendValue>();
                    if (dataContent != null)
                    {
                        if ( ParamSendValue.CreateParamSendValues( dataContent, ZERO_INDEX, dataContent.Length, ref paramValues ) )
                        {
                            return true;
                        }
                    }                    
                }
            }
            return false;
        }

        /// <summary>
        /// This method is used to set a scanner parameter.
        /// </summary>
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner.
        /// </param>
        /// <param name="paramSendValue"> A <see cref="ParamSendValue"/> to represent a particular parameter setting
        /// (as described in the object)
        /// </param>
        /// <param name="isPermanent"> Flags to indicate that whether the setting shouuld be changed permanently or
        /// should the value be an interm temporary. A permanent setting is well..."permanent". A temporary setting setting persists as
        /// long as the scanner is powered on. The value reverts back to the permannet value upon the power cycle.
        /// </param>      
        /// <returns>
        /// <br> <c>true </c> - Set parameter operation succeeded </br>
        /// <br> <c>false </c> - Set parameter operation failed</br>
        /// </returns>
        public bool SetParameter(SerialCommContext context, ref ParamSendValue paramSendValue, bool isPermanent)
        {
            Instance().Log( LogLevel.Verbose, "-----------------SetParameter---------------" );

            if (context == null)
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            lock ( context.SyncObject )
            {
                // The ADF buffer parameter cannot go through the single-parameter path, so it is
                // sent through SetParameters.
                if ( paramSendValue.ParameterId != ADF_BUFFER_PARAM_ID )
                {
                    byte[]dataContent;
                    if (paramSendValue.GenerateContentField(out dataContent))
                    {
                        byte[] paramBuffer;
                        if (SendParamBufferMessage(context, dataContent, isPermanent, out paramBuffer))
                        {
                            // If the echo cannot be parsed, success is still reported, with the
                            // same id and type and a null value.
                            ParamSendValue echo;
                            if (paramBuffer != null && ParamSendValue.CreateParamSendValue(paramBuffer, 0, paramBuffer.Length, out echo))
                            {
                                paramSendValue = echo;
                                return true;
                            }
                            else
                            {
                                paramSendValue = new ParamSendValue( paramSendValue.ParameterId, paramSendValue.Type, null );
                                return true;
                            }
                        }
                        else
                        {
                            // terminate after the first failure
                            return false;
                        }
                    }
                }
                else
                {
                    //  param id 392 is part of the ADF buffer, use set multiple parameters to set the
                    //  entire buffer.
                    List<ParamSendValue> paramSendValueList = new List<ParamSendValue>( new ParamSendValue[]{ paramSendValue } );
                    Dictionary<UInt16, ParamSendValue> result;
                    if ( SetParameters( context, paramSendValueList, isPermanent, out result ) )
                    {
                        // there should only be an entry for param id 392
                        if ( result.TryGetValue( ADF_BUFFER_PARAM_ID, out paramSendValue ) )
                        {
                            return true;
                        }
                        else
                        {
                            paramSendValue = new ParamSendValue(ADF_BUFFER_PARAM_ID, SettingType.ArrayType, null);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// This method is used to set multiple scanner paramers from one call.
        /// </summary>        
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner.
        /// </param>
        /// <param name="paramSendValueList"> A List of <see cref="ParamSendValue"/>s to represent a particular parameter setting
        /// (as described in the object)
        /// </param>
        /// <param name="isPermanent"> Flags to indicate that whether the setting shouuld be changed permanently or
        /// should the value be an interm temporary. A permanent setting is well..."permanent". A temporary setting setting persists as
        /// long as the scanner is powered on. The value reverts back to the permannet value upon the power cycle.
        /// </param>
        /// <param name="paramSendValues"> This is an output dictionary if <see cref="ParamSendValue"/>s that contains the modified
        /// value for parameter that were changed in the scanner
        /// </param>
        /// 
        /// <returns> <br> <c>true </c> - Set parameters operation succeeded </br>
        ///           <br> <c>false </c> - Set parameters operation failed</br>
        /// </returns>
        public bool SetParameters( SerialCommContext context, List<ParamSendValue> paramSendValueList, bool isPermanent,
            out Dictionary<UInt16,ParamSendValue> paramSendValues )
        {
            paramSendValues = new Dictionary<UInt16, ParamSendValue>();
            if (context == null)
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            lock ( context.SyncObject )
            {
                List<byte[]> paramDataContentList;
                List<List<byte[]>> multiPacketParamDataContentList;
                // Settings are split into packets that fit in one frame, and into groups that need
                // several packets. The single-packet ones are sent first, then each group in
                // order. Results from all echoes merge into one dictionary.
                if ( ParamSendValue.GenerateMultiPacketContentFields( context, paramSendValueList, out paramDataContentList,
                    out multiPacketParamDataContentList ) )
                {
                    if ( paramDataContentList != null && paramDataContentList.Count > 0 )
                    {
                        for ( int i = 0; i < paramDataContentList.Count; i++ )
                        {
                            byte[] paramResult;
                            if ( SetParameters( context, paramDataContentList[i], isPermanent, out paramResult ) )
                            {
                                // The first failed send or unparsable echo stops everything.
                                // Settings already sent stay applied on the scanner.
                                if ( paramResult != null && !ParamSendValue.CreateParamSendValues( paramResult, ZERO_INDEX, paramResult.Length, ref paramSendValues ) )
                                {
                                    // terminate after the first failure
                                    return false;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                // terminate after the first failure
                                return false;
                            }
                        }
                    }

                    if ( multiPacketParamDataContentList != null && multiPacketParamDataContentList.Count > 0 )
                    {
                        for ( int i = 0; i < multiPacketParamDataContentList.Count; i++ )
                        {
                            List<byte[]> multiPacketParamDataContent = multiPacketParamDataContentList[i];
                            for ( int j = 0; j < multiPacketParamDataContent.Count; j++ )
                            {
                                byte[] paramResult;
                                if ( SetParameters( context, multiPacketParamDataContent[j], isPermanent, out paramResult ) )
                                {
                                    if ( paramResult != null && !ParamSendValue.CreateParamSendValues( paramResult, ZERO_INDEX, paramResult.Length, ref paramSendValues ) )
                                    {
                                        // terminate after the first failure
                                        return false;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    // terminate after the first failure
                                    return false;
                                }
                            }
                        }
                    }

                    return true;
                }
            }
            return false;            
        }

        /// <summary>
        /// This method is used to send an action to the scanner
        /// </summary>
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner.
        /// </param>
        /// <param name="opcode"> The opcode value for the action 
        /// </param>
        /// <param name="dataContent"> The expected input that needs to be specified by the caller
        /// </param>
        /// 
        /// <returns> <br> <c>true </c> - Action operation succeeded </br>
        ///           <br> <c>false </c> - Action operation failed</br>
        /// </returns>
        public bool DoAction( SerialCommContext context, ActionOpcodes opcode, Byte[] dataContent )
        {
            Instance().Log( LogLevel.Verbose, String.Format( "-----------------DoAction({0})---------------", opcode ) );
            if (context == null)
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            // The action is considered done only on an ACK. A retryable NAK resends it up to 3
            // times. Unlike the other requests, the response queue is not cleared before sending.
            lock ( context.SyncObject )
            {
                // Send Command
                for ( int i = 0; i < MAXIMUM_SEND_ATTEMPTS; i++ )
                {
                    Packet cmdPacket;
                    if ( i == 0 )
                    {
                        Packet.CreatePacket( HeaderTypes.Single, PacketTypes.Command, (byte)opcode,
                            StatusType.Default, context.GetPacketNumber(), dataContent, out cmdPacket );
                    }
                    else
                    {
                        // indicate that this is a resend operation due to a context exchange.
                        Packet.CreatePacket( HeaderTypes.Single, PacketTypes.Command, (byte)opcode,
                            StatusType.SubsequentTransTempChange, context.GetPacketNumber(), dataContent, out cmdPacket );
                    }
                    if ( SendBytes( context, cmdPacket.PacketBytes ) )
                    {
                        Instance().Log( LogLevel.Verbose, String.Format( "___________ Command Packet Sent _________  \r\n{0}", cmdPacket.ToString() ) );
                    }
                    else
                    {
                        return false;  // send timeout
                    }

                    if ( context.ResponseQueueEvent.WaitOne( RESPONSE_TIMEOUT, false ) )
                    {
                        Packet resPacket;
                        if ( !context.RemoveResponsePacket( out resPacket ) ) continue;
                        Instance().Log( LogLevel.Verbose, String.Format( "___________ Response Packet _________  \r\n{0}", resPacket.ToString() ) );

                        if ( resPacket.IsAck() )
                        {
                            return true;
                        }

                        if ( resPacket.IsNak() )
                        {
                            if ( Packet.ShouldPacketBeResent( (NakReasonCodes)resPacket.DataContent[0] ) )
                            {
                                continue;
                            }
                            else
                            {
                                return false;
                            }
                        }

                        SendNak( context, NakReasonCodes.BadContext );
                        return false;
                    }
                    else
                    {
                        if ( i == ( MAXIMUM_SEND_ATTEMPTS - 1 ) )
                        {
                            return false;
                        }
                    }
                }
            }
            
            return false;
        }
        #endregion


        /// <summary>
        /// This method is used to set the scanner parameter settings and return the updated values of the parameter settings.
        /// This is similar to the <c>SetParameters.</c>
        /// </summary>
        ///
        /// <returns> 
        /// <br> <c>true </c> - Parameters were received, processed and the scanner settings were changed </br>
        /// <br> <c>false </c> - Parameters were not successfully set in the scanner</br>
        /// </returns>        
        private bool SetParameters(SerialCommContext context, byte[] dataContent, bool isPermanent, out Dictionary<UInt16,ParamSendValue> paramSendValues )
        {
            Instance().Log( LogLevel.Verbose, "-----------------SetParameters---------------" );
            paramSendValues = null;

            if (context == null)
                return false;

            lock ( context.SyncObject )
            {
                paramSendValues = new Dictionary<UInt16,ParamSendValue>();
                // Re-parses the encoded content into settings and sends them through the list
                // overload, so they are split again to fit packet limits.
                if ( ParamSendValue.CreateParamSendValues( dataContent, ZERO_INDEX, dataContent.Length, ref paramSendValues ) )
                {
                    List<ParamSendValue> paramSendValueList = paramSendValues.Values.ToList();
                    return SetParameters( context, paramSendValueList, isPermanent, out paramSendValues );
                }
            }
            return false;            
        }

        /// <summary>
        /// This method is used to set the scanner parameter settings and return the updated values of the parameter settings.
        /// This is similar to the <c>SetParameters.</c>
        /// </summary>
        /// 
        /// <param name="context"> The serial port context object from <see cref="OpenDevice"/> for an open scanner.
        /// </param>
        /// <param name="dataContent"> The encoded parameter settings (as described in the <see cref="ParamSendValue"/> object)
        /// </param>
        /// <param name="isPermanent"> Flag to indicate whether the settings should be changed permanently.
        /// </param>
        /// <param name="paramBuffer"> A buffer that contains the newly set values for the parameters.
        /// </param>
        /// <returns> 
        /// <br> <c>true </c> - Parameters were received, processed and the scanner settings were changed </br>
        /// <br> <c>false </c> - Parameters were not successfully set in the scanner</br>
        /// </returns>        
        private bool SetParameters(SerialCommContext context, byte[] dataContent, bool isPermanent,  out Byte []paramBuffer )
        {
            Instance().Log( LogLevel.Verbose, "-----------------SetParameters---------------" );
            paramBuffer = new byte[] { 0 };

            if (context == null)
                return false;

            lock (syncObj)
            {
                if (!commContexts.ContainsValue(context))
                    return false;
            }

            lock (context.SyncObject)
            {
                if (SendParamBufferMessage(context, dataContent, isPermanent, out paramBuffer))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reader thread body, one per opened port. It runs until CloseDevice sets
        /// ShutdownReaderThread. It drains the port into the context's ring buffer, and when no
        /// data arrives for INTER_CHARACTER_TIMEOUT it treats the gap as the end of a burst and
        /// tries to parse packets.
        /// </summary>
        private static void ReadSerialPort(Object paramObject)
        {
            if ( !( paramObject is SerialCommContext ) )
                return;

            SerialCommContext context = (SerialCommContext)paramObject;
            SerialPort port = context.SerialPort;
            int numBytes = 0;
            while ( !context.ShutdownReaderThread )
            {
                // When bytes are still pending from the previous pass, it reads again without
                // waiting for another DataReceived signal, because that signal may already have
                // been consumed.
                if ( numBytes > 0 || context.DataReceivedEventNotifier.WaitOne( INTER_CHARACTER_TIMEOUT, false ) )
                {
                    try
                    {
                        if ( port.IsOpen )
                        {
                            numBytes = port.BytesToRead;

                            int toRead;
                            // Free space is computed against MAX_RB_INDEX, one below the array
                            // length. With MAX_PACKET_SIZE 0x10001, READ_BUFFER_SIZE is 0x20002
                            // and MAX_RB_INDEX is 0x20001.
                            if ( context.BufferTail < MAX_RB_INDEX )
                            {
                                toRead = MAX_RB_INDEX - context.BufferTail;
                            }
                            else if ( context.BufferTail == MAX_RB_INDEX )
                            {
                                // At the array end the unread bytes move to the front, so reading
                                // goes on after them and no frame straddles the end.
                                int unread = context.GetReadBufferContentLength();
                                Array.Copy( context.ReadBuffer, context.BufferHead, context.ReadBuffer, ZERO_INDEX, unread );
                                context.BufferHead = ZERO_INDEX;
                                context.BufferTail = unread;
                                toRead = MAX_RB_INDEX - unread;
                            }
                            else
                            {
                                // Keeps one slot free between tail and head so that a full buffer
                                // is distinguishable from an empty one.
                                toRead = ( context.BufferHead - context.BufferTail - 1 );
                            }

                            int numBytesToRead;
                            if ( numBytes <= toRead )
                            {
                                numBytesToRead = numBytes;
                            }
                            else
                            {
                                numBytesToRead = toRead;
                            }
                            // SerialPort.Read may return fewer bytes than requested. The remainder
                            // stays in numBytes and is read on the next pass without waiting.
                            int numActuallyRead = port.Read(context.ReadBuffer, context.BufferTail, numBytesToRead);
                            context.BufferTail += numActuallyRead;
                            numBytes -= numActuallyRead;
                        }
                    }
                    catch ( Exception e )
                    {
                        Instance().Log( LogLevel.Error, String.Format( "Exception occurred in ReadSerialPort: {0}", e.ToString() ) );
                        Instance().Log( LogLevel.Error, e.StackTrace );
                        // InvalidOperationException is what SerialPort raises once the port is
                        // closed, so the thread exits instead of spinning. Other errors are logged
                        // and the loop continues.
                        if ( e is InvalidOperationException )
                            break;
                    }
                }
                else
                {
                    // Parsing happens only after a quiet interval, so a response split across
                    // several DataReceived events is normally complete by the time it is examined.
                    TryComposeResponsePacket( context );
                }
            }
        }

        /// <summary>
        /// Scans the ring buffer from BufferHead for complete packets. A frame is a 2-byte
        /// little-endian length pLen (header included, CRC excluded), then pLen-2 more bytes, then
        /// a 2-byte CRC. So one frame takes pLen + CRC_LENGTH bytes; for example pLen 8 takes 10
        /// bytes, which equals MIN_PACKET_SIZE.
        /// </summary>
        private static void TryComposeResponsePacket( SerialCommContext context )
        {
            // Fewer than MIN_PACKET_SIZE buffered bytes cannot hold even the smallest frame, so
            // the loop waits for more data.
            while ( context.GetReadBufferContentLength() >= MIN_PACKET_SIZE )
            {
                byte[] buffer = context.ReadBuffer;
                int start = context.BufferHead;
                // BitConverter reads in host byte order, which is little-endian on the Windows
                // platform this library targets. The length bytes and CRC bytes are read directly
                // from the buffer, so a packet must not straddle the end of ReadBuffer.
                UInt16 pLen = BitConverter.ToUInt16( buffer, start );
                HeaderTypes pHdrType;
                // A length below MIN_PACKET_LENGTH or an unknown header byte means BufferHead is
                // not at a frame start. The else branch then slides forward one byte to
                // resynchronise.
                if ( pLen >= MIN_PACKET_LENGTH && Packet.IsValidPacketHeader( buffer[start + 2], out pHdrType ) )
                {
                    // A valid header with a packet type the scanner never sends is treated as a
                    // false frame start rather than a packet.
                    if ( pHdrType == HeaderTypes.Single && !Packet.IsValidScannerResponsePacketType( buffer[start + 3] ) )
                    {
                        // given that the header is the correct type, neverthless the packet type is not correct, then this cannot be a valid
                        // reponse packet from the SPCI Scanner
                        // re-align the buffer with the header start
                        context.AdvanceBufferHead( 1 );
                        // Once the buffer is drained, both indices are rewound to 0 so the reader
                        // can fill from the start of the array again.
                        if ( context.BufferHead == context.BufferTail )
                        {
                            context.BufferHead = context.BufferTail = 0;
                        }
                        continue;
                    }
                    int bufLen = context.GetReadBufferContentLength();
                    // Leaving the loop here keeps the partial frame in place. The reader thread
                    // appends the rest, and a later call retries from the same BufferHead.
                    if ( bufLen < ( pLen + CRC_LENGTH ) )
                    {
                        // not yet have sufficient number of bytes to read in the rest of the packet
                        break;
                    }

                    // The CRC sits immediately after the pLen bytes it covers, starting at offset
                    // start + pLen.
                    UInt16 crcRead = BitConverter.ToUInt16( buffer, start + pLen );
                    UInt16 crcComputed = Crc16Ccitt.ComputeCrc( buffer, start, pLen );

                    if ( crcRead == crcComputed )
                    {
                        // packet is good
                        Packet pkt;
                        if ( Packet.CreatePacket( buffer, start, pLen + CRC_LENGTH, out pkt ) )
                        {
                            // The packet is queued before the buffer is advanced, so a waiting
                            // caller is signalled only for fully parsed frames.
                            context.AddResponsePacket( pkt );
                            context.AdvanceBufferHead( pLen + CRC_LENGTH );
                        }
                        else
                        {
                            // not a valid packet
                            context.DiscardBufferContents();
                            SendNak( context, NakReasonCodes.BadContext );
                        }
                    }
                    else
                    {
                        // bad packet received
                        context.DiscardBufferContents();
                        SendNak( context, NakReasonCodes.Resend );
                    }
                    // Loops again so that several complete packets that arrived together are all
                    // delivered in one pass.
                    continue;
                }
                else
                {
                    // garbage, discard 1 byte and continue
                    context.AdvanceBufferHead( 1 );
                    if ( context.BufferHead == context.BufferTail )
                    {
                        context.BufferHead = context.BufferTail = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Acknowledges the scanner's last packet.
        /// </summary>
        private static bool SendAck( SerialCommContext context )
        {
            Packet ackPacket;
            Packet.CreatePacket( HeaderTypes.Single, PacketTypes.NonActionResponse, (byte)NonActionResponseOpcodes.Ack, 
                StatusType.Default, context.GetPacketNumber(), null, out ackPacket );
            if ( SendBytes( context, ackPacket.PacketBytes ) )
            {
                instance.Log( LogLevel.Verbose, String.Format( "___________ ACK Packet Sent _________  \r\n{0}", ackPacket.ToString() ) );
                return true;
            }
            return false;
        }

        private static bool SendNak( SerialCommContext context, NakReasonCodes reason )
        {
            Packet nakPacket;
            Packet.CreatePacket( HeaderTypes.Single, PacketTypes.NonActionResponse, (byte)NonActionResponseOpcodes.Nak,
                StatusType.Default, context.GetPacketNumber(), new byte[] { (byte)reason }, out nakPacket );
            if ( SendBytes( context, nakPacket.PacketBytes ) )
            {
                instance.Log( LogLevel.Verbose, String.Format( "___________ NAK Packet Sent _________  \r\n{0}", nakPacket.ToString() ) );
                return true;
            }
                
            return false;
        }

        /// <summary>
        /// All outbound traffic goes through here under the context's send lock. Waiting 25 ms first
        /// spaces consecutive packets apart. RTS is raised, and the scanner must answer with CTS
        /// within MAX_CTS_WAIT (250 ms) before any byte is written.
        /// </summary>
        private static bool SendBytes( SerialCommContext context, byte[] data )
        {
            lock ( context.SendSyncObject )
            {
                try
                {
                    Thread.Sleep( MIN_DELAY_BETWEEN_CONSECUTIVE_PACKETS );
                    SerialPort serialPort = context.SerialPort;
                    if ( serialPort.IsOpen )
                    {
                        // Raising RTS is the request to send. The CTS pin-change handler sets
                        // CtsChangedEventNotifier when the scanner asserts CTS.
                        serialPort.RtsEnable = true;
                        if ( context.CtsChangedEventNotifier.WaitOne( MAX_CTS_WAIT, false ) )
                        {
                            // The event may have been set by an earlier, stale CTS change, so the
                            // line's current state is checked again before writing.
                            if ( serialPort.CtsHolding )
                            {
                                serialPort.Write( data, 0, data.Length );
                                // RTS is dropped on every exit path after it was raised, so the
                                // line is released for the scanner to send its response.
                                serialPort.RtsEnable = false;
                                return true;
                            }
                            else
                            {
                                serialPort.RtsEnable = false;
                                return false;
                            }
                        }
                        else
                        {
                            Instance().Log( LogLevel.Error, "Warning: Wait timed out for CTS line to be set by scanner" );
                            serialPort.RtsEnable = false;
                            return false;
                        }
                    }
                    else
                    {
                        Instance().Log( LogLevel.Error, "Warning:  Serial port is not open" );
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Instance().Log( LogLevel.Error, String.Format(
                        "Exception occurred in SendBytes method. Exception: {0}", e.ToString() ) );
                    return false;
                }
            }
        }

        /// <summary>
        /// Collects the data fields of a multi-packet response after its header was ACKed. Each
        /// ParamSend packet is ACKed individually and its content appended in arrival order, until
        /// the packet flagged as last arrives.
        /// </summary>
        private static bool ReadMultiParamSendPackets( SerialCommContext context, Packet headerPkt, out byte[] paramBuffer )
        {
            paramBuffer = null;
            bool packetsToRead = true;
            List<byte[]> paramBigBlock = new List<byte[]>();
            Packet resPacket;
            while ( packetsToRead )
            {
                // Each continuation packet gets the longer RESPONSE_TIMEOUT_EX (3000 ms). Any
                // single gap longer than that aborts the whole transfer.
                if ( context.ResponseQueueEvent.WaitOne( RESPONSE_TIMEOUT_EX, false ) )
                {
                    if ( context.RemoveResponsePacket( out resPacket ) )
                    {
                        instance.Log( LogLevel.Verbose, String.Format( "___________ Response Packet _________  \r\n{0}", resPacket.ToString() ) );
                        if ( resPacket.IsParamSend() )
                        {
                            if ( !SendAck( context ) )
                            {
                                return false;
                            }
                            if ( resPacket.DataContent != null )
                            {
                                paramBigBlock.Add( resPacket.DataContent );
                            }
                        }
                        // Only a packet that was actually dequeued can end the loop. A wake-up
                        // with an empty queue leaves packetsToRead unchanged.
                        packetsToRead = !resPacket.IsLastMultiPacket();
                    }

                    // in some case, the first few packets may be blank, just quit when this has reached some thresdold
                    if ( resPacket != null && resPacket.PacketNumber > MAX_EMPTY_MULTI_PACKETS && paramBigBlock.Count == 0 )
                    {
                        SendNak( context, NakReasonCodes.Cancel );
                        return false;
                    }
                }
                else
                {
                    Instance().Log( LogLevel.Error, "Wait timed out for a multi-packet response");
                    return false;
                }
            }

            // compute the total length
            int numElements = paramBigBlock.Count;
            int totLength = 0;
            for (int i = 0; i < numElements; i++)
            {
                totLength += paramBigBlock[i].Length;
            }

            if (totLength > 0)
            {
                paramBuffer = new byte[totLength];

                // copy data content from the packet into result
                int dstOffset = 0;
                for (int i = 0; i < numElements; i++)
                {
                    Array.Copy(paramBigBlock[i], 0, paramBuffer, dstOffset, paramBigBlock[i].Length);
                    dstOffset += paramBigBlock[i].Length;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        private string ReadString(byte[] buffer, int startIndex, int length)
        {
            StringBuilder buf = new StringBuilder();

            // The loop runs from startIndex up to length, not startIndex + length. This is correct
            // here only because callers pass startIndex 0. Each byte maps directly to one char.
            for (int i = startIndex; i < length; i++)
            {
                buf.Append((char)buffer[i]);
            }

            return buf.ToString();
        }

        /// <summary>
        /// Sends a parameter request (NonActionCommand / ParameterData) and returns the reply's
        /// data content. It makes up to MAXIMUM_SEND_ATTEMPTS tries, retrying only on a response
        /// timeout or a NAK whose reason allows a resend. Callers hold the context lock.
        /// </summary>
        private static bool SendDataRequestMessage(SerialCommContext context, byte[] dataContent, out byte[] paramBuffer)
        {
            paramBuffer = null;
            for (int i = 0; i < MAXIMUM_SEND_ATTEMPTS; i++)
            {
                Packet reqPacket;
                // Only the first attempt uses StatusType.Default. Retries are marked
                // SubsequentTransTempChange so the scanner can tell a resend from a new request.
                if (i == 0)
                {
                    Packet.CreatePacket(HeaderTypes.Single, PacketTypes.NonActionCommand, ParamSendResponseOpCodes.ParameterData,
                        StatusType.Default, context.GetPacketNumber(), dataContent, out reqPacket);
                }
                else
                {
                    // indicate that this is a resend operation due to a context exchange.
                    Packet.CreatePacket(HeaderTypes.Single, PacketTypes.NonActionCommand, ParamSendResponseOpCodes.ParameterData,
                        StatusType.SubsequentTransTempChange, context.GetPacketNumber(), dataContent, out reqPacket);
                }
                // Stale packets left from earlier exchanges are discarded before sending, so the
                // first dequeued packet belongs to this request.
                context.ClearResponseQueue();
                if (SendBytes(context, reqPacket.PacketBytes))
                {
                    instance.Log( LogLevel.Verbose, String.Format( "___________ Command Packet Sent_________  \r\n{0}", reqPacket.ToString() ) );
                }
                else
                {
                    return false;  // send timeout
                }

                if ( context.ResponseQueueEvent.WaitOne( RESPONSE_TIMEOUT, false ) )
                {
                    Packet resPacket;
                    if ( context.RemoveResponsePacket( out resPacket ) )
                    {
                        instance.Log( LogLevel.Verbose, String.Format( "___________ Response Packet _________  \r\n{0}", resPacket.ToString() ) );

                        if ( resPacket.IsParamSend() )
                        {
                            if ( !SendAck( context ) )
                            {
                                return false;
                            }
                            // A single ParamSend reply may have no data content, so paramBuffer
                            // can be null on success. Callers check for that.
                            paramBuffer = resPacket.DataContent;
                            return true;
                        }

                        // A multi-packet header is ACKed first, and only then are the continuation
                        // packets read.
                        if ( resPacket.IsMultiPacketHeader() )
                        {
                            if ( !SendAck( context ) )
                            {
                                return false;
                            }
                            if ( ReadMultiParamSendPackets( context, resPacket, out paramBuffer ) )
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }

                        if ( resPacket.IsNak() )
                        {
                            if ( Packet.ShouldPacketBeResent( (NakReasonCodes)resPacket.DataContent[0] ) )
                            {
                                continue;
                            }
                            else
                            {
                                return false;
                            }
                        }

                        // Any other packet type is unexpected here, so the exchange is rejected
                        // with BadContext and not retried.
                        SendNak( context, NakReasonCodes.BadContext );
                        return false;
                    }
                }
                else
                {
                    if ( i == ( MAXIMUM_SEND_ATTEMPTS - 1 ) )
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends encoded parameter settings (ParamSend) and returns the scanner's echo of the
        /// values now in effect. The status type carries the permanent or temporary choice, and it
        /// differs between the first send and resends. Unlike the request path, the response queue
        /// is not cleared before sending.
        /// </summary>
        private static bool SendParamBufferMessage(SerialCommContext context, byte[] dataContent, bool isPermanent, out byte[] paramBuffer)
        {
            paramBuffer = null;

            Packet reqPacket;
            StatusType initRequestType;
            StatusType subsequentRequestType;
            if (isPermanent)
            {
                initRequestType = StatusType.FirstTimeTransPermChange;
                subsequentRequestType = StatusType.SubsequentTransPermChange;
            }
            else
            {
                initRequestType = StatusType.Default;
                subsequentRequestType = StatusType.SubsequentTransTempChange;
            }

            for (int i = 0; i < MAXIMUM_SEND_ATTEMPTS; i++)
            {
                if (i == 0)
                {
                    Packet.CreatePacket(HeaderTypes.Single, PacketTypes.ParamSend, ParamSendResponseOpCodes.ParameterData,
                        initRequestType, context.GetPacketNumber(), dataContent, out reqPacket);
                }
                else
                {
                    // indicate that this is a resend operation due to a context exchange.
                    Packet.CreatePacket(HeaderTypes.Single, PacketTypes.ParamSend, ParamSendResponseOpCodes.ParameterData,
                        subsequentRequestType, context.GetPacketNumber(), dataContent, out reqPacket);
                }
                if (SendBytes(context, reqPacket.PacketBytes))
                {
                    instance.Log( LogLevel.Verbose, String.Format( "___________ Command Packet Sent _________  \r\n{0}", reqPacket.ToString() ) );
                }
                else
                {
                    return false;  // send timeout
                }

                // Parameter writes are given RESPONSE_TIMEOUT_PARAMSEND (10000 ms), since the
                // scanner may take longer to apply and store settings.
                if (context.ResponseQueueEvent.WaitOne(RESPONSE_TIMEOUT_PARAMSEND, false))
                {
                    Packet resPacket;
                    if ( context.RemoveResponsePacket( out resPacket ) )
                    {
                        instance.Log( LogLevel.Verbose, String.Format( "___________ Response Packet _________  \r\n{0}", resPacket.ToString() ) );

                        if ( resPacket.IsParamSend() )
                        {
                            if ( !SendAck( context ) )
                            {
                                return false;
                            }
                            paramBuffer = resPacket.DataContent;
                            return true;
                        }

                        if ( resPacket.IsMultiPacketHeader() )
                        {
                            if ( !SendAck( context ) )
                            {
                                return false;
                            }
                            if ( ReadMultiParamSendPackets( context, resPacket, out paramBuffer ) )
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }

                        if ( resPacket.IsNak() )
                        {
                            if ( Packet.ShouldPacketBeResent( (NakReasonCodes)resPacket.DataContent[0] ) )
                            {
                                continue;
                            }
                            else
                            {
                                return false;
                            }
                        }

                        SendNak( context, NakReasonCodes.BadContext );
                        return false;
                    }
                }
                else
                {
                    if ( i == ( MAXIMUM_SEND_ATTEMPTS - 1 ) )
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Encodes one parameter number as a 2-byte request: page number, then setting number, both
        /// from ParamRequest. It fails when ParamRequest cannot map the number.
        /// </summary>
        private static bool GetParamRequestDataContent(UInt16 paramNumber, out byte[] dataContent)
        {
            ParamRequest paramRequest;
            if ( ParamRequest.GetParamRequest( paramNumber, out paramRequest ) )
            {
                dataContent = new byte[] { (byte) paramRequest.PageNumber, paramRequest.SettingNumber };
                return true;
            }
            dataContent = null;
            return false;
        }

        /// <summary>
        /// Builds 2 bytes per parameter in list order. For example, 3 parameters give a 6-byte
        /// content. An empty list gives an empty array and returns true. The first unmappable
        /// number makes the whole request fail.
        /// </summary>
        private static bool GetParamRequestDataContent( List<UInt16> paramNumberList, out byte[] dataContent )
        {
            int size = paramNumberList.Count;
            dataContent = new byte[size * 2];
            ParamRequest paramRequest;
            for ( int i = 0; i < size; i++ )
            {
                if ( ParamRequest.GetParamRequest( paramNumberList[i], out paramRequest ) )
                {
                    dataContent[i * 2] = (byte)paramRequest.PageNumber;
                    dataContent[i * 2 + 1] = paramRequest.SettingNumber;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads logging settings from HKLM. If the "level" string value is missing or not an
        /// integer, logging stays off. A level of 1 or more enables it. An empty or missing
        /// "filepath" falls back to the common application data log, creating its folder.
        /// Off Windows there is no registry, so logging stays off.
        /// </summary>
        private bool SetLogingParams(out int level, out StreamWriter writer, out bool enableLoging)
        {
            level = 0;
            String filePath = "";
            writer = null;
            enableLoging = false;
            if (!OperatingSystem.IsWindows())
                return false;
            object obj = Registry.GetValue(LOGING_REGISTRY_KEY, LOGING_REGISTRY_VALUE, null);

            if (obj == null)
                return false;
            if (!Int32.TryParse((String)obj, out level))
                return false;
            if (level > 0)
                enableLoging = true;

            if (enableLoging)
            {
                obj = Registry.GetValue( LOGING_REGISTRY_KEY, LOGING_REGISTRY_FILEPATH, null );

                if ( obj != null )
                    filePath = ( (String)obj ).Trim();

                if (filePath == string.Empty)
                {
                    filePath = DEFAULT_LOG_FILEPATH;
                    DirectoryInfo dir = new DirectoryInfo(LOG_DIR);
                    if (!dir.Exists)
                    {
                        dir.Create();
                    }
                }

                // The previous log is kept as a single .bak copy and the log file is then
                // recreated empty, so only two runs of history survive.
                if (File.Exists(filePath))
                {
                    String orgFile = filePath + ".bak";
                    if (File.Exists(orgFile))
                    {
                        File.Delete( orgFile );
                    }
                    File.Copy(filePath, orgFile);
                }

                try
                {
                    writer = File.CreateText(filePath);
                }
                catch (Exception)
                {
                    writer = null;
                }
            }
            return true;
        }

        internal void Log(object obj)
        {
            if (logging && logfileWriter != null)
            {
                logfileWriter.Write(DateTime.Now.ToShortDateString());
                logfileWriter.Write(" ");
                logfileWriter.Write(DateTime.Now.ToLongTimeString());
                logfileWriter.WriteLine();
                logfileWriter.WriteLine(obj);
                logfileWriter.Flush();
            }
        }

        /// <summary>
        /// Messages are written only when their level is at or below the configured registry level.
        /// </summary>
        internal void Log(int level, object obj) 
        {
            if ( logging && level <= loglevel )
            {
                Log( obj );
            }
        }

        internal static void Log(string message) 
        {
            Instance().Log((object)message);
        }

        #region SerialPort Helper methods
        /// <summary>
        /// Signals CtsChangedEventNotifier only on a CTS change where CTS is now asserted, for a
        /// port still registered in commContexts. SendBytes waits on that signal.
        /// </summary>
        private void serialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            if ( sender is SerialPort )
            {
                try 
                {
                    SerialPort port = (SerialPort)sender;
                    String portKey = port.PortName;
                    SerialCommContext context;
                    bool registered = false;
                    lock (syncObj)
                    {
                        // The context is looked up by port name under the global lock, because
                        // CloseDevice can remove it concurrently from another thread.
                        registered = commContexts.TryGetValue( portKey, out context );
                    }
                    if ( registered && e.EventType == SerialPinChange.CtsChanged  && port.CtsHolding )
                    {
                        context.CtsChangedEventNotifier.Set();
                    }
                }
                catch (Exception ex) 
                {
                    Instance().Log( LogLevel.Error, 
                        String.Format( "Exception occurred in serialPort_PinChanged. Details : {0}", ex.ToString() ) );
                    Instance().Log( LogLevel.Error, ex.StackTrace );
                }
            }
        }

        /// <summary>
        /// Wakes the reader thread for a registered port. Reading itself happens on the reader
        /// thread, not on the SerialPort event thread.
        /// </summary>
        private void serialPort_DataReceived( object sender, SerialDataReceivedEventArgs e ) 
        {
            if (sender is SerialPort)
            {
                try
                {
                    SerialPort port = (SerialPort)sender;
                    String portKey = port.PortName;
                    SerialCommContext context;
                    bool registered = false;
                    lock (syncObj)
                    {
                        registered = commContexts.TryGetValue(portKey, out context);
                    }
                    if ( registered )
                    { 
                        context.DataReceivedEventNotifier.Set();
                    }
                }
                catch (Exception ex) 
                {
                    Instance().Log( LogLevel.Error, ex.Message );
                    Instance().Log( LogLevel.Error, ex.StackTrace );
                }
            }
        }
        #endregion

        #region constants
        internal static readonly int MAX_DATAFIELD_SIZE = 0xFFF7;
        /// <summary>
        /// 0x10001 is the 0xFFFF largest 16-bit length plus the 2 CRC bytes. The read buffer holds
        /// two such packets.
        /// </summary>
        internal static readonly int MAX_PACKET_SIZE = 0x10001;
        internal static readonly int READ_BUFFER_SIZE = MAX_PACKET_SIZE * 2;
        internal static readonly int MAX_RB_INDEX = READ_BUFFER_SIZE - 1;

        internal static readonly int ZERO_INDEX = 0;

        const String COM = "COM";
        const int DEFAULT_BAUD_RATE = 9600;
        const int DATA_BITS = 8;
        const int RESPONSE_TIMEOUT = 2000;    // ms
        const int RESPONSE_TIMEOUT_EX = 3000;    // ms
        const int RESPONSE_TIMEOUT_PARAMSEND = 10000;    // ms
        const int INTER_CHARACTER_TIMEOUT = 250;    // ms
        const int MIN_DELAY_BETWEEN_CONSECUTIVE_PACKETS = 25; //ms
        const int MAX_CTS_WAIT = 250;    // ms
        const int MAX_EMPTY_MULTI_PACKETS = 5;

        const int ADF_BUFFER_PARAM_ID = 392;    //  Automatic download
        const int MAXIMUM_SEND_ATTEMPTS = 3;

        /// <summary>
        /// The smallest frame: a header with no data, then the CRC.
        /// </summary>
        const int MIN_PACKET_SIZE = MIN_PACKET_LENGTH + CRC_LENGTH;
        const int MIN_PACKET_LENGTH = 8;
        const int CRC_LENGTH = 2;
        
        const string LOGING_REGISTRY_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Debug\SPCITrans.dll";
        const string LOGING_REGISTRY_VALUE = "level";
        const string LOGING_REGISTRY_FILEPATH = "filepath";
        #endregion

        #region Static Fields
        private static Object syncObj = new Object();
        private static SpciTrans instance = null;
        /// <summary>
        /// Shared by all threads and keyed by port name such as "COM3". It may only be read or
        /// changed under syncObj.
        /// </summary>
        private static Dictionary<String, SerialCommContext> commContexts;
        private static String LOG_DIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\123Scan2\Logs";
        private static String DEFAULT_LOG_FILEPATH = LOG_DIR + @"\SPCITrans.log";
        #endregion

        #region Fields
        private readonly bool logging;
        private readonly int loglevel;
        private readonly StreamWriter logfileWriter;
        #endregion
    }
}
