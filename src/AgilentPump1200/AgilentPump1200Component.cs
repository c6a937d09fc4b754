using System;
using System.Collections.Generic;
using Qualevex.Component;
using Qualevex.BTIF;
using Qualevex.AgilentPump1200;
using Qualevex.Utilities;

namespace Qualevex.AgilentPump1200
{
    /// <summary>
    /// Top level component of the AgilentPump1200 component
    /// </summary>
    public class AgilentPump1200Component : Component.Component, IPump
    {
        #region PRIVATE VARIABLES

        /// <summary>
        /// Measures the time since the last queued status update so that task_loop polls the pump
        /// about once a second when nothing else is queued.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// The parameters for accessing the Agilent pump
        /// </summary>
        private AgilentPump1200Params _params;

        /// <summary>
        /// The task which performs required operations on the Agilent pump
        /// </summary>
        private AgilentPump1200Task _task;

        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Don't use this constructor, it is needed by main
        /// </summary>
        public AgilentPump1200Component() : base() { }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="name">name of the task</param>
        /// <param name="logname">path to the log file for this component</param>
        /// <param name="cfgname">path to the configuration file for this component</param>
        public AgilentPump1200Component(string name, string logname, string cfgname)
            : base(name, logname, cfgname)
        {
            // The timer is created here but started only in initialize, because the task it paces
            // does not exist until then.
            _timer = new Timer();

            // create params
            _params = new AgilentPump1200Params();

            // load the config file
            int s;
            // Params must be filled from the config file before the interface server starts, so
            // that no request can see unset limits or addresses.
            load_config(cfgname, out s);
            // A nonzero status aborts construction, and the component never comes up with a
            // half-read configuration.
            if (0 != s) throw new Exception("AgilentPump1200Componsent Constructor -- Failed to load config file " + cfgname);

            // init iserver
            init_iserver(new PumpIFS(_name, this));
            log_msg("AgilentPump1200Component constructor started iserver using interface name = " + _name);
        }

        #endregion

        #region OVERRIDE INHERITED METHODS

        /// <summary>
        /// The main component task loop, starts the task when operations are queued
        /// and queues an update every second otherwise
        /// </summary>
        protected override void task_loop()
        {
            // do nothing right here, just check on the Task thread and if its not there 
            // then spawn it.. if it is then let it run..
            if (_params.CurrentStatus != IPump_ENUMS.STATUS.ERROR)
            {
                // Only one task run at a time; queued operations wait until the current run
                // finishes instead of starting a second thread on the same pump.
                if (!_task.IsActive())
                {
                    // Queued commands take priority over the periodic update, so a command is
                    // never delayed behind a poll.
                    if (!_params.OperationQueueEmpty())
                    {
                        _task.Start();
                    }
                    else if (_timer.Elapsed() > 1.0)
                    {
                        // cause an update
                        _params.AddOperation(AgilentPump1200Task.OPERATIONS.UPDATE);
                        // The update is queued before Start so that the task finds it on its first
                        // look at the queue.
                        _task.Start();
                        // Resetting after the start means the next poll is due one second after
                        // this one began, not after it ended.
                        _timer.Reset();
                    }
                }
            }
       }

        /// <summary>
        /// Initializes the task setting its internal state
        /// </summary>
        /// <returns>true on success, false on error</returns>
        protected override bool initialize()
        {
            // create the task
            _task = new AgilentPump1200Task(_params, _name);

            // Starting the timer now makes the first periodic update follow about one second after
            // initialization.
            _timer.Start();

            string fn = "create pump";
            if (_params.CurrentStatus != IPump_ENUMS.STATUS.ERROR)
            {
                log_msg(fn + " create the task thread");
                // CREATE_PUMP is the first queued operation, so the connection is attempted before
                // any command queued later runs.
                _params.AddOperation(AgilentPump1200Task.OPERATIONS.CREATE_PUMP);
            }
            else
            {
                log_msg(fn + " ERROR : pump in error state");
            }
            return base.initialize();
        }

