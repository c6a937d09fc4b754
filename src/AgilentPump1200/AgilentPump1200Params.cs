/*
 * Holds the shared settings and readings for one pump, together with a first-in-first-out queue of
 * pending operations, for AgilentPump1200Task and whatever code drives it. Every property and
 * queue method locks on this object. That lets one thread queue work and write targets while the
 * worker thread reads them and writes measurements back. Callers fill in the port, the module
 * identifier and the pressure limits, then queue operations with AddOperation. The task takes them
 * one at a time through PopOperation and falls back to a status poll when nothing is queued.
 */
using System.Collections.Generic;
using Qualevex.BTIF;

namespace Qualevex.AgilentPump1200
{
    public class AgilentPump1200Params
    {
        /// <summary>
        /// Starts at STATUS_OFF. Once the task sets STATUS_ERROR, its worker returns without taking
        /// any operation until something else changes this value.
        /// </summary>
        private IPump_ENUMS.STATUS _currentStatus = IPump_ENUMS.STATUS.STATUS_OFF;
        private IPump_ENUMS.TYPES _pumpType = IPump_ENUMS.TYPES.SINGLE_PUMP;
        private double _targetFlowRate = 0.0;
        /// <summary>
        /// Begins with three zeroed entries. The task sends this list to the pump only when the
        /// pump is binary or quaternary.
        /// </summary>
        private List<double> _targetComposition = new List<double>() { 0.0, 0.0, 0.0 };
        /// <summary>
        /// The task replaces this wholesale with the list read from the pump, so its length follows
        /// what the pump returns and not the three initial zeros.
        /// </summary>
        private List<double> _currentComposition = new List<double>() { 0.0, 0.0, 0.0 };
        private double _currentFlowRate = 0.0;
        private double _currentPressure = 0.0;
        /// <summary>
        /// Left at 0 until set. TurnOff is the only shown place that copies it to the pump.
        /// </summary>
        private double _maxFlowRateChange;
        /// <summary>
        /// Left at 0 until set. UpdateDevice treats any reading above it as a breach, commands zero
        /// flow and raises an error, so it has to be set before the pump builds pressure. TurnOn,
        /// TurnOff and ResetPump also send it to the pump.
        /// </summary>
        private double _maxAllowablePressure;
        private double _minAllowablePressure;
        /// <summary>
        /// High-water mark of CurrentPressure. UpdateDevice raises it only when a new reading is
        /// larger, and nothing in the task lowers it.
        /// </summary>
        private double _maxMeasuredPressure = 0.0;
        /// <summary>
        /// Operations waiting for the worker, guarded by the same lock as the properties.
        /// </summary>
        private System.Collections.Generic.Queue<AgilentPump1200Task.OPERATIONS> _OperationQueue 
                            = new System.Collections.Generic.Queue<AgilentPump1200Task.OPERATIONS>();
        private string _strComAddr = "COM1";
        private int _timeOutPeriod = 0;
        /// <summary>
        /// Passed to Pump1200FromId along with the port string when the pump is created; null until
        /// set.
        /// </summary>
        protected string _moduleIdentifier;

        public AgilentPump1200Params()
        {
        }

