/*
 * Drives a BT Smart controller over Bluetooth Low Energy through a Bluegiga dongle on a serial
 * port, using BGLib to build commands and to parse replies. Outgoing commands are queued as
 * actions, and a worker thread started by init runs them one at a time. Incoming bytes are parsed
 * on the SerialPort event thread, or under Mono on a polling thread, and BGLib raises the BT_
 * handlers below on that thread. A search runs scan, connect, service discovery and attribute
 * discovery in that order, with each step started from the event that ends the previous one. After
 * that, reset and queryHardwareInfo queue the device setup and the first reads. A shared pending
 * counter makes each queued read or write wait for the reply to the one before it.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;

namespace PeldaVia
{
    /// <summary>
    /// Public calls only queue commands or return cached arrays, while the device's answers arrive
    /// through the BT_ handlers on the parsing thread.
    /// </summary>
    public class BTSmartDevComBlueGiga : BTSmartDevCom
    {

        public override event DInputData onInputsRead;
        public override event DInputConfig onInputsConfigChanged;
        public override event DInputData onInputsChanged;
        public override event DFirmwareData  onFirmwareRead;
        public override event DOutputData onOutputsChanged;
        public override event DConnectionLost onConnectionLost;
        public override event DError onError;
        /// <summary>
        /// Reports the progress of searchAndConnectBTSmart as step text; done is true only when
        /// raised from onInitDone.
        /// </summary>
        public event DFoundBTSmart onFoundBTSmart;

        public delegate void DFoundBTSmart(object sender, String step, bool done);

        /// <summary>
        /// One parser instance keeps the receive state for every byte read from the port and raises
        /// the handlers attached in the constructor; it is also the lock object in pendingRequire.
        /// </summary>
        private Bluegiga.BGLib bglib = new Bluegiga.BGLib();
        private SerialPort serial;

        /// <summary>
        /// Handle of the open link, set by BT_ConnectionStatusEvent and passed in every ATT
        /// command; disconnect and stop set it back to 0.
        /// </summary>
        private byte connectionHandle=0;       
        
        /// <summary>
        /// BT_ATTClientProcedureCompletedEvent uses FINDING_SERVICES and FINDING_SERVICE_ATTRIBUTES
        /// to walk discovery, and BT_ConnectionDisconnected acts only in CONNECTED.
        /// </summary>
        private enum State          {NONE =0, SCANNING = 1, CONNECTING = 2, FINDING_SERVICES = 3, FINDING_SERVICE_ATTRIBUTES = 4, CONNECTED =5};
        private State state = State.NONE;
        /// <summary>
        /// Values of the two outputs in the range -128..127; the getter and onOutputsChanged hand
        /// out this same array.
        /// </summary>
        private int[] outputs = new int[2];
        /// <summary>
        /// Indices 0 to 3 hold inputs 1 to 4 after modInput; index 4 holds the raw battery level
        /// byte.
        /// </summary>
        private int[] inputs = new int[5];
        /// <summary>
        /// setInputConfig fills indices 0 to 3, and modInput reads the entry with the same index as
        /// the input.
        /// </summary>
        private InputConfig[] inputConfigs = new InputConfig[5];        


        /// <summary>
        /// Services found by the group search; the procedure-completed handler removes them from
        /// the front one at a time, so the list is empty once discovery ends.
        /// </summary>
        private Collection<BGService> services = new Collection<BGService>();
        /// <summary>
        /// Characteristics found during discovery, looked up by UUID for writes and by value handle
        /// for incoming values; stop clears it.
        /// </summary>
        private Collection<BGAttr> attributes = new Collection<BGAttr>();
        /// <summary>
        /// Scan results, kept so that repeated advertisements of the same name are skipped; cleared
        /// at each scan start.
        /// </summary>
        private Collection<BGScanResult> devices = new Collection<BGScanResult>();

        /// <summary>
        /// Worker that runs queued actions; init sets it, and stop clears it, which is what ends
        /// the worker's loop.
        /// </summary>
        private Thread thread = null;
        /// <summary>
        /// 1 while a queued read or write waits for its reply and 0 otherwise; pendingRequire
        /// raises it, and the procedure-completed and attribute-value handlers clear it.
        /// </summary>
        private int pending = 0;
        /// <summary>
        /// FIFO of commands to send; SER_Add enqueues from any thread and only the worker takes, so
        /// commands leave in the order they were queued.
        /// </summary>
        private BlockingCollection<Action> queue = new BlockingCollection<Action>(new ConcurrentQueue<Action>());
        

        /// <summary>
        /// The port is opened here, so a newly created object already holds it; isDonglePresent or
        /// stop close it again.
        /// </summary>
        public BTSmartDevComBlueGiga(String portName)
        {

            System.Console.WriteLine(portName);
            serial = new SerialPort(portName);            
            serial.Handshake = Handshake.RequestToSend;                                    
            serial.BaudRate = 115200;
            serial.DataBits = 8;
            serial.StopBits = StopBits.One;
            serial.Parity = Parity.None;
            serial.DtrEnable = true;
            serial.RtsEnable = true;
            
            // The handlers are attached before the port opens, so any reply parsed right after
            // Open already reaches them.
            bglib.BLEEventGAPScanResponse += new Bluegiga.BLE.Events.GAP.ScanResponseEventHandler(BT_GAPScanResponseEvent);
            bglib.BLEEventConnectionStatus += new Bluegiga.BLE.Events.Connection.StatusEventHandler(BT_ConnectionStatusEvent);
            bglib.BLEEventConnectionDisconnected += new Bluegiga.BLE.Events.Connection.DisconnectedEventHandler(BT_ConnectionDisconnected);
            bglib.BLEEventATTClientGroupFound += new Bluegiga.BLE.Events.ATTClient.GroupFoundEventHandler(BT_ATTClientGroupFoundEvent);
            bglib.BLEEventATTClientFindInformationFound += new Bluegiga.BLE.Events.ATTClient.FindInformationFoundEventHandler(BT_ATTClientFindInformationFoundEvent);
            bglib.BLEEventATTClientAttributeValue += new Bluegiga.BLE.Events.ATTClient.AttributeValueEventHandler(BT_ATTClientAttributeValueEvent);
            bglib.BLEEventATTClientProcedureCompleted += new Bluegiga.BLE.Events.ATTClient.ProcedureCompletedEventHandler(BT_ATTClientProcedureCompletedEvent);
            bglib.BLEResponseSystemHello += new Bluegiga.BLE.Responses.System.HelloEventHandler(BT_OnHello);
            bglib.BLEEventSystemProtocolError += new Bluegiga.BLE.Events.System.ProtocolErrorEventHandler(BT_OnError);
            
            serial.Open();
            // Under Mono a polling thread reads the port instead of the DataReceived event; both
            // paths feed SER_Read.
            if (isRunningMono())
            {
                System.Console.WriteLine("detected mono. using fallback");
                new Thread(SER_ReadThread).Start();
            }
            else
            {
                serial.DataReceived += new SerialDataReceivedEventHandler(SER_DataReceivedHandler);
            }            
        }
        
        /// <summary>
        /// Must run before any queued action is processed; searchAndConnectBTSmart calls it before
        /// the scan. Each call starts a new worker that takes from the same queue.
        /// </summary>
        private void init()
        {
            
            // Exceptions from a failing action are caught as well, so one bad action does not end
            // the worker.
            thread = new Thread( () =>
            {	
                // Exits only after stop clears thread. Its interrupt then wakes a waiting Take
                // or action, so the loop checks again.
                while (thread != null)
                {
                    try
                    {
                        // An interrupted Take or action throws here and does not end the process.
                        queue.Take().Invoke();
                        // Polls every 2 ms until BGLib no longer reports busy, so the next action
                        // is not sent while the previous command is still in progress.
                        while (bglib.IsBusy())
                        {
                            Thread.Sleep(2); 
                        }
                    } catch (Exception)
                    {

                    }
                    
                }
            });
            thread.Start();            
            // Queues a disconnect of the current handle (0 on a new object or after stop) ahead of
            // the discover command that startScan adds.
            disconnect();
        }

        //find no way to start and stop serial port connection wo strange behaviour
        override public void start()
        {
           
        }

        /// <summary>
        /// Clears the link and discovery state, closes the serial port and ends the worker.
        /// </summary>
        override public void stop()
        {
            disconnect();
            services.Clear();
            attributes.Clear();
            connectionHandle = 0;
            pending = 0;
            state = State.NONE;
            // Closing the port also ends the loop of SER_ReadThread under Mono.
            serial.Close();
            if (thread != null)
            {
                // Cleared before the interrupt, so the woken worker sees null and ends.
                Thread worker = thread;
                thread = null;
                worker.Interrupt();
            }
            


        }

        /// <summary>
        /// Everything is queued in this order: both outputs to 0, inputs 1 to 4 to resistance mode,
        /// byte 0x00 to the communication channel characteristic, then notifications for the
        /// battery and for inputs 4 down to 1. The attribute lookups succeed only after discovery
        /// has filled attributes, and every queued write waits in pendingRequire for the reply to
        /// the one before.
        /// </summary>
        override public void reset()
        {
            setOutputValue(0, 0);
            setOutputValue(1, 0);

            setInputConfig(0, new InputConfig(InputMode.ANALOG_RESISTANCE));
            setInputConfig(1, new InputConfig(InputMode.ANALOG_RESISTANCE));
            setInputConfig(2, new InputConfig(InputMode.ANALOG_RESISTANCE));
            setInputConfig(3, new InputConfig(InputMode.ANALOG_RESISTANCE));

            writeInt8(attribute(BGUUID.CommunicationChannelValue_UUID), 0x00);


            enableNotification(attribute(BGUUID.BatteryLevel_UUID));
            enableNotification(attribute(BGUUID.InputValue4_UUID));
            enableNotification(attribute(BGUUID.InputValue3_UUID));
            enableNotification(attribute(BGUUID.InputValue2_UUID));
            enableNotification(attribute(BGUUID.InputValue1_UUID));
            
        }

             

        /// <summary>
        /// Returns the live array that BT_ATTClientAttributeValueEvent writes into, not a copy.
        /// </summary>
        override public int[] getInputValues()
        {
            return inputs;
        }

        override public int[] getOutputValues()
        {
            return outputs;
        }
                

        /// <summary>
        /// Returns the live array that setInputConfig writes into.
        /// </summary>
        override public InputConfig[] getInputConfigs()
        {
            return inputConfigs;
        }

        /// <summary>
        /// Checks the index and the value, stores the value, queues the write and raises
        /// onOutputsChanged right away, before the device has received it. writeInt8 casts to a
        /// byte, so -1 goes out as 0xFF and 127 as 0x7F.
        /// </summary>
        override public void setOutputValue(int idx, int value) 
        {
            if (idx < 0 || idx > 1)
            {
                throw new Exception("index out of bounds");
            }
            if (value < -128 || value > 127)
            {
                throw new Exception("value out of bounds");
            }
            outputs[idx] = value;
            if (idx == 0)
            {
                writeInt8(attribute(BGUUID.OutputValue1_UUID), value);
            }
            if (idx == 1)
            {
                writeInt8(attribute(BGUUID.OutputValue2_UUID), value);
            }

            if (onOutputsChanged != null)
            {
                onOutputsChanged(this, outputs);
            }


        }

        /// <summary>
        /// The config is stored before the write, so modInput applies it to the next reading. The
        /// device only receives a voltage or resistance code, and the GREATER and SMALLER threshold
        /// tests happen in modInput; for example, ANALOG_RESISTANCE_SMALLER sends 0x0b.
        /// </summary>
        override public void setInputConfig(int idx, InputConfig cfg)
        {
            if (idx < 0 || idx > 3)
            {
                throw new Exception("index out of bounds");
            }            
            inputConfigs[idx] = cfg;

            
            //0x0a analog voltage
            //0x0b analog resistance
            int mode = 0x00;
            // NONE is sent as voltage mode; a mode not named in this chain leaves 0x00.
            if (cfg.mode == InputMode.NONE || cfg.mode == InputMode.ANALOG_VOLTAGE)
            {
                mode = 0x0a; 
            } else if (cfg.mode == InputMode.ANALOG_VOLTAGE_GREATER){
                mode = 0x0a;
            } else if (cfg.mode == InputMode.ANALOG_VOLTAGE_SMALLER)
            {
                mode = 0x0a;
            } else if (cfg.mode == InputMode.ANALOG_RESISTANCE)
            {
                mode = 0x0b;
            } else if (cfg.mode == InputMode.ANALOG_RESISTANCE_GREATER)
            {
                mode = 0x0b;
            } else if (cfg.mode == InputMode.ANALOG_RESISTANCE_SMALLER)
            {
                mode = 0x0b;
            }

            if (idx == 0)
            {
                writeInt8(attribute(BGUUID.InputConfig1_UUID), mode);
            }
            if (idx == 1)
            {
                writeInt8(attribute(BGUUID.InputConfig2_UUID), mode);
            }
            if (idx == 2)
            {
                writeInt8(attribute(BGUUID.InputConfig3_UUID), mode);
            }
            if (idx == 3)
            {
                writeInt8(attribute(BGUUID.InputConfig4_UUID), mode);
            }
            


            if (onInputsConfigChanged != null)
            {
                onInputsConfigChanged(this, inputConfigs);
            }
            

            
        }

        /// <summary>
        /// Runs on the thread that parsed the disconnect event. After stop, each connection-lost
        /// listener is started through BeginInvoke, so this thread does not wait for them.
        /// </summary>
        private void onDisconnectDetected()
        {
            stop();
            if (onConnectionLost != null)
            {
                foreach (DConnectionLost listener in onConnectionLost.GetInvocationList())
                {
                    listener.BeginInvoke(this, null, null);
                }
            }
        }

        /******************************
         * Bluegiga Handling
         *******************************/

        private void log(String str)
        {
           System.Console.WriteLine(str);
        }

        /// <summary>
        /// Set by BT_OnHello on the parsing thread and never reset, so once true it stays true for
        /// this object.
        /// </summary>
        private bool gotHello = false;


        private void BT_OnHello(object sender, Bluegiga.BLE.Responses.System.HelloEventArgs e)
        {
            gotHello = true;

        }

        /// <summary>
        /// Sends a hello and waits a fixed 250 ms for the reply to be parsed; a reply arriving
        /// later comes after the result has been returned and the port closed.
        /// </summary>
        public bool isDonglePresent()
        {
            bglib.SendCommand(serial, bglib.BLECommandSystemHello());
            Thread.Sleep(250);
            //close active connection to avoid error messages on next open
            if (!gotHello)
            {
                serial.Close();
            }
            return gotHello;
        }

        
        /// <summary>
        /// Starts the worker and the scan; the rest of the connection runs from BLE events and is
        /// reported through onFoundBTSmart.
        /// </summary>
        public void searchAndConnectBTSmart()
        {
            init();
            startScan();
            
        }

        private void startScan()
        {
            // Cleared so that a device seen in an earlier scan is handled, and can connect, again.
            devices.Clear();
            state = State.SCANNING;
            SER_Add( () =>
            {
                SER_TX(bglib.BLECommandGAPDiscover(1));
            });
        }



        /// <summary>
        /// The state changes to NONE only when the worker runs this action, not at the call.
        /// </summary>
        private void stopScan()
        {
            SER_Add(() =>
            {
                state = State.NONE;
                SER_TX(bglib.BLECommandGAPEndProcedure());
            });
        }

        /// <summary>
        /// Called from BT_GAPScanResponseEvent. The end-scan command is queued before the connect
        /// command, so the worker sends them in that order.
        /// </summary>
        public void connect(BGScanResult res)
        {
            if( onFoundBTSmart != null)
            {
                onFoundBTSmart(this, "connecting", false);
            }
            stopScan();
           
            state =State.CONNECTING;
            SER_Add(() =>
            {
                SER_TX(bglib.BLECommandGAPConnectDirect(res.mac,(byte) res.macType, 0x0010, 0x0020, 0x0100, 0x0000));
            });            
        }

        /// <summary>
        /// The handle is taken before it is reset to 0 below, so the queued action disconnects the
        /// link that was open.
        /// </summary>
        public void disconnect()
        {
            state = State.NONE;
            byte handle = connectionHandle;
            SER_Add(() =>
            {
                SER_TX(bglib.BLECommandConnectionDisconnect(handle));
            });
            connectionHandle = 0;
        }

        /// <summary>
        /// Linear search that returns the first attribute with that UUID, or null if discovery did
        /// not find one.
        /// </summary>
        private BGAttr attribute(BGUUID uuid)
        {
            foreach (BGAttr attr in attributes)
            {
                if (uuid.equals(attr.uuid))
                {
                    return attr;
                }
            }
            return null;
        }
        /// <summary>
        /// Compares the handle named by an incoming value with each attribute's value handle and
        /// returns null when none matches.
        /// </summary>
        private BGAttr attribute(ushort handle)
        {
            foreach (BGAttr attr in attributes)
            {
                if ( attr.chrhandle == handle)
                {
                    return attr;
                }
            }
            return null;
        }

        /// <summary>
        /// Called only inside queued actions, so it runs on the worker thread. It sleeps in 1 ms
        /// steps until a reply has cleared pending, then claims pending for the next request. The
        /// worker stays here meanwhile, so no later action runs.
        /// </summary>
        private void pendingRequire()
        {
            
            lock (bglib)
            {

                while (pending > 0)
                {
                    Thread.Sleep(1);
                }
                pending++;
            }
        }

        /// <summary>
        /// Sets 0 instead of decrementing, so one reply frees the next request whatever the count
        /// was.
        /// </summary>
        private void pendingRelease()
        {            
            pending=0;
        }


        /// <summary>
        /// Searches the whole handle range 0x0001 to 0xffff for groups of the type given by the two
        /// bytes. Each group found goes into services, and the procedure-completed event that
        /// follows starts the attribute walk.
        /// </summary>
        private void findServices()
        {
            if (onFoundBTSmart != null)
            {
                onFoundBTSmart(this, "fetching services", false);
            }

            SER_Add(() =>
            {
                SER_TX(bglib.BLECommandATTClientReadByGroupType(connectionHandle, 0x0001, 0xffff, new byte[]{0x00,0x28}));
                state = State.FINDING_SERVICES;
            });           
        }

        /// <summary>
        /// Lists every handle in the service's start..end range; the entries arrive as
        /// find-information events, and the next procedure-completed event moves on to the next
        /// service.
        /// </summary>
        private void findServiceAttributes(BGService service)
        {
            if (onFoundBTSmart != null)
            {
                onFoundBTSmart(this, "fetching service attributes", false);
            }

            SER_Add(() =>
            {
                SER_TX(bglib.BLECommandATTClientFindInformation(connectionHandle, service.start, service.end));
            });
        }
        
        /// <summary>
        /// Called once discovery has emptied services; the final onFoundBTSmart with done set to
        /// true is raised after the setup and reads are queued, not after the device has answered
        /// them.
        /// </summary>
        private void onInitDone()
        {
            if (onFoundBTSmart != null)
            {
                onFoundBTSmart(this, "fetching hardware details", false);
            }

            reset();
            queryHardwareInfo();

            if (onFoundBTSmart != null)
            {
                onFoundBTSmart(this, "", true);
            }
        }


        /// <summary>
        /// Writes the one-byte value 0x01 to the configuration handle recorded during discovery,
        /// not to the characteristic's value handle.
        /// </summary>
        private void enableNotification( BGAttr attr)
        {            
           SER_Add( () =>
            {
                pendingRequire();
                SER_TX(bglib.BLECommandATTClientAttributeWrite(connectionHandle, attr.chrhandle_cfg, new byte[] { 0x01 }));                                       
            });          
        }

        private void writeUInt8(BGAttr attr, byte val)
        {
           SER_Add(
                () =>
                {
                    pendingRequire();
                    SER_TX(bglib.BLECommandATTClientAttributeWrite(connectionHandle, attr.chrhandle, new byte[] { val }));
                                
                 }   
           );
        }        

        /// <summary>
        /// The cast keeps the low 8 bits of the int, so -128 goes out as 0x80 and 300 as 44.
        /// </summary>
        private void writeInt8(BGAttr attr, int val)
        {
            SER_Add(
                 () =>
                 {
                     pendingRequire();
                     SER_TX(bglib.BLECommandATTClientAttributeWrite(connectionHandle, attr.chrhandle, new byte[]{(byte) val}));
                 }
             );

        }

        /// <summary>
        /// Queues a read of the value handle; the answer comes back through
        /// BT_ATTClientAttributeValueEvent, which also releases pending.
        /// </summary>
        private void query(BGAttr attr)
        {
                        
           SER_Add(() =>
            {
                pendingRequire();
                SER_TX(bglib.BLECommandATTClientReadByHandle(connectionHandle, attr.chrhandle));
                
            });
        }



        /// <summary>
        /// These reads run after the writes that reset queued. Input and battery replies update the
        /// inputs array, the firmware reply raises onFirmwareRead, and the other replies are not
        /// stored.
        /// </summary>
        private void queryHardwareInfo()
        {
            query(attribute(BGUUID.BatteryLevel_UUID));
            query(attribute(BGUUID.InputValue1_UUID));            
            query(attribute(BGUUID.InputValue2_UUID));
            query(attribute(BGUUID.InputValue3_UUID));
            query(attribute(BGUUID.InputValue4_UUID));
            query(attribute(BGUUID.FirmwareVersion_UUID));
            query(attribute(BGUUID.HardwareRevision_UUID));
            query(attribute(BGUUID.ModelNumber_UUID));
            query(attribute(BGUUID.Manufacturer_UUID));
        }



        private void dumpAttributes()
        {
            foreach (BGAttr attr in attributes)
            {
                System.Console.WriteLine(attr.uuid.asString());
            }
        }

        /// <summary>
        /// The name is the advertisement data from byte 5 on, one char per byte. Only the first
        /// response for each name is handled, and a name starting with "BT Smart" calls connect
        /// before the result is stored.
        /// </summary>
        private void BT_GAPScanResponseEvent(object sender, Bluegiga.BLE.Events.GAP.ScanResponseEventArgs e)
        {
            byte[] mac = e.sender;
            int address_type = e.address_type;
            string name = ByteArrayToString(e.data, 5);
            int rssi = e.rssi;
            // The duplicate check uses the name only, so two devices with the same name count as
            // one.
            if (!devices.Any(d => d.name.Equals(name)))
            {
                log(name);
                BGScanResult res = new BGScanResult(name, mac, address_type, rssi);
                if (name.StartsWith("BT Smart")){
                    connect(res);
                }
                devices.Add(res);   
            }
        }

        /// <summary>
        /// Disconnects that arrive during a search or after stop are ignored; only a connected link
        /// going down triggers stop and onConnectionLost.
        /// </summary>
        private void BT_ConnectionDisconnected(object sender, Bluegiga.BLE.Events.Connection.DisconnectedEventArgs e)
        {            
            if (state == State.CONNECTED)
            {
                onDisconnectDetected();
            }

        }

        /// <summary>
        /// Proceeds only when both bits of the mask 0x05 are set in flags; the handle is stored
        /// before findServices, whose queued command reads it.
        /// </summary>
        private void BT_ConnectionStatusEvent(object sender, Bluegiga.BLE.Events.Connection.StatusEventArgs e)
        {
            if ((e.flags & 0x05) == 0x05)
            {
                connectionHandle = e.connection;                
                findServices();
            }
        }


       
        /// <summary>
        /// Every completed procedure releases pending. During discovery the handler takes the next
        /// service and lists its attributes; when none is left, the state becomes CONNECTED before
        /// onInitDone, so later completions only release pending. Example: with three services, the
        /// group search and the first two attribute searches each start the next attribute search,
        /// and the fourth completion starts onInitDone.
        /// </summary>
        private void BT_ATTClientProcedureCompletedEvent(object sender, Bluegiga.BLE.Events.ATTClient.ProcedureCompletedEventArgs e)
        {
            pendingRelease();
            if (state == State.FINDING_SERVICES || state == State.FINDING_SERVICE_ATTRIBUTES)
            {   
                state =  State.FINDING_SERVICE_ATTRIBUTES;
                if (services.Count > 0)
                {
                    BGService first = services[0];
                    services.RemoveAt(0);
                    findServiceAttributes(first);                    
                } else
                {
                    dumpAttributes();
                    state = State.CONNECTED;                    
                    onInitDone();
                }
            } 

        }

        private void load( String s)
        {
            System.Console.WriteLine(s);
        }

        /// <summary>
        /// Runs during the group search; the UUID and handle range of each group are kept for the
        /// attribute walk.
        /// </summary>
        private void BT_ATTClientGroupFoundEvent(object sender, Bluegiga.BLE.Events.ATTClient.GroupFoundEventArgs e)
        {

            log("ble_evt_attclient_group_found: connection=" + e.connection + ", start=" + e.start + ", end=" + e.end + ", uuid=[ " + BGUUID.asString(e.uuid) + "]");
            
            BGService service = new BGService(e.uuid, e.start, e.end);
            services.Add(service);
        }

        /// <summary>
        /// Set after a characteristic declaration entry, so that the next entry is read as that
        /// characteristic's UUID.
        /// </summary>
        private bool nextIsUUID = false;

        /// <summary>
        /// Reads the entries as a sequence: an entry with UUID bytes {0x03,0x28} sets nextIsUUID,
        /// the entry right after it becomes a new attribute with its UUID and handle, and an entry
        /// with {0x02,0x29} sets the configuration handle of the attribute added last. Other
        /// entries are ignored.
        /// </summary>
        public void BT_ATTClientFindInformationFoundEvent(object sender, Bluegiga.BLE.Events.ATTClient.FindInformationFoundEventArgs e)
        {
            log("ble_evt_attclient_find_information_found: connection=" + e.connection + ", chrhandle=" + e.chrhandle + ", uuid=[ " + BGUUID.asString(e.uuid) + "]"); 

            if (e.uuid.SequenceEqual(new byte[] { 0x03, 0x28 }))
            {                
                nextIsUUID = true;
            }
            else if (nextIsUUID)
            {
                BGAttr attr = new BGAttr(BGUUID.fromBytes(e.uuid), e.chrhandle);                                
                attributes.Add(attr);                
                nextIsUUID = false;
            }
            else if (e.uuid.SequenceEqual(new byte[] { 0x02, 0x29 }))
            {                
                // Needs an attribute to have been added already; the configuration handle goes to
                // the characteristic found last.
                attributes[attributes.Count - 1].chrhandle_cfg = e.chrhandle;                                        
            }
        }

        private void BT_OnError(object sender, Bluegiga.BLE.Events.System.ProtocolErrorEventArgs e)
        {
            log("ble_evt_system_error: reason=" + e.reason);
        }

        /// <summary>
        /// Releases pending first, then looks up the attribute by handle and drops values for
        /// unknown handles. Each input update rewrites one slot and raises both onInputsRead and
        /// onInputsChanged with the whole array.
        /// </summary>
        private void BT_ATTClientAttributeValueEvent(object sender, Bluegiga.BLE.Events.ATTClient.AttributeValueEventArgs e)
        {
            pendingRelease();
            log("ble_evt_attclient_attribute_value: connection=" + e.connection + ", atthandle=" + e.atthandle + ", type=" + e.type + ", value=[ " + ByteArrayToHexString(e.value) + "]");
            
            BGAttr attr  =attribute(e.atthandle);

            if (attr == null)
            {
                return;
            }

            if (attr.uuid.equals(BGUUID.FirmwareVersion_UUID))            {
                // The value bytes are decoded as UTF-8 text.
                String firmware = Encoding.UTF8.GetString(e.value);                
                if (onFirmwareRead != null)
                {
                    onFirmwareRead(this, firmware);
                }
                
            } else if (attr.uuid.equals(BGUUID.HardwareRevision_UUID))
            {                

            } else if (attr.uuid.equals(BGUUID.InputValue1_UUID))
            {                                
                inputs[0] = modInput(0, toUInt16(e.value));

                if (onInputsRead != null)
                {
                    onInputsRead(this, inputs);                  
                }

                if (onInputsChanged != null)
                {
                    onInputsChanged( this,inputs);
                }

            } else if (attr.uuid.equals(BGUUID.InputValue2_UUID))
            {                
                inputs[1] = modInput(1, toUInt16(e.value));
                if (onInputsRead != null)
                {
                    onInputsRead(this, inputs);
                }

                if (onInputsChanged != null)
                {
                    onInputsChanged(this, inputs);
                }

            } else if (attr.uuid.equals(BGUUID.InputValue3_UUID))
            {                
                inputs[2] = modInput(2, toUInt16(e.value));
                if (onInputsRead != null)
                {
                    onInputsRead(this, inputs);
                }

                if (onInputsChanged != null)
                {
                    onInputsChanged(this, inputs);
                }
            } else if (attr.uuid.equals(BGUUID.InputValue4_UUID))
            {                
                inputs[3] = modInput(3, toUInt16(e.value));

                if (onInputsRead != null)
                {
                    onInputsRead(this, inputs);
                }

                if (onInputsChanged != null)
                {
                    onInputsChanged(this, inputs);
                }
            } else if (attr.uuid.equals(BGUUID.BatteryLevel_UUID))
            {
                
                // The battery level is the first byte, stored without modInput.
                inputs[4] = toUInt8(e.value);
                if (onInputsRead != null)
                {
                    onInputsRead(this, inputs);
                }

                if (onInputsChanged != null)
                {
                    onInputsChanged(this, inputs);
                }

            }           
        }

        /// <summary>
        /// Resistance and voltage modes pass the raw value through. Threshold modes return 1 or 0,
        /// so with threshold 500, a reading of 600 in a GREATER mode gives 1. NONE, which
        /// setInputConfig sends as voltage, passes the raw value too.
        /// </summary>
        private int modInput(int idx, int value)
        {
            int threshold = inputConfigs[idx].threshold;
            switch (inputConfigs[idx].mode)
            {                
                case InputMode.NONE:
                case InputMode.ANALOG_VOLTAGE:
                case InputMode.ANALOG_RESISTANCE:
                    return value;                    
                case InputMode.ANALOG_VOLTAGE_SMALLER:                
                case InputMode.ANALOG_RESISTANCE_SMALLER:
                    return value < threshold ? 1 : 0;                    
                case InputMode.ANALOG_VOLTAGE_GREATER:
                case InputMode.ANALOG_RESISTANCE_GREATER:
                    return value > threshold ? 1 : 0;                    
                default:
                    throw new Exception("error");
            }            
        }

        /// <summary>
        /// Runs on the SerialPort event thread, so the BGLib handlers it triggers run there too.
        /// </summary>
        private void SER_DataReceivedHandler(Object sender,SerialDataReceivedEventArgs e)
        {
            SER_Read((SerialPort)sender);
        }

        private bool isRunningMono()
        {
            // Mono is detected by the presence of the Mono.Runtime type.
            return Type.GetType("Mono.Runtime") != null;        
        }

        /// <summary>
        /// Loops until the port is closed and sleeps 1 ms whenever no bytes are waiting.
        /// </summary>
        private void SER_ReadThread()
        {

            while (serial.IsOpen)
            {
                if (serial.BytesToRead > 0)
                {
                    SER_Read(serial);
                } else
                {
                    Thread.Sleep(1);
                }
            }            
        }


        /// <summary>
        /// Reads exactly the bytes available at this moment and hands them to the parser one at a
        /// time; since the parser takes single bytes, a reply split across reads is joined by its
        /// own state.
        /// </summary>
        private void SER_Read(SerialPort sp)
        {
            byte[] buffer = new byte[sp.BytesToRead];

            sp.Read(buffer, 0, buffer.Length);
            for (int i = 0; i < buffer.Length; i++)
            {
                bglib.Parse(buffer[i]);
            }
        }

        
        /// <summary>
        /// Only enqueues; nothing is sent until the worker takes the action.
        /// </summary>
        private void SER_Add(Action a) {

            queue.Add(a);
            
        }

        /// <summary>
        /// Send errors, such as writing to a closed port, are caught and dropped, so a failed
        /// command raises nothing.
        /// </summary>
        private void SER_TX ( byte[] data)
        {
            try
            {
                bglib.SendCommand(serial, data);
            } catch (Exception) {

            }
        }
        
        /// <summary>
        /// Two hex digits and a space per byte: {0x0a, 0xff} gives "0a ff ".
        /// </summary>
        private static string ByteArrayToHexString(byte[] ba)
        {

               StringBuilder hex = new StringBuilder(ba.Length * 2);
               foreach (byte b in ba)
                   hex.AppendFormat("{0:x2} ", b);
               return hex.ToString();
        }

        /// <summary>
        /// Each byte becomes the char with the same code; with offset 5, an 8-byte array yields its
        /// last 3 bytes as text.
        /// </summary>
        private static string ByteArrayToString(byte[] ba, int offset)
        {

            
            // Advertising data may be shorter than the offset, e.g. an empty scan response.
            StringBuilder text = new StringBuilder(Math.Max(0, ba.Length - offset));
            for (int i = offset; i < ba.Length; i++)
            {
                text.Append( (char)(ba[i]));
            }
            return text.ToString();
        }

        /// <summary>
        /// Little-endian, and needs at least two bytes: {0x58, 0x02} gives 0x0258 = 600.
        /// </summary>
        private UInt16 toUInt16(byte[] data)
        {                           
            return (UInt16)(data[0] | (data[1] << 8));            
            
        }

        private byte toUInt8(byte[] data)
        {
            return data[0];
        }
        

        
    }
}