        /// <summary>
        /// Loads the config file with the given path
        /// </summary>
        /// <param name="path">path to input file</param>
        /// <param name="success">0 on success</param>
        /// <returns>0</returns>
        public override int load_config(string path, out int success)
        {
            // The base call opens _cfg_file, which every lookup below reads from.
            base.load_config(path, out success);

            // go thru and get all of the variables we can out of the _cfg_file
            double value = 0;
            // Defaults apply when a key is absent, so an empty config file still yields a usable
            // set of parameters.
            _cfg_file.GetConfigValDefault("MAX_FLOW_RATE_CHANGE", ref value, 10.0);
            _params.MaxFlowRateChange = value;

            // value is reused for each numeric key, so each lookup must supply its own default or
            // it would inherit the previous key's value.
            string sValue = null;
            _cfg_file.GetConfigValDefault("MODULE_IDENTIFIER", ref sValue, "UnspecifiedModule");
            _params.ModuleIdentifier = sValue;

            // set max and min allowable pressures
            _cfg_file.GetConfigValDefault("MAX_ALLOWABLE_PRESSURE", ref value, 20.0); // in megapascals
            _params.MaxAllowablePressure = value;

            _cfg_file.GetConfigValDefault("MIN_ALLOWABLE_PRESSURE", ref value, 1.0); // in megapascals
            _params.MinAllowablePressure = value;

            // get the com port string for the pump.. is it a com port or an IP address
            string comAddrStr = null;
            // COM_PORT takes precedence over COM_ADDR; the value may be a serial port name or a
            // network address, with COM1 as the fallback.
            if (!_cfg_file.GetConfigVal("COM_PORT", ref comAddrStr))
                _cfg_file.GetConfigValDefault("COM_ADDR", ref comAddrStr, "COM1");
            _params.ComAddrStr = comAddrStr;

            // get the time out period
            int timeout = 0;
            // The timeout is stored in milliseconds; the default of 100 means 100 ms.
            _cfg_file.GetConfigValDefault("TIMEOUT_PERIOD_MILLIS", ref timeout, 100);
            _params.TimeOutPeriod = timeout;

            // done
            return 0;
        }

        /// <summary>
        /// Save config file at the given path
        /// </summary>
        /// <param name="path">path to output file</param>
        /// <param name="success">0 on success</param>
        /// <returns>0 on success</returns>
        public override int save_config(string path, out int success)
        {
            // Values are written back under the key names load_config reads, except that the
            // address is always saved as COM_ADDR, even if it was read from COM_PORT.
            base.save_config(path, out success);

            // save all the config data out to the _cfg_file
            bool AlreadyExists = _cfg_file.EditConfigVal("MAX_FLOW_RATE_CHANGE", _params.MaxFlowRateChange);
            if (!AlreadyExists) _cfg_file.AddConfigVal("MAX_FLOW_RATE_CHANGE", _params.MaxFlowRateChange);

            AlreadyExists = _cfg_file.EditConfigVal("MODULE_IDENTIFIER", _params.ModuleIdentifier);
            if (!AlreadyExists) _cfg_file.AddConfigVal("MODULE_IDENTIFIER", _params.ModuleIdentifier);

            AlreadyExists = _cfg_file.EditConfigVal("MAX_ALLOWABLE_PRESSURE", _params.MaxAllowablePressure);
            if (!AlreadyExists) _cfg_file.AddConfigVal("MAX_ALLOWABLE_PRESSURE", _params.MaxAllowablePressure);

            AlreadyExists = _cfg_file.EditConfigVal("MIN_ALLOWABLE_PRESSURE", _params.MinAllowablePressure);
            if (!AlreadyExists) _cfg_file.AddConfigVal("MIN_ALLOWABLE_PRESSURE", _params.MinAllowablePressure);

            AlreadyExists = _cfg_file.EditConfigVal("COM_ADDR", _params.ComAddrStr);
            if (!AlreadyExists) _cfg_file.AddConfigVal("COM_ADDR", _params.ComAddrStr);

            AlreadyExists = _cfg_file.EditConfigVal("TIMEOUT_PERIOD_MILLIS", _params.TimeOutPeriod);
            if (!AlreadyExists) _cfg_file.AddConfigVal("TIMEOUT_PERIOD_MILLIS", _params.TimeOutPeriod);

            return 0;
        }

