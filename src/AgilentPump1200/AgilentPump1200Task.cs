/*
 * Drives one pump from the shared params. Each Start runs ThreadMain once on a new thread, and
 * ThreadMain pops a single queued operation (an UPDATE poll when the queue is empty) and
 * dispatches it to the matching private method. Those methods push targets and pressure limits
 * from the params to the pump, or read flow, pressure, composition and state back into them. A
 * failure is wrapped with the method's name, logged through the PumpIF opened in the constructor,
 * and turns CurrentStatus to STATUS_ERROR. After that, ThreadMain does nothing until the status
 * changes, and operations other than UPDATE need the pump that CREATE_PUMP builds.
 */
using System;
using System.Threading;

using Qualevex.Agilent.Devices;
using Qualevex.BTIF;

using Agilent.Licop;

namespace Qualevex.AgilentPump1200
{
    public class AgilentPump1200Task
    {
        private Pump1200 _pump;
        private AgilentPump1200Params _params;
        /// <summary>
        /// Codes queued in the params. UPDATE is also what PopOperation yields when nothing is
        /// queued.
        /// </summary>
        public enum OPERATIONS
        {
            UPDATE = 1,
            ON = 2,
            OFF = 3,
            CREATE_PUMP = 4,
            SET_FLOW_RATE = 5,
            SET_MIN_PRESSURE = 6,
            SET_MAX_PRESSURE = 7,
            RESET_PUMP = 8,
            SET_COMPOSITION = 9
        }
        /// <summary>
        /// Replaced on each Start, so IsActive reports only on the latest thread.
        /// </summary>
        private Thread threadObj;

        private PumpIF _pumpIF;
        /// <summary>
        /// Lets UpdateDevice report a run of consecutive failures once instead of on every poll.
        /// </summary>
        private bool _errorOnLastUpdate = false;

        /// <summary>
        /// The logging interface is opened right away, so Log works before CreatePump; the same
        /// PumpIF is later passed to Pump1200FromId.
        /// </summary>
        public AgilentPump1200Task(AgilentPump1200Params pumpParams, string ifname)
        {
            _params = pumpParams;
            _pumpIF = new PumpIF(ifname);
            _pumpIF.initialize();
        }

        public void CreatePump()
        {
            // Looks up the instrument on the port named by ComAddrStr, then the pump module by its
            // identifier. A null pump becomes an exception, which ThreadMain turns into
            // STATUS_ERROR.
            Instrument instrument = AgilentInstrument.GetInstrument(_params.ComAddrStr,false);
            _pump = Pump1200.Pump1200FromId(instrument, _params.ComAddrStr, 
                                            _params.ModuleIdentifier, 
                                            _pumpIF);
            if (_pump == null)
                throw new Exception("CreatePump() failed");

            // fill in pump type parameter
            _params.PumpType = _pump.PumpType;
        }

        /// <summary>
        /// ThreadMain handles exactly one operation and then ends, so draining the queue takes one
        /// Start per operation.
        /// </summary>
        public void Start()
        {
            threadObj = new Thread(new ThreadStart(ThreadMain));
            threadObj.Start();
        }

        /// <summary>
        /// False before the first Start, and false again once the latest thread has finished its
        /// single operation.
        /// </summary>
        public bool IsActive()
        {
            bool bResult = false;
            if (threadObj != null)
            {
                bResult = threadObj.IsAlive;
            }
            return bResult;
        }

