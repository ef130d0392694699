using static Mivanix.OseComm;
using System.Threading;

namespace Mivanix
{
    /// <summary>
    /// Wraps SerialPort so that opening, a speed change or an adapter change re-drives the infrared
    /// adapter's RTS/DTR speed sequence. With IRDA_NONE it behaves as a plain port.
    /// </summary>
    internal class SerialPortIrDA : System.IO.Ports.SerialPort
    {
        private IrdaDevice _irdaAdapter;

        public void Open(IrdaDevice irda)
        {
            // The uint cast makes a negative enum value wrap to a large number, so it fails the
            // same upper-bound check. Every accepted device must sort at or below IRDA_IRU1300.
            if ((uint)irda <= (uint)IrdaDevice.IRDA_IRU1300)
            {
                _irdaAdapter = irda;
            }
            else
            {
                throw new System.ArgumentException("Unknown IrDA device");
            }
            // Validation runs before opening, so a rejected device leaves the port closed. Adapter
            // setup has to come after Open because it toggles control lines and discards buffers
            // on the open port.
            base.Open();
            SetupIrdaAdapter();
        }

        /// <summary>
        /// "new" hides rather than overrides, so calling Open through a SerialPort reference opens
        /// the port without adapter setup.
        /// </summary>
        public new void Open()
        {
            base.Open();
            SetupIrdaAdapter();
        }


        // IrDA related methods follow:

        // https://docs.microsoft.com/en-us/dotnet/api/system.io.ports.serialport?view=netframework-4.8
        /// <summary>
        /// https://www.infraredadaptersupply.com/resources/litelink-serial-interface-guide/
        /// long transition = DTR low
        /// short transition = DTR high
        /// speed encoding :
        /// 4 code = 9600 nits /s
        /// 3 code = 19200 bits/s
        /// 2 code = 38400 bits/s
        /// 1 code = 57600 bits/s
        /// 0 code = 115200 bits/s
        ///
        /// 6 code = 2400 bits/s
        /// 5 code = 4800 bits/s
        /// Only 5 and 6 can be used to decode a SIR frame. 
        /// The other codes are for decoding a MIR and FIR frame.
        /// </summary>
        private void SetupLiteLinkAdapter()
        {
            const int B_9600 = 4;
            const int B_19200 = 3;
            const int B_38400 = 2;
            const int B_57600 = 1;
            const int B_115200 = 0;
            const int B_2400 = 6;
            const int B_4800 = 5;

            // Rates without a case keep this default, which sends no DTR pulses.
            int speedCode = B_115200;

            switch (base.BaudRate)
            {
                case 2400:
                    speedCode = B_2400;
                    break;
                case 4800:
                    speedCode = B_4800;
                    break;
                case 9600:
                    speedCode = B_9600;
                    break;
                case 19200:
                    speedCode = B_19200;
                    break;
                case 38400:
                    speedCode = B_38400;
                    break;
                case 57600:
                    speedCode = B_57600;
                    break;
                case 115200:
                    speedCode = B_115200;
                    break;
            }

            // Timing relies entirely on Thread.Sleep, so the caller blocks. At 9600 this takes
            // about 200+10+2+2+4×4 = 230 ms.
            base.RtsEnable = false; // DC level
            base.DtrEnable = false; // DC level

            // Sets the 'break' mode
            Thread.Sleep(200);
            base.RtsEnable = true; // RTS (reset signal) needs to be set in SIR mode to synchronize the lite-link adapter for each transmission
            base.DtrEnable = true; // high
            Thread.Sleep(10);

            // Start the handshake and synchronize the adapter       
            base.RtsEnable = false; // DC level
            Thread.Sleep(2);
            base.RtsEnable = true;
            Thread.Sleep(2);

            // Start speed encoding
            for (int i = 0; i < speedCode; i++)
            {
                base.DtrEnable = false; // DC level
                Thread.Sleep(2);
                base.DtrEnable = true; // DC level
                Thread.Sleep(2);
            }

            // Clears bytes buffered before or during the toggling, so the next read starts after
            // the speed change.
            base.DiscardInBuffer();
            base.DiscardOutBuffer();
        }