        #endregion

        #region IPump INTERFACE

        public int get_pump_type(out int t)
        {
            // just return it 
            t = (int)_params.PumpType;
            return 0;
        }

        /// <summary>
        /// Only B, C and D are passed; the three values are stored in that order and read back the
        /// same way by get_cmd_composition.
        /// </summary>
        public int set_composition(double b, double c, double d)
        {
            string fn = "set_composition";

            // In the error state the request is logged and dropped but still reports success, so a
            // caller learns of the error only from get_status.
            if (_params.CurrentStatus != IPump_ENUMS.STATUS.ERROR)
            {
                log_msg(fn + " : B = " + b.ToString() + "%, C = " + c.ToString() + "%, D = " + d.ToString() + "%");

                List<double> tgt_cmp = new List<double>();
                tgt_cmp.Add(b);
                tgt_cmp.Add(c);
                tgt_cmp.Add(d);
                // The target is stored before the operation is queued, so the task reads the
                // newest values when it runs; two quick calls send only the later set.
                _params.TargetComposition = tgt_cmp;
                _params.AddOperation(AgilentPump1200Task.OPERATIONS.SET_COMPOSITION);
            }
            else
            {
                log_msg(fn + " ERROR : pump in error state");
            }
            return 0;
        }

        public int get_cmd_composition(out double b, out double c, out double d)
        {
            // Expects at least three entries; the list is indexed without checking its length.
            List<double> cmp = _params.TargetComposition;
            b = cmp[0];
            c = cmp[1];
            d = cmp[2];
            return 0;
        }

        public int get_act_composition(out double b, out double c, out double d)
        {
            List<double> cmp = _params.CurrentComposition;
            b = cmp[0];
            c = cmp[1];
            d = cmp[2];
            return 0;
        }

        public int get_mode(out int get_mode__m)
        {
            // Always reports flow mode, since pressure cannot be commanded.
            get_mode__m = (int)IPump_ENUMS.MODES.FLOW;
            return 0;
        }

        /// <summary>
        /// Get the pump status
        /// </summary>
        /// <param name="s">STATUS</param>
        /// <returns>PUMP_ERROR_NONE</returns>
        public int get_status(out int get_status__s)
        {
            get_status__s = (int)_params.CurrentStatus;
            return 0;
        }

        /// <summary>
        /// Reset the pump
        /// </summary>
        /// <returns>PUMP_ERROR_NONE</returns>
        public int reset_pump()
        {
            // Pending commands are discarded so that nothing queued before the reset runs after
            // it.
            _params.ClearOperations();
            // Setting INIT clears the ERROR status, which every setter checks, so commands are
            // accepted again once the reset is queued.
            _params.CurrentStatus = IPump_ENUMS.STATUS.INIT;
            _params.AddOperation(AgilentPump1200Task.OPERATIONS.RESET_PUMP);
            
            return 0;
        }

        /// <summary>
        /// Turn the pump on or off 
        /// </summary>
        /// <param name="on">1 for on, 0 for off</param>
        /// <returns>PUMP_ERROR_NONE</returns>
        public int turn_on(int on)
        {
            string fn = "turn_on";

            // debug purposes only
            if (on == 1)
            {
                log_msg("turn on " + _name);
            }
            else
            {
                log_msg("turn off " + _name);
            }

            if (_params.CurrentStatus != IPump_ENUMS.STATUS.ERROR)
            {
                log_msg(fn + " : setting on/off = " + on.ToString());
                // The range check runs only outside the error state, so an out-of-range value
                // during an error is logged but does not throw.
                if (on < 0 || on > 1)
                {
                    throw new Exception(fn + " : has invalid argument");
                }

                if (on == 1)
                {
                    _params.AddOperation(AgilentPump1200Task.OPERATIONS.ON);
                }
                else
                {
                    _params.AddOperation(AgilentPump1200Task.OPERATIONS.OFF);
                }
            }
            else
            {
                log_msg(fn + " ERROR : pump in error state");
            }
            return 0;
        }