        /// <summary>
        /// Polls flow, pressure, status and state into the params. With no pump it reports zero
        /// flow and pressure, lost communication and an off state.
        /// </summary>
        private void UpdateDevice()
        {
            double currentFlowRate, currentPressure;
            Pump1200.Status_T currentStatus;
            Pump1200.PumpState_T currentState;

            try
            {
                // get the new values
                currentFlowRate = (_pump == null) ? 0.0 : _pump.FlowRate;
                currentPressure = (_pump == null) ? 0.0 : _pump.Pressure;
                currentStatus = (_pump == null) ? Pump1200.Status_T.STATUS_LOST_COMMUNICATION : _pump.Status;
                // only get the composition if the pump is a binary or quaternary pump
                if (_pump != null && (_params.PumpType == IPump_ENUMS.TYPES.BINARY_PUMP || _params.PumpType == IPump_ENUMS.TYPES.QUATERNARY_PUMP))
                {
                    // The pump's list is stored in the params as is. Single pumps keep whatever
                    // composition was stored before.
                    _params.CurrentComposition = _pump.Composition;
                }
                
                // Published before the limit check, so the breaching reading itself is visible to
                // readers and to the high-water mark below.
                _params.CurrentFlowRate = currentFlowRate;
                _params.CurrentPressure = currentPressure;

                // check the maximum allowable pressure and turn off the pump if this is breached
                if (currentPressure > _params.MaxAllowablePressure)
                {
                    // Commands zero flow and marks the error before throwing, so the stop happens
                    // even when the catch below swallows a repeat failure.
                    _pump.FlowRate = 0.0;
                    _params.CurrentStatus = IPump_ENUMS.STATUS.STATUS_ERROR;
                    throw new Exception("Pump error: maximum pump pressure of " + 
                                        _params.MaxAllowablePressure + 
                                        " MPa exceeded");                    
                }

                // if we get here then everything went well
                _errorOnLastUpdate = false;

                // get the device state
                currentState = (_pump == null) ? Pump1200.PumpState_T.OFF : _pump.State;

                // if the error status has been set then the current_status
                // should be the error status.  we should raise an exception.
                if (currentStatus == Pump1200.Status_T.STATUS_ERROR)
                {
                    // Sets STATUS_ERROR first, then throws with the pump's ErrCode in the message.
                    _params.CurrentStatus = IPump_ENUMS.STATUS.STATUS_ERROR;
                    throw new Exception("Pump1200 error!  Error code is " + _pump.ErrCode.ToString());
                }

                // INIT counts as on; any other state leaves CurrentStatus as it was.
                if (currentState == Pump1200.PumpState_T.OFF)
                {
                    _params.CurrentStatus = IPump_ENUMS.STATUS.STATUS_OFF;
                }
                else if (currentState == Pump1200.PumpState_T.ON || currentState == Pump1200.PumpState_T.INIT)
                {
                    _params.CurrentStatus = IPump_ENUMS.STATUS.STATUS_ON;
                }
            }
            catch (Exception e)
            {
                // Only the first failure in a row is logged and rethrown as a new Exception
                // carrying the message. Later failures are swallowed, and the method falls through
                // to the high-water mark. The flag is cleared after the pressure check but before
                // the status check. A breach or a failed read is therefore reported once, while an
                // error status from the pump is reported on every poll.
                if (!_errorOnLastUpdate)
                {
                    Log("update_device():  Error occurred: " + e.Message);
                    _errorOnLastUpdate = true;
                    throw new Exception(e.Message);
                }
            }

            // update the maximum pressure observed
            double currPressure = _params.CurrentPressure;
            // Runs even after a swallowed failure, using the last stored pressure. For example, a
            // stored maximum of 12.0 and a reading of 15.3 raise it to 15.3, while a reading of
            // 9.8 leaves it at 12.0.
            if (currPressure > _params.MaxMeasuredPressure)
            {
                _params.MaxMeasuredPressure = currPressure;
            }
        }

        private void ThreadMain()
        {
            // get the current status, and leave it alone if we're in
            // the FAULT state
            IPump_ENUMS.STATUS currentStatus = _params.CurrentStatus;
            // In STATUS_ERROR the queue is left untouched and not even an UPDATE poll runs, until
            // code outside this class changes CurrentStatus.
            if (currentStatus == IPump_ENUMS.STATUS.STATUS_ERROR)
                return;

            try
            {
                // first, take care of any queued commands
                OPERATIONS op = _params.PopOperation();
                // One operation per run; an empty queue yields UPDATE.
                switch (op)
                {
                    case OPERATIONS.ON :
                        TurnOn();
                        break;
                    case OPERATIONS.OFF :
                        TurnOff();
                        break;
                    case OPERATIONS.CREATE_PUMP :
                        CreatePump();
                        break;
                    case OPERATIONS.SET_FLOW_RATE :
                        SetFlowRate();
                        break;
                    case OPERATIONS.SET_MIN_PRESSURE :
                        SetMinPressure();
                        break;
                    case OPERATIONS.SET_MAX_PRESSURE :
                        SetMaxPressure();
                        break;
                    case OPERATIONS.UPDATE :
                        UpdateDevice();
                        break;
                    case OPERATIONS.RESET_PUMP :
                        ResetPump();
                        break;
                    case OPERATIONS.SET_COMPOSITION:
                        SetComposition();
                        break;
                    // Reached only by a value not listed above, such as a cast integer, and it is
                    // treated as an error instead of being skipped.
                    default:
                        Log("Operation " + op + " was not handled");
                        _params.CurrentStatus = IPump_ENUMS.STATUS.STATUS_ERROR;
                        break;
                }
            }
            catch (Exception e)
            {
                // Exceptions from every handler end here, so any failure, including a rethrown
                // update error, leaves the status at STATUS_ERROR.
                Log("thread_main : Error ocurred : " + e.Message);
                _params.CurrentStatus = IPump_ENUMS.STATUS.STATUS_ERROR;
            }
        }

