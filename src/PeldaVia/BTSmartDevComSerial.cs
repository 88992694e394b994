/*
 * Drives a device over a serial port at 115200 baud by sending Request objects and parsing framed
 * replies into events. Each reply is a two-byte start marker, a big-endian 32-bit command id, a
 * 16-bit length and that many payload bytes. start() opens the port and hooks up a reader: a
 * polling thread under Mono, otherwise the port's DataReceived event. It then resets outputs and
 * inputs, asks for hardware info, and starts a thread that requests input data every 30 ms. Any
 * read or write failure, or a write more than two seconds after the last reply, goes through
 * onDisconnectDetected, which tears everything down and reports a lost connection at most once per
 * start.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.IO.Ports;

namespace PeldaVia
{
    public class BTSmartDevComSerial : BTSmartDevCom
    {
        /// <summary>
        /// Set to null by stop(), so every user checks for null as well as IsOpen before touching
        /// it.
        /// </summary>
        private SerialPort port;
        private Thread queryThread;
        private Thread comThread;

        /// <summary>
        /// Both timestamps are set in start() and compared in sendRequest; lastRead is refreshed on
        /// every parsed reply.
        /// </summary>
        private DateTime lastWrite;
        private DateTime lastRead;
        /// <summary>
        /// True from start() until stop(); it separates a connection that dropped from one that was
        /// stopped on purpose.
        /// </summary>
        private bool hadCon;

        public override event DInputData onInputsRead;
        public override event DInputConfig onInputsConfigChanged;
        public override event DInputData onInputsChanged;
        public override event DFirmwareData onFirmwareRead;
        public override event DOutputData onOutputsChanged;
        public override event DConnectionLost onConnectionLost;
        public override event DError onError;

        /// <summary>
        /// Cached output values for the two outputs, updated in place by setOutputValue before the
        /// request goes out.
        /// </summary>
        private int[] outputs = new int[2];
        /// <summary>
        /// Four input values plus a battery percentage at index 4; readResponses replaces the whole
        /// array on each input reply.
        /// </summary>
        private int[] inputs = new int[5];
        /// <summary>
        /// Values last sent to onInputsChanged listeners; starts as all zeros, so the first reading
        /// with a clear difference triggers a change event.
        /// </summary>
        private int[] inputsLastNotified = new int[5];
        /// <summary>
        /// Only indexes 0 to 3 are ever set by setInputConfig; index 4 stays null.
        /// </summary>
        private InputConfig[] inputConfigs = new InputConfig[5];

        /// <summary>
        /// Configures the port without opening it; start() opens it. With the 2000 ms timeouts, a
        /// ReadByte or Write that stalls throws TimeoutException, which the callers treat as a
        /// disconnect.
        /// </summary>
        public BTSmartDevComSerial(string portName)
        {
            port = new SerialPort(portName);
            port.BaudRate = 115200;
            port.RtsEnable = false;
            port.DtrEnable = false;
            port.DataBits = 8;
            port.ReadTimeout = 2000;
            port.WriteTimeout = 2000;
        }

        /// <summary>
        /// Accepts "ttyACM" names, rejects any other "tty" name and accepts everything without
        /// "tty"; for example "/dev/ttyACM0" and "COM3" pass, "/dev/ttyUSB0" does not.
        /// </summary>
        private static bool isValidDonglePort(string name)
        {
            if (name.ToLower().Contains("ttyacm"))
            {
                return true;
            }
            if (name.ToLower().Contains("tty"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Mirror of isValidDonglePort for "ttyUSB" names: "/dev/ttyUSB0" and "COM3" pass,
        /// "/dev/ttyACM0" does not.
        /// </summary>
        private static bool isValidUSBPort(string name)
        {
            if (name.ToLower().Contains("ttyusb"))
            {
                return true;
            }
            if (name.ToLower().Contains("tty"))
            {
                return false;
            }
            return true;
        }

        public static string[] getPortNamesDongle()
        {
            return Array.FindAll(SerialPort.GetPortNames(), isValidDonglePort);
        }
        
        public static string[] getPortNamesUSB()
        {
            return Array.FindAll(SerialPort.GetPortNames(), isValidUSBPort);
        }

        private bool isRunningMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }

        /// <summary>
        /// Polling reader used under Mono in place of DataReceived: it checks for bytes every
        /// millisecond and runs the same onData path. When stop() closes or nulls the port, the
        /// loop ends.
        /// </summary>
        private void SER_ReadThread()
        {
            while ((port != null) && (port.IsOpen))
            {
                try
                {
                    if (port.BytesToRead > 0)
                    {
                        onData(null, null);
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }
                catch (Exception)
                {
                    this.onDisconnectDetected();
                }
            }
        }

        /// <summary>
        /// The order matters. Buffers are cleared so old bytes are not parsed, and both timestamps
        /// are set before any request so the two-second check in sendRequest does not fire at once.
        /// hadCon is set before the first request so that a failure during reset() counts as a lost
        /// connection.
        /// </summary>
        public override void start()
        {
            port.Open();
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            lastRead = DateTime.Now;
            lastWrite = DateTime.Now;
            if (isRunningMono())
            {
                Console.WriteLine("detected mono. using fallback");
                comThread = new Thread(SER_ReadThread);
                comThread.Start();
            }
            else
            {
                port.DataReceived += new SerialDataReceivedEventHandler(onData);
            }
            this.hadCon = true;
            this.reset();
            this.queryHardwareInfo();
            // Polls input data every 30 ms while the port is open. Errors in a single poll are
            // ignored. When the loop ends it calls onDisconnectDetected, which only raises
            // onConnectionLost if stop() has not already cleared hadCon.
            this.queryThread = new Thread(delegate()
            {
                try
                {
                    while ((port != null) && (port.IsOpen))
                    {
                        try
                        {
                            this.queryInputs();
                            Thread.Sleep(30);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    this.onDisconnectDetected();
                }
                catch (Exception)
                {
                }
            });
            this.queryThread.Start();
        }

        /// <summary>
        /// Synchronized locks on this instance, so it cannot interleave with sendRequest or
        /// onDisconnectDetected. Failures in each teardown step are swallowed so the later steps
        /// still run.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public override void stop()
        {
            this.hadCon = false;
            try
            {
                if (port != null)
                {
                    if (port.IsOpen)
                    {
                        port.DiscardInBuffer();
                        port.DiscardOutBuffer();
                        port.Close();
                    }
                    port.Dispose();
                    port = null;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (queryThread != null)
                {
                    // Interrupt breaks a thread out of Thread.Sleep with
                    // ThreadInterruptedException; the query loop's inner catch absorbs it, and the
                    // loop then exits because port is already null.
                    queryThread.Interrupt();
                    queryThread = null;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (comThread != null)
                {
                    comThread.Interrupt();
                    comThread = null;
                }
            }
            catch (Exception)
            {
            }    
        }

        /// <summary>
        /// Sends six requests: both outputs set to 0 and inputs 0 to 3 set to resistance mode. The
        /// confirmations arrive later through readResponses.
        /// </summary>
        public override void reset()
        {
            setOutputValue(0, 0);
            setOutputValue(1, 0);
            setInputConfig(0, new InputConfig(InputMode.ANALOG_RESISTANCE));
            setInputConfig(1, new InputConfig(InputMode.ANALOG_RESISTANCE));
            setInputConfig(2, new InputConfig(InputMode.ANALOG_RESISTANCE));
            setInputConfig(3, new InputConfig(InputMode.ANALOG_RESISTANCE));
        }

        /// <summary>
        /// Returns the live field. Because readResponses assigns a new array on each reply, a
        /// caller keeps the snapshot it got.
        /// </summary>
        public override int[] getInputValues()
        {
            return inputs;            
        }

        /// <summary>
        /// Returns the same array that setOutputValue writes into, so later calls change what the
        /// caller holds.
        /// </summary>
        public override int[] getOutputValues()
        {
            return outputs;            
        }

        public override InputConfig[] getInputConfigs()
        {
            return inputConfigs;
        }

        private void log(string str)
        {
        }

        /// <summary>
        /// Shared entry for the DataReceived event and the Mono polling thread; any parse or read
        /// failure, including a read timeout, counts as a disconnect.
        /// </summary>
        private void onData(object sender, SerialDataReceivedEventArgs args)
        {
            try
            {
                this.readResponses();
            }
            catch (Exception)
            {
                this.onDisconnectDetected();
            }
        }

        /// <summary>
        /// The reply carries the same command id and is handled in readResponses, which raises
        /// onFirmwareRead.
        /// </summary>
        private void queryHardwareInfo()
        {
            Request req = new Request(54614593u);
            this.sendRequest(req);
        }

        /// <summary>
        /// Sent by the query thread every 30 ms; its replies refresh inputs and lastRead, which
        /// keeps the two-second check in sendRequest from firing.
        /// </summary>
        private void queryInputs()
        {
            Request req = new Request(4102690354u);
            this.sendRequest(req);
        }

        /// <summary>
        /// Accepts index 0 or 1 and a value from -128 to 127, for example setOutputValue(1, -50).
        /// The cache is updated even when the port is closed and the request is silently dropped.
        /// </summary>
        public override void setOutputValue(int idx, int value)
        {
            if ((idx < 0) || (idx > 1))
            {
                throw new Exception("index out of bounds");
            }
            if ((value < -128) || (value > 127))
            {
                throw new Exception("value out of bounds");
            }
            this.outputs[idx] = value;
            Request req = new Request(1758341636u);
            DTOOutput conf = new DTOOutput(idx, (short)value);
            req.append(conf);
            this.sendRequest(req);
        }

        /// <summary>
        /// Caches the config, then picks one of two request formats by mode. Only the extended
        /// format carries cfg.threshold.
        /// </summary>
        public override void setInputConfig(int idx, InputConfig cfg)
        {
            if ((idx < 0) || (idx > 3))
            {
                throw new Exception("index out of bounds");
            }
            inputConfigs[idx] = cfg;
            switch (cfg.mode)
            {
                case InputMode.UNDEF:
                case InputMode.FEAT:
                    {
                        Request req = new Request(339017619u);
                        DTOInputConfig conf = new DTOInputConfig(idx, cfg.mode);
                        req.append(conf);
                        this.sendRequest(req);
                        break;
                    }
                case InputMode.THRESHOLD:
                case InputMode.ANALOG_DIODE:
                case InputMode.ANALOG_RESISTANCE:
                case InputMode.DIGITAL:
                    {
                        Request req = new Request(2012374297u);
                        DTOInputConfigEx conf = new DTOInputConfigEx(idx, cfg.mode, cfg.threshold);
                        req.append(conf);
                        this.sendRequest(req);
                        break;
                    }
                default:
                    {
                        throw new NotSupportedException("input mode not supported");
                    }
            }            
        }

        /// <summary>
        /// Reads the first payload byte as a status: 0 passes, 1 to 5 throw with msg and a status
        /// name, and any other value also passes. The exception reaches onData and is treated as a
        /// disconnect.
        /// </summary>
        private void checkError(Response resp, string msg)
        {
            switch (resp.data[0])
            {
                case 0x00:
                    {
                        break;
                    }
                case 0x01:
                    {
                        throw new Exception(msg+"\nUNKNOWN_CMD");
                    } 
                case 0x02:
                    {
                        throw new Exception(msg + "\nINVALID_CRC");
                    }
                case 0x03:
                    {
                        throw new Exception(msg + "\nINVALID_FRAME");
                    }
                case 0x04:
                    {
                        throw new Exception(msg + "\nINVALID_CONFIG_OUT");
                    }
                case 0x05:
                    {
                        throw new Exception(msg + "\nINVALID_VALUE");
                    }
            }
        }

        /// <summary>
        /// Synchronized keeps whole requests from interleaving on the wire between the query thread
        /// and callers on other threads.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void sendRequest(Request req)
        {
            if ((port == null) || (!port.IsOpen))
            {
                return;
            }
            try
            {
                log("writing " + req.getLength() + " bytes");
                port.Write(req.getData(), 0, req.getLength());
                log("written");
                lastWrite = DateTime.Now;
                // Checked after the write. If the device has not replied for over two seconds, for
                // example lastRead at 10.0 s and the write at 12.5 s, the link is treated as lost.
                if ((lastWrite - lastRead).TotalMilliseconds > 2000)
                {
                    this.onDisconnectDetected();
                }
            }
            catch (Exception)
            {
                this.onDisconnectDetected();
            }
        }

        /// <summary>
        /// Synchronized and re-entrant, so calling it from inside sendRequest, which already holds
        /// the lock, does not deadlock.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void onDisconnectDetected()
        {
            // Read before stop(), which clears it so that a deliberate stop is no lost connection.
            bool wasConnected = this.hadCon;
            stop();
            if ((this.onConnectionLost != null) && (wasConnected))
            {
                // BeginInvoke keeps listener work off the serial and poll threads; it takes one
                // listener at a time.
                foreach (DConnectionLost listener in this.onConnectionLost.GetInvocationList())
                {
                    listener.BeginInvoke(this, null, null);
                }
            }
        }

        /// <summary>
        /// Compares the first four channels with a tolerance: a jump over 32 counts, for example
        /// 100 to 140, but 100 to 120 does not. Any change between values of 1 or less also counts,
        /// such as 0 to 1. When it reaches index 4, the battery, it returns at once, and any
        /// difference of 1 or more counts.
        /// </summary>
        private bool changed(int[] vold, int[] vnew)
        {
            for (int i = 0; i < vold.Length; i++)
            {
                int n = Math.Abs(vold[i] - vnew[i]);
                bool fast = (vold[i] <= 1) && (vnew[i] <= 1) && (vold[i] != vnew[i]);
                if (i == 4) //battery
                {
                    return n >= 1;
                }
                if ((n > 32) || (fast))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps a reading of 6000 to 8700 linearly onto 0 to 100 and clamps outside that range; for
        /// example 7350 gives (1350*100)/2700 = 50.
        /// </summary>
        private int toBattery(int u)
        {
            if (u < 6000)
            {
                return 0;
            }
            if (u > 8700)
            {
                return 100;
            }
            return ((u - 6000)*100)/2700;
        }

        /// <summary>
        /// Parses replies until no bytes remain and dispatches on command id. Every listener is
        /// called with BeginInvoke, so callbacks run off this reading thread.
        /// </summary>
        private void readResponses()
        {
            while ((port.IsOpen) && (port.BytesToRead>0))
            {
                Response resp = readResponse();
                lastRead = DateTime.Now;

                switch (resp.cmd)
                {
                    case 54614593u:
                        {
                            log("GET_INFORMATION");
                            DTOInformation info = DTO.fromBytes<DTOInformation>(resp.data);
                            if (this.onFirmwareRead != null)
                            {
                                foreach (DFirmwareData listener in this.onFirmwareRead.GetInvocationList())
                                {
                                    listener.BeginInvoke(this, info.getFirmware(), null, null);
                                }
                            }
                            
                            break;
                        }
                    case 4102690354u:
                        {
                            log("GET_INPUT_DATA");
                            
                            DTOInputs inpts = DTO.fromBytes<DTOInputs>(resp.data);
                            // Inputs 1 to 4 are taken as returned, and the fifth value is
                            // converted to a battery percentage.
                            inputs = new int[] { inpts.i1.getValue(), inpts.i2.getValue(), inpts.i3.getValue(), inpts.i4.getValue(), this.toBattery(inpts.i5.getValue()) };
                            if (this.onInputsRead != null)
                            {
                                foreach (DInputData listener in this.onInputsRead.GetInvocationList())
                                {
                                    listener.BeginInvoke(this, inputs, null, null);
                                }
                            }
                            // changed() runs only when someone listens to onInputsChanged.
                            // inputsLastNotified moves only when an event fires, so small drifts
                            // add up until they pass the threshold.
                            if ((this.onInputsChanged != null) && (changed(inputs, inputsLastNotified)))
                            {
                                Array.Copy(inputs, inputsLastNotified, inputs.Length);
                                foreach (DInputData listener in this.onInputsChanged.GetInvocationList())
                                {
                                    listener.BeginInvoke(this, inputs, null, null);
                                }
                            }
                 
                            break;
                        }
                    case 2012374297u:
                        {
                            log("CONFIG_INPUTS_EX");
                            // Both config confirmations pass the cached inputConfigs to listeners,
                            // not values echoed by the device.
                            this.checkError(resp, "error while configuring inputs");
                            if (this.onInputsConfigChanged != null)
                            {
                                foreach (DInputConfig listener in this.onInputsConfigChanged.GetInvocationList())
                                {
                                    listener.BeginInvoke(this, inputConfigs, null, null);
                                }
                            }
                            break;
                        }
                    case 339017619u:
                        {
                            log("CONFIG_INPUTS");
                            this.checkError(resp, "error while configuring inputs");
                            if (this.onInputsConfigChanged != null)
                            {
                                foreach (DInputConfig listener in this.onInputsConfigChanged.GetInvocationList())
                                {
                                    listener.BeginInvoke(this, inputConfigs, null, null);
                                }
                            }
                            break;
                        }
                    case 1758341636u:
                        {
                            log("CONFIG_OUTPUTS");
                            this.checkError(resp, "error while settings outputs");
                            if (this.onOutputsChanged != null)
                            {
                                foreach (DOutputData listener in this.onOutputsChanged.GetInvocationList())
                                {
                                    listener.BeginInvoke(this, outputs, null, null);
                                }
                            }
                            break;
                        }

                    default:
                        {
                            log("OTHER");
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Blocks until a full frame is read; if any read exceeds the 2000 ms timeout, it throws.
        /// </summary>
        private Response readResponse()
        {
            log("waiting for SOF");
            // Each pass reads one byte and reads a second only when the first is 0x5A; the loop
            // ends after 0x5A followed by 0xA5.
            while ((port.ReadByte() != 0x5A) || (port.ReadByte() != 0xA5))
            {
            }
            log("got SOF");
            uint cmd = this.readU32();
            log("cmdID: " + cmd);
            ushort len = this.readU16();
            log("len: " + len);
            byte[] data = readBytes(len);
            log("data: " + data);
            return new Response() {cmd = cmd, len = len, data = data};
        }

        /// <summary>
        /// Big-endian: bytes 0x01 0x02 0x03 0x04 give 0x01020304. C# evaluates operands left to
        /// right, so the bytes come in wire order.
        /// </summary>
        private uint readU32()
        {
            return (uint)(
                (port.ReadByte() << 24) |
                (port.ReadByte() << 16) |
                (port.ReadByte() << 8) | 
                (port.ReadByte()));
        }

        private ushort readU16()
        {
            return (ushort)(
                (port.ReadByte() << 8) |
                (port.ReadByte()));
        }

        /// <summary>
        /// Returns null for a zero-length payload instead of an empty array.
        /// </summary>
        private byte[] readBytes(int len)
        {
            if (len == 0)
            {
                return null;
            }
            byte[] resp = new byte[len];
            int num = 0;
            while (num < len)
            {
                // Read may return fewer bytes than requested, so the offset moves forward until
                // len bytes are filled.
                num += port.Read(resp, num, len - num);
            }
            return resp;
        }

        /// <summary>
        /// One parsed frame; len equals data.Length, except that data is null when len is 0.
        /// </summary>
        private struct Response
        {
            public uint cmd;
            public ushort len;
            public byte[] data;
        }
    }
}