        /// <summary>
        /// Set command flow rate
        /// </summary>
        /// <param name="f">Cmd Flow Rate (mL/min)</param>
        /// <returns>PUMP_ERROR_NONE</returns>
        public int set_cmd_flow_rate(double f)
        {
            string fn = "set_cmd_flow_rate";

            if (_params.CurrentStatus != IPump_ENUMS.STATUS.ERROR)
            {
                log_msg(fn + " : setting flow rate = " + f.ToString());
                // The target is kept even if the pump later rejects it, so get_cmd_flow_rate
                // returns what was asked, not what was applied.
                _params.TargetFlowRate = f;
                _params.AddOperation(AgilentPump1200Task.OPERATIONS.SET_FLOW_RATE);
            }
            else
            {
                log_msg(fn + " ERROR : pump in error state");
            }
            return 0;
        }

        /// <summary>
        /// Get command flow rate
        /// </summary>
        /// <param name="f">Cmd Flow Rate (mL/min)</param>
        /// <returns>PUMP_ERROR_NONE</returns>        
        public int get_cmd_flow_rate(out double get_cmd_flow_rate__f)
        {
            get_cmd_flow_rate__f = _params.TargetFlowRate;
            return 0;
        }

        /// <summary>
        /// Get the actual flow rate
        /// </summary>
        /// <param name="f"> Actual Flow Rate (mL/min)</param>
        /// <returns>PUMP_ERROR_NONE</returns>
        public int get_act_flow_rate(out double get_act_flow_rate__f)
        {
            get_act_flow_rate__f = _params.CurrentFlowRate;
            return 0;
        }

        /// <summary>
        /// Accepted and ignored, because the hardware sets pressure from the flow.
        /// </summary>
        public int set_cmd_pressure(double P)
        {
            // pressure is inferred by the hardware.. cant be set..
            return 0;
        }

        public int get_cmd_pressure(out double get_cmd_pressure__p)
        {
            // Always 0, because pressure has no commanded value.
            get_cmd_pressure__p = 0;
            return 0;
        }

        /// <summary>
        /// Get the actual pressure
        /// </summary>
        /// <param name="d">pressure in megapascals</param>
        /// <returns></returns>
        public int get_act_pressure(out double get_act_pressure__d)
        {
            get_act_pressure__d = _params.CurrentPressure;
            return 0;
        }

        public int get_max_recorded_pressure(out double get_max_recorded_pressure__P)
        {
            get_max_recorded_pressure__P = _params.MaxMeasuredPressure;
            return 0;
        }

        public int reset_max_recorded_pressure()
        {
            // Clears the tracked peak; the next measurement starts it again.
            _params.MaxMeasuredPressure = 0;
            return 0;
        }

        // set the maximum allowable pressure
        public int set_max_pressure(double p)
        {
            string fn = "set_max_pressure";

            if (_params.CurrentStatus != IPump_ENUMS.STATUS.ERROR)
            {
                log_msg(fn + " task started");
                // The value is taken in megapascals; the device layer converts it to bar when
                // sending.
                _params.MaxAllowablePressure = p;
                _params.AddOperation(AgilentPump1200Task.OPERATIONS.SET_MAX_PRESSURE);
            }
            else
            {
                log_msg(fn + " ERROR : pump in error state");
            }
            return 0;
        }

        // get the maximum allowable pressure
        public int get_max_pressure(out double get_max_pressure__p)
        {
            get_max_pressure__p = _params.MaxAllowablePressure;
            return 0;
        }

        // set the minimum allowable pressure
        public int set_min_pressure(double p)
        {
            string fn = "set_min_pressure";

            if (_params.CurrentStatus != IPump_ENUMS.STATUS.ERROR)
            {
                log_msg(fn + " task started");
                // The value is taken in megapascals; the device layer converts it to bar when
                // sending.
                _params.MinAllowablePressure = p;
                _params.AddOperation(AgilentPump1200Task.OPERATIONS.SET_MIN_PRESSURE);
            }
            else
            {
                log_msg(fn + " ERROR : pump in error state");
            }
            return 0;
        }

        // get the minimum allowable pressure
        public int get_min_pressure(out double get_min_pressure__p)
        {
            get_min_pressure__p = _params.MinAllowablePressure;
            return 0;
        }

        #endregion
    }
}