        private void ResetPump()
        {
            // Locks the task object, not the params, so it serializes only against the other
            // locked operations on this task.
            lock (this)
            {
                try
                {
                    // Order: reset the module, zero the stored target, switch off, stop
                    // completely, then send both pressure limits from the params again.
                    Log("pump reset");
                    _pump.Reset();           
                    _params.TargetFlowRate = 0.0;
                    _pump.IsOn = false;                    
                    _pump.TurnPumpOffCompletely();           
                    SetMinPressure();
                    SetMaxPressure();
                }
                catch (Exception e)
                {
                    // Each layer adds its own prefix, so a failure in SetMaxPressure is logged as
                    // "ResetPump(): Error Code : set_max_pressure(): Error Occurred: " followed by
                    // the original message.
                    string errorStr = "ResetPump(): Error Code : " + e.Message;
                    throw new Exception(errorStr);
                }
            }
        }

        private void TurnOn()
        {
            lock (this)
            {
                try
                {
                    Log("turn on");                           
                    // Only a pump that is off gets reset; an already running pump is switched on
                    // without a reset.
                    if( ! _pump.IsOn ) _pump.Reset();
                    _pump.IsOn = true;
                    SetMinPressure();
                    SetMaxPressure();                              
                }
                catch (Exception e)
                {
                    string errorStr = "TurnOn(): Error Code : " + e.Message;
                    throw new Exception(errorStr);
                }
            }
        }

        private void TurnOff()
        {
            lock (this)
            {
                try
                {
                    Log("turn off");
                    // Zeroing the stored target keeps the params in step with the stopped pump;
                    // the flow-rate change limit is sent to the pump only here.
                    _params.TargetFlowRate = 0.0;
                    _pump.TurnPumpOffCompletely();
                    _pump.MaxFlowRateChange = _params.MaxFlowRateChange;
                    SetMinPressure();
                    SetMaxPressure();
                }
                catch (Exception e)
                {
                    string errorStr = "TurnOff(): Error Occurred: " + e.Message;
                    throw new Exception(errorStr);
                }
            }
        }

        /// <summary>
        /// Used directly from the queue and from reset, on and off; it sends the params' value to
        /// the pump without checking it.
        /// </summary>
        private void SetMinPressure()
        {
            try
            {
                _pump.MinPressure = _params.MinAllowablePressure;
            }
            catch (Exception e)
            {
                string errorStr = "set_min_pressure(): Error Occurred: " + e.Message;
                throw new Exception(errorStr);
            }
        }

        private void SetMaxPressure()
        {
            try
            {
                _pump.MaxPressure = _params.MaxAllowablePressure;
            }
            catch (Exception e)
            {
                string errorStr = "set_max_pressure(): Error Occurred: " + e.Message;
                throw new Exception(errorStr);
            }
        }

        private void SetFlowRate()
        {
            try
            {
                // Switches the pump on first, so even a target of 0.0 leaves IsOn true.
                _pump.IsOn = true;
                _pump.FlowRate = _params.TargetFlowRate;
            }
            catch (Exception e)
            {
                string errorStr = "set_flow_rate(): Error Occurred: " + e.Message;
                throw new Exception(errorStr);
            }
        }

        private void SetComposition()
        {
            // Pump types without a composition return without an error.
            if (_params.PumpType != IPump_ENUMS.TYPES.BINARY_PUMP &&
                _params.PumpType != IPump_ENUMS.TYPES.QUATERNARY_PUMP)
                return;

            try
            {
                _pump.IsOn = true;
                // Sends the params' list itself, so the pump gets whatever it holds at this
                // moment.
                _pump.Composition = _params.TargetComposition;
            }
            catch (Exception e)
            {
                string errorStr = "SetComposition(): Error Occurred: " + e.Message;
                throw new Exception(errorStr);
            }
        }

        private void Log(string msg)
        {
            // Prefixes the class name and logs at level 0 through the interface opened in the
            // constructor.
            _pumpIF.log_msg("AgilentPump1200Task :" + msg, 0);
        }
    }
}