        private void SetupTekramAdapter()
        {
            byte[] speedChar = new byte[2];
            // The old settings are saved because the command must go out at 9600 8N1. The speed
            // byte is chosen from oldBaud, not from the forced 9600, and oldBaud is restored
            // afterwards.
            int oldBaud = base.BaudRate;
            int oldDataBits = base.DataBits;
            System.IO.Ports.Parity oldParity = base.Parity;
            System.IO.Ports.StopBits oldStopBits = base.StopBits;
            // In order to set speed of Tekram iR210 and Tekram IR700 adapters a command needs
            // to be written to the port with the desired speed the first 200ms after the for the port
            // 9600 Baud, No parity, 8 databits and 1 stopbit has been set.
            // After 200ms the bauædrates are auto detected.
            base.BaudRate = 9600;
            base.DataBits = 8;
            base.Parity = System.IO.Ports.Parity.None;
            base.StopBits = System.IO.Ports.StopBits.One;

            // Initialize the HM of the IrDA adapter
            base.RtsEnable = false; // High AC level
            base.DtrEnable = false; // High AC Level
            Thread.Sleep(55);
            base.RtsEnable = true;
            base.DtrEnable = true; // DC level (Mode for iR700)
            Thread.Sleep(55);
            base.DtrEnable = false; // Low AC level
            Thread.Sleep(2);
            base.DtrEnable = true; // Low-to-High-Transition of RTS (Mode for iR210)
            Thread.Sleep(1); // Wait ends the initialization

            // Transmition of a speed code runing the port with 18k2, no parity, 1 stopbit, and 7 databits, no RTS
            switch (oldBaud)
            {
                // Bit-rate 2400
                case 2400:
                    speedChar[0] = 0x18;
                    break;
                // Bit-rate 4800
                case 4800:
                    speedChar[0] = 0x16;
                    break;
                // Bit-rate 9600
                case 9600:
                    speedChar[0] = 0x14;
                    break;
                // Bit-rate 19200
                case 19200:
                    speedChar[0] = 0x13;
                    break;
                // Bit-rate 38400
                case 38400:
                    speedChar[0] = 0x12;
                    break;
                // Bit-rate 57600
                case 57600:
                    speedChar[0] = 0x11;
                    break;
                // Bit-rate 115200
                case 115200:
                // Any rate without a case gets the 115200 byte.
                default:
                    speedChar[0] = 0x10;
                    break;
            }

            // Cleared before the write so that only the speed byte follows the initialization
            // sequence. Only the first array element is sent.
            base.DiscardInBuffer();
            base.DiscardOutBuffer();
            base.Write(speedChar, 0, 1);
            // Wait some time
            Thread.Sleep(200);
            // RTS and DTR must both be high (false = high AC level)
            base.RtsEnable = true;
            base.DtrEnable = true;
            Thread.Sleep(1);
            // Reinitialize the port with desired speed and old values
            base.BaudRate = oldBaud;
            base.DataBits = oldDataBits;
            base.Parity = oldParity;
            base.StopBits = oldStopBits;

            base.DiscardInBuffer();
            base.DiscardOutBuffer();
        }
        /// <summary>
        /// https://manuals.plus/actisys/ir440u-litelink-ir-converter-v10-uk-manual
        /// </summary>
        private void SetupActiSysAdapter()
        {
            const int speed_9600 = 0;
            const int speed_19k = 1;
            const int speed_57k = 2;
            const int speed_115k = 3;
            const int speed_38k = 4;

            // Rates without a case, including 2400 and 4800, use the 115200 code.
            int speed = speed_115k;

            // RTS and DTR must high (low AC level)
            base.RtsEnable = true;
            base.DtrEnable = true;
            Thread.Sleep(50);
            // Initialize the IrDA adapter with a brake condition
            base.DtrEnable = false;
            Thread.Sleep(1);
            base.DtrEnable = true;
            Thread.Sleep(1);

            switch (base.BaudRate)
            {
                case 9600:
                    speed = speed_9600;
                    break;
                case 19200:
                    speed = speed_19k;
                    break;
                case 57600:
                    speed = speed_57k;
                    break;
                case 38400:
                    speed = speed_38k;
                    break;
                default:
                case 115200:
                    speed = speed_115k;
                    break;
            }

            // Transmit speed code
            for (int i = 0; i < speed; i++)
            {
                Thread.Sleep(1);
                // RTS goes high
                base.RtsEnable = false;
                // State machine DTR can decode the speed code after each high state
                base.DtrEnable = true;
                Thread.Sleep(1);
                base.RtsEnable = true;
                base.DtrEnable = true;
            }

            base.DiscardInBuffer();
            base.DiscardOutBuffer();
        }

