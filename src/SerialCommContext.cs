/*
 * Holds the per-port state that callers and a reader thread share: the serial port, the device's
 * capability reply, event handles, a ring buffer with head and tail indices, and a queue of
 * response packets. The response queue methods all lock responseQueueSyncObj, so adds from one
 * thread and removals from another do not interleave. AddResponsePacket also signals
 * responseQueueEvent, which lets a waiting thread wake and then drain the queue with
 * RemoveResponsePacket. The ring buffer methods take no lock of their own, so keeping head and
 * tail consistent is left to the threads that use them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;

namespace SPCITrans
{
    /// <summary>
    /// This class defines a context for serial communication.
    /// </summary>
    public class SerialCommContext
    {
        private string portName;
        /// <summary>
        /// Gets the port name.
        /// </summary>
        /// <value>The port name.</value>
        public string PortName
        {
            get { return portName; }
        }

        private SerialPort serialPort;
        internal SerialPort SerialPort
        {
            get { return serialPort; }
        }

        /// <summary>
        /// ParamSendValue.GenerateMultiPacketContentFields reads maxPacketSize from this reply to
        /// size each data field, so it must be set before that call.
        /// </summary>
        private CapabilityReply capability;
        /// <summary>
        /// Gets the capability of the device connected to the port.
        /// </summary>
        /// <value>The capability.</value>
        public CapabilityReply Capability
        {
            get { return capability; }
            internal set { capability = value; }
        }

        /// <summary>
        /// Auto-reset: each Set releases one waiting thread, and the event then returns to
        /// unsignaled on its own.
        /// </summary>
        private AutoResetEvent ctsChangedEventNotifier;
        internal AutoResetEvent CtsChangedEventNotifier
        {
            get { return ctsChangedEventNotifier; }
        }
        private AutoResetEvent dataReceivedEventNotifier;
        internal AutoResetEvent DataReceivedEventNotifier
        {
            get { return dataReceivedEventNotifier; }
        }

        private Thread readerThread;

        internal Thread ReaderThread
        {
            get { return readerThread; }
            set { readerThread = value; }
        }

        private bool shutdownReaderThread;
        internal bool ShutdownReaderThread
        {
            get { return shutdownReaderThread; }
            set { shutdownReaderThread = value; }
        }

        /// <summary>
        /// Ring buffer filled by the reader thread; head is the first unread index and tail is
        /// the next index to write.
        /// </summary>
        private byte[] readBuffer;

        internal byte[] ReadBuffer
        {
            get { return readBuffer; }
            set { readBuffer = value; }
        }

        private int rbHead;

        internal int BufferHead
        {
            get { return rbHead; }
            set { rbHead = value; }
        }

        private int rbTail;

        internal int BufferTail
        {
            get { return rbTail; }
            set { rbTail = value; }
        }

        private List<Packet> responseQueue;

        internal List<Packet> ResponseQueue
        {
            get { return responseQueue; }
        }
        /// <summary>
        /// Because this event is auto-reset, several adds before a wait leave only one signal, so
        /// one wake-up may find more than one packet queued.
        /// </summary>
        private AutoResetEvent responseQueueEvent;

        internal AutoResetEvent ResponseQueueEvent
        {
            get { return responseQueueEvent; }
        }
        /// <summary>
        /// Used only by the response queue methods below, so queue access never contends with
        /// SyncObject or SendSyncObject.
        /// </summary>
        private object responseQueueSyncObj;

        private object syncObject;

        internal object SyncObject
        {
            get { return syncObject; }
        }

        /// <summary>
        /// Guards writes to the port apart from SyncObject, so the reader thread can send a NAK
        /// while a caller holds SyncObject waiting for its reply.
        /// </summary>
        private object sendSyncObject;

        internal object SendSyncObject
        {
            get { return sendSyncObject; }
        }

        private SerialPinChangedEventHandler pinChangedEventHandler;

        internal SerialPinChangedEventHandler PinChangedEventHandler
        {
            get { return pinChangedEventHandler; }
            set { pinChangedEventHandler = value; }
        }

        private SerialDataReceivedEventHandler dataReceivedEventHandler;

        internal SerialDataReceivedEventHandler DataReceivedEventHandler
        {
            get { return dataReceivedEventHandler; }
            set { dataReceivedEventHandler = value; }
        }

        /// <summary>
        /// The events start unsignaled and the ring buffer starts empty with head and tail at 0.
        /// The port name is read from serialPort, so serialPort must not be null.
        /// </summary>
        internal SerialCommContext(SerialPort serialPort)
        {
            this.serialPort = serialPort;
            this.shutdownReaderThread = false;
            this.ctsChangedEventNotifier = new AutoResetEvent(false);
            this.dataReceivedEventNotifier = new AutoResetEvent(false);
            this.readBuffer = new byte[SpciTrans.READ_BUFFER_SIZE];
            this.rbHead = 0;
            this.rbTail = 0;
            this.syncObject = new object();
            this.sendSyncObject = new object();
            this.portName = serialPort.PortName;
            this.responseQueue = new List<Packet>();
            this.responseQueueEvent = new AutoResetEvent(false);
            this.responseQueueSyncObj = new object();
        }

        private SerialCommContext()
        {
        }

        internal UInt16 GetPacketNumber()
        {
            return 0x01;
        }
        internal void AddResponsePacket(Packet packet)
        {
            // Adding and signaling happen under the same lock, so a woken waiter that takes the
            // lock finds the packet already queued.
            lock (this.responseQueueSyncObj)
            {
                this.ResponseQueue.Add(packet);

                //Set the response queue event
                this.responseQueueEvent.Set();
            }
        }
        /// <summary>
        /// Removes the oldest packet first, in arrival order. On an empty queue, packet stays null
        /// and the method returns false; the null check runs on the local copy after the lock is
        /// released.
        /// </summary>
        internal bool RemoveResponsePacket(out Packet packet)
        {
            packet = null;
            lock (this.responseQueueSyncObj)
            {
                if (this.ResponseQueue.Count > 0)
                {
                    packet = this.ResponseQueue.ElementAt(0);
                    this.responseQueue.RemoveAt(0);
                }
            }
            if (packet == null)
                return false;
            return true;
        }
        internal bool IsResponseQueueEmpty()
        {
            bool isEmpty;
            lock (this.responseQueueSyncObj)
            {
                isEmpty = this.ResponseQueue.Count == 0;
            }
            return isEmpty;
        }
        internal void ClearResponseQueue()
        {
            lock (this.responseQueueSyncObj)
            {
                this.ResponseQueue.Clear();
            }
        }
        /// <summary>
        /// Equal head and tail mean empty; tail is the next index to write, so the count excludes
        /// it, and when tail has wrapped the ring size comes from MAX_RB_INDEX.
        /// </summary>
        internal int GetReadBufferContentLength()
        {
            int len;
            // For example, if MAX_RB_INDEX were 100 with head 95 and tail 3, the tail has wrapped,
            // so the length is 100 - 95 + 3 = 8.
            if (rbTail > rbHead)
                len = rbTail - rbHead;
            else if (rbTail < rbHead)
                len = SpciTrans.MAX_RB_INDEX - rbHead + rbTail;
            else
                len = 0;

            return len;
        }
        /// <summary>
        /// The head moves forward by count with no wrap applied here. When the head reaches the
        /// tail the buffer is empty, and both indices reset to 0 so later writes start again at the
        /// front.
        /// </summary>
        internal void AdvanceBufferHead(int count)
        {
            rbHead += count;
            if (rbHead == rbTail)
            {
                rbHead = 0;
                rbTail = 0;
            }
        }
        /// <summary>
        /// Drops every unread byte by making head equal tail at 0.
        /// </summary>
        internal void DiscardBufferContents()
        {
            rbHead = rbTail = 0;
        }
    }
}
