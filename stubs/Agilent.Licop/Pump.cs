// Stand-in for an Agilent 1200-series pump behind the LICOP stand-in: a device that cannot be had
// here. It keeps its settings, answers Pump1200's instructions in the form that Pump1200 parses
// ("RA 0000 <instruction>" accepted, with the value after a space for a query; "RE 0000
// <instruction>" rejected) and switches itself off with "EE 2014" on overpressure.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agilent.Licop
{
    internal class Pump
    {
        private const double BarPerFlow = 100; // bar per mL/min
        private const double MaxFlow = 10; // mL/min

        private string _option;
        private int _state = 0; // OFF 0, ON 1, STANDBY 2
        private double[] _composition = { 0, 0, 0 }; // B, C, D in %
        private Dictionary<string, double> _settings = new Dictionary<string, double>
        {
            { "FLOW", 0 }, { "FRMP", 0 }, { "HIPR", 400 }, { "LOPR", 0 }
        };

        /// <summary>
        /// Raised with an event line such as "EE 2014" on every EV channel opened to this pump.
        /// </summary>
        public event Action<string> EventSent;

        private Pump(string option)
        {
            _option = option;
        }

        /// <summary>
        /// The product number that begins the identifier tells the pump: G1310 isocratic, G1311
        /// quaternary, G1312 binary; any other has no pump (null).
        /// </summary>
        public static Pump FromIdentifier(string id)
        {
            if (id.StartsWith("G1310"))
                return new Pump("ISO");
            if (id.StartsWith("G1311"))
                return new Pump("QUAT");
            if (id.StartsWith("G1312"))
                return new Pump("HPGR");
            return null;
        }

        private static string Format(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private double ActualFlow
        {
            get { return _state == 1 ? _settings["FLOW"] : 0; }
        }

        public string Answer(string instruction)
        {
            lock (this)
            {
                string[] parts = instruction.Split(' ');
                string name = parts[0];
                if (name.EndsWith("?"))
                {
                    name = name.TrimEnd('?');
                    string value = Query(name);
                    return (value == null) ? "RE 0000 " + instruction : "RA 0000 " + name + " " + value;
                }
                return (parts.Length == 2 && Set(name, parts[1])) ? "RA 0000 " + instruction : "RE 0000 " + instruction;
            }
        }

        /// <summary>
        /// The pump measures its pressure when it is asked for a reading: above HIPR it switches
        /// itself off and sends "EE 2014" before it answers.
        /// </summary>
        private string Query(string name)
        {
            if (ActualFlow * BarPerFlow > _settings["HIPR"])
            {
                _state = 0;
                if (EventSent != null)
                    EventSent("EE 2014");
            }
            switch (name)
            {
                case "ACT:PUMP":
                    return _state.ToString(CultureInfo.InvariantCulture);
                case "ACT:FLOW":
                    return Format(ActualFlow);
                case "ACT:PRES":
                    return Format(ActualFlow * BarPerFlow);
                case "ACT:COMP":
                    return Format(100 - _composition.Sum()) + "," + string.Join(",", _composition.Select(Format));
                case "OPT":
                    return "\"" + _option + "\"";
            }
            return _settings.ContainsKey(name) ? Format(_settings[name]) : null;
        }

        private bool Set(string name, string argument)
        {
            double[] values = argument.Split(',').Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();
            if (values.Any(double.IsNaN))
                return false;
            if (name == "PUMP" && values.Length == 1 && (values[0] == 0 || values[0] == 1 || values[0] == 2))
            {
                _state = (int)values[0];
                return true;
            }
            if (name == "COMP" && values.Length == 3)
            {
                _composition = values;
                return true;
            }
            if (_settings.ContainsKey(name) && values.Length == 1 && (name != "FLOW" || (values[0] >= 0 && values[0] <= MaxFlow)))
            {
                _settings[name] = values[0];
                return true;
            }
            return false;
        }
    }
}