        public IPump_ENUMS.STATUS CurrentStatus
        {
            get
            {
                lock (this)
                {
                    return _currentStatus;
                }
            }
            set
            {
                lock (this)
                {
                    _currentStatus = value;
                }
            }
        }
        public IPump_ENUMS.TYPES PumpType
        {
            get
            {
                lock (this)
                {
                    return _pumpType;
                }
            }
            set
            {
                lock (this)
                {
                    _pumpType = value;
                }
            }
        }
        /// <summary>
        /// The getter returns the stored list itself, so the lock covers only reading or swapping
        /// the reference. Element changes made through the returned list happen outside it.
        /// </summary>
        public List<double> TargetComposition
        {
            get
            {
                lock (this)
                {
                    return _targetComposition;
                }
            }
            set
            {
                lock (this)
                {
                    _targetComposition = value;
                }
            }
        }
        public List<double> CurrentComposition
        {
            get
            {
                lock (this)
                {
                    return _currentComposition;
                }
            }
            set
            {
                lock (this)
                {
                    _currentComposition = value;
                }
            }
        }
        public double CurrentFlowRate
        {
            get
            {
                lock (this)
                {
                    return _currentFlowRate;
                }
            }
            set
            {
                lock (this)
                {
                    _currentFlowRate = value;
                }
            }
        }
        public double CurrentPressure
        {
            get
            {
                lock (this)
                {
                    return _currentPressure;
                }
            }
            set
            {
                lock (this)
                {
                    _currentPressure = value;
                }
            }
        }
        public double MaxFlowRateChange
        {
            get
            {
                lock (this)
                {
                    return _maxFlowRateChange;
                }
            }
            set
            {
                lock (this)
                {
                    _maxFlowRateChange = value;
                }
            }
        }
        public double TargetFlowRate
        {
            get
            {
                lock (this)
                {
                    return _targetFlowRate;
                }
            }
            set
            {
                lock (this)
                {
                    _targetFlowRate = value;
                }
            }
        }
        public double MaxAllowablePressure
        {
            get
            {
                lock (this)
                {
                    return _maxAllowablePressure;
                }
            }
            set
            {
                lock (this)
                {
                    _maxAllowablePressure = value;
                }
            }
        }
        public double MinAllowablePressure
        {
            get
            {
                lock (this)
                {
                    return _minAllowablePressure;
                }
            }
            set
            {
                lock (this)
                {
                    _minAllowablePressure = value;
                }
            }
        }
        public double MaxMeasuredPressure
        {
            get
            {
                lock (this)
                {
                    return _maxMeasuredPressure;
                }
            }
            set
            {
                lock (this)
                {
                    _maxMeasuredPressure = value;
                }
            }
        }

        public void AddOperation(AgilentPump1200Task.OPERATIONS op)
        {
            lock (this)
            {
                _OperationQueue.Enqueue(op);
            }
        }
        /// <summary>
        /// Returns UPDATE when the queue is empty: Dequeue throws, the empty catch swallows the
        /// exception and the preset default stands. An idle worker therefore polls the pump instead
        /// of doing nothing.
        /// </summary>
        public AgilentPump1200Task.OPERATIONS PopOperation()
        {
            AgilentPump1200Task.OPERATIONS op = AgilentPump1200Task.OPERATIONS.UPDATE;
            lock (this)
            {
                try
                {
                    op = _OperationQueue.Dequeue();
                }
                catch
                {
                }
            }
            return op;
        }
        /// <summary>
        /// Count is read under the lock, but the answer can go stale once the lock is released if
        /// another thread queues or pops.
        /// </summary>
        public bool OperationQueueEmpty()
        {
            bool bEmpty = false;
            lock (this)
            {
                bEmpty = (_OperationQueue.Count == 0);
            }
            return bEmpty;
        }
        /// <summary>
        /// Drops every pending operation. An operation the worker has already popped is not
        /// affected.
        /// </summary>
        public void ClearOperations()
        {
            lock (this)
            {
                _OperationQueue.Clear();
            }
        }


        public string ComAddrStr
        {
            get
            {
                lock (this)
                {
                    return _strComAddr;
                }
            }
            set
            {
                lock (this)
                {
                    _strComAddr = value;
                }
            }
        }
        public int TimeOutPeriod
        {
            get
            {
                lock (this)
                {
                    return _timeOutPeriod;
                }
            }
            set
            {
                lock (this)
                {
                    _timeOutPeriod = value;
                }
            }
        }

        public string ModuleIdentifier
        {
            get
            {
                lock (this)
                {
                    return _moduleIdentifier;
                }
            }
            set
            {
                lock (this)
                {
                    _moduleIdentifier = value;
                }
            }
        }
    }
}