        private void SetupIru1300()
        {
            // Uses the same line sequence as the LiteLink setup but its own table. Any rate
            // without a case gets code 1, so code 0 is never sent.
            int speedCode = 0;
            switch (base.BaudRate)
            {
                case 2400:
                    speedCode = 6;
                    break;
                case 4800:
                    speedCode = 5;
                    break;
                case 9600:
                    speedCode = 4;
                    break;
                case 19200:
                    speedCode = 3;
                    break;
                case 38400:
                    speedCode = 2;
                    break;
                case 115200:
                default:
                    speedCode = 1;
                    break;
            }

            base.RtsEnable = false; // DC level
            base.DtrEnable = false; // DC level

            // Sets the 'break' mode
            Thread.Sleep(200);
            base.RtsEnable = true; // RTS (reset signal) needs to be set in SIR mode to synchronize the lite-link adapter for each transmission
            base.DtrEnable = true; // high
            Thread.Sleep(10);

            // Start the handshake and synchronize the adapter       
            base.RtsEnable = false; // DC level
            Thread.Sleep(2);
            base.RtsEnable = true;
            Thread.Sleep(2);

            // Start speed encoding
            for (int i = 0; i < speedCode; i++)
            {
                base.DtrEnable = false; // DC level
                Thread.Sleep(2);
                base.DtrEnable = true; // DC level
                Thread.Sleep(2);
            }

            base.DiscardInBuffer();
            base.DiscardOutBuffer();
        }

        private void SetupIrdaAdapter()
        {
            // The setters call this even when the port is closed. In that case setup is deferred
            // until Open.
            if (!base.IsOpen)
                return;

            // IRDA_NONE and any unmatched value leave RTS and DTR untouched.
            switch (_irdaAdapter)
            {
                case IrdaDevice.IRDA_NONE:
                    break;
                case IrdaDevice.IRDA_LITELINK:
                    SetupLiteLinkAdapter();
                    break;
                case IrdaDevice.IRDA_TEKRAM:
                    SetupTekramAdapter();
                    break;
                case IrdaDevice.IRDA_ACTISYS:
                    SetupActiSysAdapter();
                    break;
                case IrdaDevice.IRDA_IRU1300:
                    SetupIru1300();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Set the port connection to a new Baud rate.
        /// Enables automatic reconfiguration when an IrDA device is active
        /// </summary>
        public new int BaudRate
        {
            get
            {
                return base.BaudRate;
            }
            set
            {
                // Stored first because the setup routines read the new rate from base.BaudRate.
                // Setting the rate while the port is closed only stores it.
                base.BaudRate = value;
                if (base.IsOpen)
                {
                    // Speed switching when already connected.
                    SetupIrdaAdapter();
                }
            }
        }

        /// <summary>
        /// Change IrDA dongle used
        /// </summary>
        public IrdaDevice IrDADevice
        {
            get
            {
                return _irdaAdapter;
            }
            set
            {
                // Validated before storing, so a rejected value keeps the previous device and
                // triggers no setup.
                if ((uint)value <= (uint)IrdaDevice.IRDA_IRU1300)
                {
                    _irdaAdapter = value;
                }
                else
                {
                    throw new System.ArgumentException("Unknown IrDA device");
                }

                if (base.IsOpen)
                {
                    // IrDA dongle switching when already connected.
                    SetupIrdaAdapter();
                }
            }
        }
    }
}
