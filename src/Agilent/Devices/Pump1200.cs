/*
 * Drives one pump module over a text command protocol: properties send commands on the IN channel
 * and parse the replies, while an EV channel handler records error events. Every exchange goes
 * through WriteAndGetResponse, which takes a lock shared by all instances, refuses status-checked
 * commands unless the status is OK, and marks communication lost on any failure. Queries append
 * '?' and strip the echoed command name before parsing. Reset, also run by the constructor,
 * reconnects when needed, forces the status to OK, switches the pump off and checks its options.
 * Pressures are bar on the wire and MPa in the API.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Agilent.Licop;
using Qualevex.BTIF;

namespace Qualevex.Agilent.Devices
{
    public class Pump1200
    {
        public enum Status_T
        {
            STATUS_OK, STATUS_LOST_COMMUNICATION, STATUS_ERROR
        };

		/// <summary>
		/// Static, so commands from all Pump1200 instances in the process take turns, not only
		/// those on one module.
		/// </summary>
		private static object pumpLock = new object();
        private string WriteAndGetResponse(string str) { return WriteAndGetResponse(str, true); }
        /// <summary>
        /// Returns the reply for both accepted (RA) and rejected (RE) commands, logging a
        /// rejection; any other reply, a null reply or a channel exception sets
        /// STATUS_LOST_COMMUNICATION and rethrows. With checkStatus false the command is sent even
        /// in an error state, which the queries use.
        /// </summary>
        private string WriteAndGetResponse(string str, bool checkStatus)
        {
            string response = null;
            lock (pumpLock)
            {
                // This check sits outside the try, so refusing a command leaves the status
                // unchanged.
                if (checkStatus && _pumpStatus != Status_T.STATUS_OK) {
                    throw new Exception("Can not execute command because the pump is in an error state: " + Status);
                }

                try
                {
                    // The write and the read each get the full timeout; holding the lock across
                    // both keeps each reply paired with its request.
                    _inChannel.Write(str, _timeout);
                    _inChannel.Read(ref response, _timeout);

                    if (response.StartsWith("RA ")) {
                        return response;
                    }

                    if (response.StartsWith("RE ")) {
                        _pumpIF.log_msg("Pump Command :" + str + " failed.  Reply is :" + response, 0);

                        return response;
                    }
                    throw new Exception("Failed to send or process command. " + response);
                }
                catch
                {
                    _pumpStatus = Status_T.STATUS_LOST_COMMUNICATION;
                    throw;
                }
            }
        }
        private string WriteAndGetStringResponse(string str) {  return WriteAndGetStringResponse(str, true); }
        /// <summary>
        /// Sends the query form of str and returns the text after the first "str " in the reply:
        /// for ACT:FLOW and a reply such as RA ACT:FLOW 1.000, IndexOf gives 3, adding 9 gives 12,
        /// and the result is 1.000.
        /// </summary>
        private string WriteAndGetStringResponse(string str, bool checkStatus) {
            string response = WriteAndGetResponse(str + '?', checkStatus);

            int i = response.IndexOf(str + ' ');
            // A match at position 0 or none at all, as in an RE reply without the echoed name,
            // throws here; WriteAndGetResponse has already returned, so the status is not changed.
            if (i < 1)
                throw new Exception("Unexpected return value from Agilent pump command " + str + " : " + response);
            i += str.Length + 1;

            return response.Substring(i);
        }
        private double WriteAndGetDoubleResponse(string str) { return WriteAndGetDoubleResponse(str, true); }
        private double WriteAndGetDoubleResponse(string str, bool checkStatus) {
            return double.Parse(WriteAndGetStringResponse(str, checkStatus));
        }
        private double WriteAndGetIntResponse(string str) { return WriteAndGetIntResponse(str, true); }
        private double WriteAndGetIntResponse(string str, bool checkStatus)
        {
            return int.Parse(WriteAndGetStringResponse(str, checkStatus));
        }

        /// <summary>
        /// Multiply wire values by Bar2MPa on reads and API values by MPa2Bar on writes: 200 bar
        /// reads as 20 MPa.
        /// </summary>
        public const double MPa2Bar = 10;
        public const double Bar2MPa = 0.1;

        public enum ErrorCode_t {
            PRESSURE_ABOVE_LIMIT = 2014,
            PRESSURE_BELOW_LIMIT = 2015
        }

        /// <summary>
        /// Cast to int when sent with PUMP and when read from ACT:PUMP, so declaration order gives
        /// the wire values OFF 0, ON 1, STANDBY 2, INIT 3, AFTER_PWR_ON 4.
        /// </summary>
        public enum PumpState_T
        {
            OFF, ON, STANDBY, INIT, AFTER_PWR_ON
        }
            
        private Instrument _instrument;
        private string _instrumentAddress;
        private Module _module;
        private string _moduleIdentifier;
        private Channel _inChannel;
        private Channel _evChannel;

        /// <summary>
        /// Milliseconds, used for every IN channel write and read and for reconnecting in Reset.
        /// </summary>
        private int _timeout = 10000;
        /// <summary>
        /// Set to STATUS_ERROR by EE events and to STATUS_LOST_COMMUNICATION by failed exchanges;
        /// after construction only Reset sets it back to OK.
        /// </summary>
        private Status_T _pumpStatus = Status_T.STATUS_OK;
        private bool _isDisposed = false;
        /// <summary>
        /// Last code parsed from an EE event; nothing here clears it, Reset included.
        /// </summary>
        private int _errCode = 0;

        PumpIF _pumpIF = null;

        /// <summary>
        /// If the module cannot be created, a pump is still built without one, in STATUS_ERROR,
        /// keeping the requested id so a later Reset can try to create the module again.
        /// </summary>
        public static Pump1200 Pump1200FromId(Instrument i, string instrumentAddress, string id, PumpIF pumpIF)
        {
            try
            {
                Module m = i.CreateModule(id);
                return new Pump1200(i, instrumentAddress, m, m.Identifier, pumpIF);
            }
            catch
            {
                return new Pump1200(i, instrumentAddress, null, id, pumpIF);
            }
        }

        /// <summary>
        /// With m null and the instrument connected, the Reset call below skips reconnection, then
        /// fails on the missing IN channel and ends in STATUS_LOST_COMMUNICATION, which makes the
        /// next Reset reconnect and retry the module.
        /// </summary>
        public Pump1200(Instrument i, string instrumentAddress, Module m, string id, PumpIF pumpIF)
        {
            _instrument = i;
            _instrumentAddress = instrumentAddress;
            _module = m;
            _moduleIdentifier = id;
            _pumpStatus = (m != null) ? Status_T.STATUS_OK : Status_T.STATUS_ERROR;

            _pumpIF = pumpIF;

            // Without a module there are no channels yet; Reset tries to create the module again.
            if (m != null) CreateChannels();
            
            Reset();
        }

        ~Pump1200()
        {
            Dispose();
        }

        /// <summary>
        /// Runs its body at most once because of _isDisposed; it unhooks the event handler and
        /// disconnects the whole instrument, swallowing any error, such as a null _evChannel when
        /// no module was ever created.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!_isDisposed)
                {
                    _isDisposed = true;
                    _evChannel.DataReceived -= new EventHandler<DataEventArgs>(_evChannel_DataReceived);
                    _instrument.Disconnect();
                }
            }
            catch
            {
                // at least we tried :-{
            }
        }

        /// <summary>
        /// Checks each option in turn for ISO, then QUAT, then HPGR, and returns the type for the
        /// first match; UNKNOWN when no option matches.
        /// </summary>
        public IPump_ENUMS.TYPES PumpType
        {
            get {
                string[] opts = Options;
                foreach (string option in opts)
                {
                    if (option.Contains("ISO"))
                        return IPump_ENUMS.TYPES.ISOCRATIC;
                    else if (option.Contains("QUAT"))
                        return IPump_ENUMS.TYPES.QUATERNARY_PUMP;
                    else if (option.Contains("HPGR"))
                        return IPump_ENUMS.TYPES.HIGH_GRADIENT;
                }
                return IPump_ENUMS.TYPES.UNKNOWN;
            }
        }

        /// <summary>
        /// The getter expects four comma-separated fields and reads fields 1 to 3 as the three
        /// percentages; any other field count gives all zeros, and an unparsable field gives 0 for
        /// that value.
        /// </summary>
        public List<double> Composition
        {
            get
            {
                string str = WriteAndGetStringResponse("ACT:COMP", false);
                string[] sPercents = str.Split(',');
    
                List<double> percents = new List<double> { 0.0, 0.0, 0.0 };
                
                double A_percent = 0.0;
                double B_percent = 0.0;
                double C_percent = 0.0;

                if (sPercents.Length == 4) {
                    double.TryParse(sPercents[1], out A_percent);
                    double.TryParse(sPercents[2], out B_percent);
                    double.TryParse(sPercents[3], out C_percent);
                }

                percents[0] = A_percent;
                percents[1] = B_percent;
                percents[2] = C_percent;

                return percents;
            }
            set
            {
                double availableComposition = 100.0;
                List<double> adjusted = new List<double> { 0.0, 0.0, 0.0 };
                
                // Fits the three requested values, in order, into a total of 100: negatives become
                // 0, each value that fits is truncated to two decimals and subtracted, and the
                // first that does not fit gets the remainder and ends the loop. For 60, 50, 10
                // this sends 60, 40, 0; value needs at least three entries.
                for (int i = 0; i < 3; i++)
                {
                    if(value[i] < 0) {
                        adjusted[i] = 0;
                        continue;
                    }

                    if(value[i] <= availableComposition) {
                        adjusted[i] = System.Math.Truncate(value[i] * 100)/100;
                        availableComposition -= value[i];
                        if(availableComposition < 0) {
                            availableComposition = 0;
                        }
                        continue;
                    }

                    // Otherwise its composition greater then 100
                    adjusted[i] = System.Math.Truncate(availableComposition * 100)/100;
                    break;
                }
                // Status-checked, unlike the getter; an RE reply is returned without throwing, so
                // a rejected composition only appears in the log.
                WriteAndGetResponse("COMP " + adjusted[0].ToString() + "," + adjusted[1].ToString() + "," + adjusted[2].ToString());

            }
        }

        public double FlowRate
        {
            get
            {
                return WriteAndGetDoubleResponse("ACT:FLOW", false);
            }
            set
            {
                try
                {
                    string resp = null;
                    // Two attempts 100 ms apart while the pump replies RE; an RA ends the loop,
                    // and an exception skips the second attempt.
                    for (int i = 0; i < 2; i++)
                    {
                        // The sign is dropped, so a negative request sends its absolute value but
                        // still switches the pump to STANDBY in the finally block.
                        resp = WriteAndGetResponse("FLOW " + Math.Abs(value));
                        if (resp.StartsWith("RA "))
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                    // Only a second RE reaches this throw; the finally block still sends the pump
                    // state.
                    if (resp.StartsWith("RE "))
                    {
                        throw new Exception("Flow Rate " + value + "was rejected by pump");
                    }
                }
                finally
                {
                    // The pump is switched on or off even if setting the flow failed: ON for a
                    // positive flow, STANDBY when the flow is zero or below.
                    WriteAndGetResponse("PUMP " + (int)((value <= 0) ? PumpState_T.STANDBY : PumpState_T.ON));
                }
            }
        }

        public double MaxFlowRateChange
        {
            get
            {
                return WriteAndGetDoubleResponse("FRMP", false);
            }
            set
            {
                // The sign is dropped, and unlike the getter this command is status-checked.
                WriteAndGetResponse("FRMP " + Math.Abs(value));
            }
        }

        public bool IsOn
        {
            get
            {
                double resp = WriteAndGetDoubleResponse("ACT:PUMP", false);
                // STANDBY counts as on; only OFF, INIT, AFTER_PWR_ON or another reply value read
                // as false.
                return resp == (int)PumpState_T.ON || resp == (int)PumpState_T.STANDBY;
            }
            set
            {
                WriteAndGetResponse("PUMP " + (int)(value ? PumpState_T.ON : PumpState_T.STANDBY));
            }
        }

        public PumpState_T State
        {
            get
            {
                // The reply is cast directly, so a value outside the enum gives an unnamed
                // PumpState_T rather than an exception.
                return (PumpState_T)WriteAndGetDoubleResponse("ACT:PUMP", false);
            }
        }

        public int ErrCode
        {
            get
            {
                return _errCode;
            }
        }


        public double Pressure
        {
            get
            {
                // A reply of 150 bar reads as 15 MPa.
                return WriteAndGetDoubleResponse("ACT:PRES", false) * Bar2MPa;
            }
        }

        public void TurnPumpOffCompletely() {
            // Stop pumping, discarding any buffered requests   
            try
            {
                // OFF differs from the STANDBY used for off elsewhere; exceptions are swallowed,
                // but a failure still marks communication as lost.
                WriteAndGetResponse("PUMP " + (int)PumpState_T.OFF);
            }
            catch
            { }
        }

        /// <summary>
        /// Reconnects the instrument and recreates the module and channels only when the instrument
        /// is disconnected or the last exchange was lost; otherwise the existing ones are reused.
        /// Any exception from reconnecting ends in STATUS_LOST_COMMUNICATION through the outer
        /// catch.
        /// </summary>
        public void Reset()
        {
            try
            {
                Module m = null;
                if(!(_instrument.IsConnected && Status != Status_T.STATUS_LOST_COMMUNICATION)) {  // its not connected or its not responding..
                    if (_instrument.IsConnected || _instrument.TryConnect(_instrumentAddress, _timeout))
                    {
                        if (_instrument.TryCreateModule(_moduleIdentifier, ref m))
                        {
                            _module = m;
                            CreateChannels();
                        }
                    }
                }

                // Cleared before the OFF command because that command is status-checked and would
                // otherwise be refused.
                _pumpStatus = Status_T.STATUS_OK;

                // Stop pumping, discarding any buffered requests   
                TurnPumpOffCompletely();

                try
                {
                    // Check to see if we are a part of the 1200 pump family
                    bool IsAnAgilentPumpSeries1200 = false;
                    string[] opts = Options;

                    foreach (string option in opts)
                    {
                        if (option.Contains("ISO") || option.Contains("QUAT") || option.Contains("HPGR"))
                        {
                            IsAnAgilentPumpSeries1200 = true;
                            break;
                        }
                    }
                    if (!IsAnAgilentPumpSeries1200)
                    {
                        _pumpStatus = Status_T.STATUS_ERROR;
                        // Swallowed by the empty catch below; the STATUS_ERROR set just before it
                        // is what remains.
                        throw new Exception("Agilent Pump is not recognized as isocratic (G1310), quaternary (G1311) or binary (G1312)");
                    }
                }
                catch
                {            
                }
            }
            catch
            {
                _pumpStatus = Status_T.STATUS_LOST_COMMUNICATION;
            }
        }

        public double MaxPressure
        {
            get
            {
                return WriteAndGetDoubleResponse("HIPR", false) * Bar2MPa;
            }
            set
            {
                // Sent without a status check, so limits can change in an error state; 20 MPa goes
                // out as HIPR 200.
                WriteAndGetResponse("HIPR " + (value * MPa2Bar), false);
            }
        }

        public double MinPressure
        {
            get
            {
                return WriteAndGetDoubleResponse("LOPR", false) * Bar2MPa;
            }
            set
            {
                WriteAndGetResponse("LOPR " + (value * MPa2Bar), false);
            }
        }

        public Status_T Status
        {
            get {                                
                return _pumpStatus;
            }
        }

        public string Identifier{
            get { return _moduleIdentifier; }
        }

        public string SerialNumber
        {
            get { 
                // Throws when the module was never created, since _module is then null.
                return _module.Serial; 
            }
        }

        public string[] Options {
            get {
                string response = WriteAndGetStringResponse("OPT", false);
                // Splits on quotes and commas and drops empty entries, so a reply of "A","B"
                // yields A and B.
                string[] options = response.Split(new char[] {'"', ','}, StringSplitOptions.RemoveEmptyEntries);
                return options;
            }
        }
        
        /// <summary>
        /// Runs on the EV channel's event, outside pumpLock. For text such as EE 2014,
        /// Substring(3,4) gives 2014, which is stored as the error code; any event starting with EE
        /// sets STATUS_ERROR, blocking status-checked commands until Reset.
        /// </summary>
        private void _evChannel_DataReceived(object sender, DataEventArgs e)
        {
            string str = e.AsciiData;

            if(str.StartsWith("EE")) {
                // pressure compensation is freaking out!!!!
                int eCode;
                if(int.TryParse(str.Substring(3,4), out eCode)) {
                    _errCode = eCode;
                }                               
                _pumpStatus = Status_T.STATUS_ERROR;                
            }
        }

        /// <summary>
        /// Needs _module set; it is called from the constructor and from Reset after a new module
        /// is created, and it throws when either channel fails to open.
        /// </summary>
        private void CreateChannels()
        {
			_inChannel = _module.CreateChannel("IN");
            bool success = _inChannel.TryOpen(ReadMode.Asynchronous);
            if(!success) {
                throw new Exception("Could not open IN channel.");
            }

            // The handler leaves the channel it replaces, so each event is handled once.
            if (_evChannel != null) _evChannel.DataReceived -= new EventHandler<DataEventArgs>(_evChannel_DataReceived);
            _evChannel = _module.CreateChannel("EV");
            // The handler is attached before opening, so no event is missed.
            _evChannel.DataReceived += new EventHandler<DataEventArgs>(_evChannel_DataReceived);
            success = _evChannel.TryOpen(ReadMode.Event);
            if (!success)
            {
                throw new Exception("Could not open EV channel.");
            }
        }
    }
}
