/*
 * Declares the pump operations that pass between PumpIF and PumpIFS, and the int codes they use
 * for status, pump type and mode. PumpIFS finds each method by its name alone and fills its
 * parameters in declared order. PumpIF sends the names as strings, so renaming a method,
 * reordering its parameters or adding an overload changes the exchange or makes GetMethod throw.
 */
namespace Qualevex.BTIF
{
    /// <summary>
    /// The pump interface that a pump component serves under its name.
    /// </summary>
    public interface IPump
    {
        int get_pump_type(out int t);
        int set_composition(double b, double c, double d);
        int get_cmd_composition(out double b, out double c, out double d);
        int get_act_composition(out double b, out double c, out double d);
        int get_mode(out int get_mode__m);
        int get_status(out int get_status__s);
        int reset_pump();
        int turn_on(int on);
        int set_cmd_flow_rate(double f);
        int get_cmd_flow_rate(out double get_cmd_flow_rate__f);
        int get_act_flow_rate(out double get_act_flow_rate__f);
        int set_cmd_pressure(double P);
        int get_cmd_pressure(out double get_cmd_pressure__p);
        int get_act_pressure(out double get_act_pressure__d);
        int get_max_recorded_pressure(out double get_max_recorded_pressure__P);
        int reset_max_recorded_pressure();
        int set_max_pressure(double p);
        int get_max_pressure(out double get_max_pressure__p);
        int set_min_pressure(double p);
        int get_min_pressure(out double get_min_pressure__p);
        int log_msg(string msg, int level);
    }

    public static class IPump_ENUMS
    {
        /// <summary>
        /// Sent as its int: STATUS_OFF 0, STATUS_ON 1, STATUS_ERROR 2, INIT 3; ERROR is another
        /// name for 2.
        /// </summary>
        public enum STATUS
        {
            STATUS_OFF, STATUS_ON, STATUS_ERROR, INIT,
            ERROR = STATUS_ERROR
        }

        /// <summary>
        /// SINGLE_PUMP 0, BINARY_PUMP 1, QUATERNARY_PUMP 2, UNKNOWN 3; the two aliases share 0 and
        /// 1.
        /// </summary>
        public enum TYPES
        {
            SINGLE_PUMP, BINARY_PUMP, QUATERNARY_PUMP, UNKNOWN,
            ISOCRATIC = SINGLE_PUMP,
            HIGH_GRADIENT = BINARY_PUMP
        }

        public enum MODES
        {
            FLOW
        }
    }
}
