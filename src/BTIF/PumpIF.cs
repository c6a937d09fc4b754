/*
 * Forwards each IPump call to a PumpIFS over a local named pipe. The method name and its
 * in-arguments go out as one line, and the reply line gives the int result followed by the out
 * values in declared order. initialize must run before any call, because Call locks on the pipe
 * and uses the reader and writer that initialize creates. Formatting and parsing come from
 * PumpIFS, so both ends share one encoding. When the served call throws, the caller gets an
 * Exception with the same message.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;

namespace Qualevex.BTIF
{
    /// <summary>
    /// The caller's side of a pump served by PumpIFS under the interface name. Each call sends its
    /// request and waits for the reply; calls from several threads are serialized.
    /// </summary>
    public class PumpIF : IPump
    {
        /// <summary>
        /// Name of the pipe, which PumpIFS must serve under the same string.
        /// </summary>
        private string _ifname;
        private NamedPipeClientStream _pipe;
        private StreamReader _reader;
        private StreamWriter _writer;

        public PumpIF(string ifname)
        {
            _ifname = ifname;
        }

        /// <summary>
        /// Connects to the pipe named ifname, waiting up to five seconds for it.
        /// </summary>
        public void initialize()
        {
            _pipe = new NamedPipeClientStream(".", _ifname, PipeDirection.InOut);
            // Throws TimeoutException when no server instance accepts within 5000 ms.
            _pipe.Connect(5000);
            _reader = new StreamReader(_pipe);
            // AutoFlush sends each request line at once. Without it, the request could stay in the
            // buffer while ReadFields waits for a reply.
            _writer = new StreamWriter(_pipe) { AutoFlush = true };
        }

        /// <summary>
        /// Sends the method name and its in-arguments; returns the reply, the result first.
        /// </summary>
        /// <exception cref="Exception">the component's message, when the call threw there</exception>
        private string[] Call(params object[] request)
        {
            // The lock covers both the write and the read, so each reply stays paired with its own
            // request when threads share the pipe.
            lock (_pipe)
            {
                PumpIFS.WriteFields(_writer, request);
                string[] reply = PumpIFS.ReadFields(_reader);
                // Results are ints, so ERROR in the first field marks a call that threw on the
                // server, and reply[1] holds its message.
                if (reply[0] == "ERROR")
                    throw new Exception(reply[1]);
                return reply;
            }
        }

        /// <summary>
        /// The invariant culture matches how WriteFields formats numbers, so 1.5 travels as "1.5"
        /// whatever the local decimal separator is.
        /// </summary>
        private static int Int(string s)
        {
            return int.Parse(s, CultureInfo.InvariantCulture);
        }

        private static double Double(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The result comes from reply[0] and the single out value from reply[1]. For example, the
        /// status reply fields "0" and "1" return 0 and set value to 1, STATUS_ON.
        /// </summary>
        private int Get(string method, out int value)
        {
            string[] reply = Call(method);
            value = Int(reply[1]);
            return Int(reply[0]);
        }

        private int Get(string method, out double value)
        {
            string[] reply = Call(method);
            value = Double(reply[1]);
            return Int(reply[0]);
        }

        /// <summary>
        /// The three out values arrive after the result in IPump's declared order b, c, d, so the
        /// reply has four fields.
        /// </summary>
        private int Get(string method, out double b, out double c, out double d)
        {
            string[] reply = Call(method);
            b = Double(reply[1]);
            c = Double(reply[2]);
            d = Double(reply[3]);
            return Int(reply[0]);
        }

        public int get_pump_type(out int t)
        {
            return Get("get_pump_type", out t);
        }

        public int set_composition(double b, double c, double d)
        {
            // Setters read only reply[0]; WriteFields formats the double arguments with the
            // invariant culture.
            return Int(Call("set_composition", b, c, d)[0]);
        }

        public int get_cmd_composition(out double b, out double c, out double d)
        {
            return Get("get_cmd_composition", out b, out c, out d);
        }

        public int get_act_composition(out double b, out double c, out double d)
        {
            return Get("get_act_composition", out b, out c, out d);
        }

        public int get_mode(out int get_mode__m)
        {
            return Get("get_mode", out get_mode__m);
        }

        public int get_status(out int get_status__s)
        {
            return Get("get_status", out get_status__s);
        }

        public int reset_pump()
        {
            return Int(Call("reset_pump")[0]);
        }

        public int turn_on(int on)
        {
            return Int(Call("turn_on", on)[0]);
        }

        public int set_cmd_flow_rate(double f)
        {
            return Int(Call("set_cmd_flow_rate", f)[0]);
        }

        public int get_cmd_flow_rate(out double get_cmd_flow_rate__f)
        {
            return Get("get_cmd_flow_rate", out get_cmd_flow_rate__f);
        }

        public int get_act_flow_rate(out double get_act_flow_rate__f)
        {
            return Get("get_act_flow_rate", out get_act_flow_rate__f);
        }

        public int set_cmd_pressure(double P)
        {
            return Int(Call("set_cmd_pressure", P)[0]);
        }

        public int get_cmd_pressure(out double get_cmd_pressure__p)
        {
            return Get("get_cmd_pressure", out get_cmd_pressure__p);
        }

        public int get_act_pressure(out double get_act_pressure__d)
        {
            return Get("get_act_pressure", out get_act_pressure__d);
        }

        public int get_max_recorded_pressure(out double get_max_recorded_pressure__P)
        {
            return Get("get_max_recorded_pressure", out get_max_recorded_pressure__P);
        }

        public int reset_max_recorded_pressure()
        {
            return Int(Call("reset_max_recorded_pressure")[0]);
        }

        public int set_max_pressure(double p)
        {
            return Int(Call("set_max_pressure", p)[0]);
        }

        public int get_max_pressure(out double get_max_pressure__p)
        {
            return Get("get_max_pressure", out get_max_pressure__p);
        }

        public int set_min_pressure(double p)
        {
            return Int(Call("set_min_pressure", p)[0]);
        }

        public int get_min_pressure(out double get_min_pressure__p)
        {
            return Get("get_min_pressure", out get_min_pressure__p);
        }

        public int log_msg(string msg, int level)
        {
            // WriteFields escapes msg, so a message that holds tabs or line breaks still travels
            // as one field.
            return Int(Call("log_msg", msg, level)[0]);
        }
    }
}
