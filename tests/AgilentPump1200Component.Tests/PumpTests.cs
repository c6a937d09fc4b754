/*
 * Checks the pump component end to end, mostly through Harness, which starts it as main does and
 * reaches it over the pipe. Where only config handling matters, a test builds the component
 * directly. The tests cover config loading and saving, pump type, recovery from an unknown module
 * and a disconnected instrument, on and off, flow and pressure readings with the recorded peak,
 * composition limits, and pressure limits with overpressure. Most expectations are polled with
 * Harness.WaitFor, because a command's effect shows only later.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Qualevex.Agilent.Devices;
using Qualevex.BTIF;
using Xunit;

namespace Qualevex.AgilentPump1200.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void Start_LoadsConfig_DefaultsAndMissingFile()
        {
            Harness h = new Harness("G1311A:T1", "MAX_ALLOWABLE_PRESSURE=25\nMIN_ALLOWABLE_PRESSURE=2\n");
            double max, min;
            h.Pump.get_max_pressure(out max);
            h.Pump.get_min_pressure(out min);
            Assert.Equal(25, max);
            Assert.Equal(2, min);

            // Built on an empty config, the component is expected to fall back to 20 for the
            // maximum pressure and 1 for the minimum.
            AgilentPump1200Component empty = new AgilentPump1200Component(h.Name + "e", h.LogPath, h.WriteConfig("empty.cfg", ""));
            empty.get_max_pressure(out max);
            empty.get_min_pressure(out min);
            Assert.Equal(20, max);
            Assert.Equal(1, min);

            List<string> args = new List<string> { h.Name + "m", h.LogPath, Path.Combine(h.Dir, "missing.cfg") };
            // main creates the component with DoNotWrapExceptions, so the failure on a missing
            // file arrives as the plain Exception that Assert.Throws<Exception> requires exactly.
            Exception e = Assert.Throws<Exception>(() => Component.Component.main<AgilentPump1200Component>(args));
            Assert.Contains("Failed to load config file", e.Message);
        }

        [Fact]
        public void SaveConfig_WritesSixKeys_AndLoadConfigReadsThemBack()
        {
            Harness h = new Harness("G1311A:T2");
            string cfg = h.WriteConfig("in.cfg", "COM_ADDR=elsewhere\nCOM_PORT=localhost/port\nMODULE_IDENTIFIER=G1312A:T2\n" +
                                                  "MAX_ALLOWABLE_PRESSURE=25\nMIN_ALLOWABLE_PRESSURE=2\nMAX_FLOW_RATE_CHANGE=5\n");
            AgilentPump1200Component component = new AgilentPump1200Component(h.Name + "s", h.LogPath, cfg);
            string saved = Path.Combine(h.Dir, "saved.cfg");
            int s;
            component.save_config(saved, out s);

            // In the expected file, COM_ADDR carries the COM_PORT value localhost/port rather than
            // elsewhere. TIMEOUT_PERIOD_MILLIS=100 appears although the input has no such key.
            Assert.Equal(new[] { "MAX_FLOW_RATE_CHANGE=5", "MODULE_IDENTIFIER=G1312A:T2", "MAX_ALLOWABLE_PRESSURE=25",
                                 "MIN_ALLOWABLE_PRESSURE=2", "COM_ADDR=localhost/port", "TIMEOUT_PERIOD_MILLIS=100" },
                         File.ReadAllLines(saved));

            AgilentPump1200Component reloaded = new AgilentPump1200Component(h.Name + "r", h.LogPath, saved);
            double max, min;
            reloaded.get_max_pressure(out max);
            reloaded.get_min_pressure(out min);
            Assert.Equal(25, max);
            Assert.Equal(2, min);
        }
    }

    public class PumpTypeTests
    {
        [Theory]
        [InlineData("G1310A:T3", IPump_ENUMS.TYPES.SINGLE_PUMP)]
        [InlineData("G1311A:T3", IPump_ENUMS.TYPES.QUATERNARY_PUMP)]
        [InlineData("G1312A:T3", IPump_ENUMS.TYPES.BINARY_PUMP)]
        public void PumpType_FollowsModuleIdentifier(string id, IPump_ENUMS.TYPES expected)
        {
            // The product prefix picks the type: G1310 single, G1311 quaternary, G1312 binary. The
            // type is read only after status shows STATUS_ON.
            Harness h = new Harness(id);
            h.Pump.turn_on(1);
            Harness.WaitFor(() => h.Status() == IPump_ENUMS.STATUS.STATUS_ON);
            int t;
            h.Pump.get_pump_type(out t);
            Assert.Equal(expected, (IPump_ENUMS.TYPES)t);
        }

        [Fact]
        public void UnknownModule_EndsInError_DisconnectedInstrumentIsReconnected_AndPollNeedsNoPump()
        {
            // G9999 matches no pump, so no module can be created and status is expected to end at
            // ERROR.
            Harness h = new Harness("G9999A:T4");
            Harness.WaitFor(() => h.Status() == IPump_ENUMS.STATUS.ERROR);

            string address = "localhost/off" + h.Name;
            // This address is disconnected before the second component reaches it through
            // COM_PORT, so reaching STATUS_ON shows it was connected again.
            AgilentInstrument.GetInstrument(address, false).Disconnect();
            Harness off = new Harness("G1311A:T4", "COM_PORT=" + address + "\n");
            off.Pump.turn_on(1);
            Harness.WaitFor(() => off.Status() == IPump_ENUMS.STATUS.STATUS_ON);

            // With fresh params and no pump, the task is expected to stop by itself and leave
            // CurrentStatus at STATUS_OFF.
            AgilentPump1200Params noPump = new AgilentPump1200Params();
            AgilentPump1200Task task = new AgilentPump1200Task(noPump, h.Name);
            task.Start();
            Harness.WaitFor(() => !task.IsActive());
            Assert.Equal(IPump_ENUMS.STATUS.STATUS_OFF, noPump.CurrentStatus);
        }
    }

    public class OnOffTests
    {
        [Fact]
        public void TurnOnAndOff_ShowInStatus_AndBadArgumentThrows()
        {
            Harness h = new Harness("G1311A:T5");
            h.Pump.turn_on(1);
            Harness.WaitFor(() => h.Status() == IPump_ENUMS.STATUS.STATUS_ON);

            // 5 is not a valid on value. The component's exception comes back through PumpIFS and
            // PumpIF as an Exception carrying its message.
            Exception e = Assert.Throws<Exception>(() => h.Pump.turn_on(5));
            Assert.Contains("has invalid argument", e.Message);

            h.Pump.turn_on(0);
            Harness.WaitFor(() => h.Status() == IPump_ENUMS.STATUS.STATUS_OFF);

            int mode;
            double p;
            h.Pump.get_mode(out mode);
            Assert.Equal(IPump_ENUMS.MODES.FLOW, (IPump_ENUMS.MODES)mode);
            // set_cmd_pressure returns 0, yet the commanded pressure is expected to stay 0.
            Assert.Equal(0, h.Pump.set_cmd_pressure(5));
            h.Pump.get_cmd_pressure(out p);
            Assert.Equal(0, p);
        }
    }

    public class FlowTests
    {
        [Fact]
        public void Flow_ShowsInPolls_PeakIsRecorded_AndRejectedFlowIsLogged()
        {
            Harness h = new Harness("G1311A:T6");
            double flow = 0, pressure = 0, peak;
            h.Pump.set_cmd_flow_rate(1.5);
            h.Pump.get_cmd_flow_rate(out flow);
            Assert.Equal(1.5, flow);
            Harness.WaitFor(() => h.Pump.get_act_flow_rate(out flow) == 0 && flow == 1.5);
            // At the pump's 100 bar per mL/min, 1.5 mL/min gives 150 bar, which is read back as
            // 15.
            h.Pump.get_act_pressure(out pressure);
            Assert.Equal(15, pressure, 6);

            h.Pump.set_cmd_flow_rate(0.5);
            Harness.WaitFor(() => h.Pump.get_act_pressure(out pressure) == 0 && Math.Abs(pressure - 5) < 1e-6);
            // After the drop to 5, the recorded peak still holds 15; the reset then restarts it
            // from the current 5.
            h.Pump.get_max_recorded_pressure(out peak);
            Assert.Equal(15, peak, 6);
            h.Pump.reset_max_recorded_pressure();
            Harness.WaitFor(() => h.Pump.get_max_recorded_pressure(out peak) == 0 && Math.Abs(peak - 5) < 1e-6);

            // 12 is above the 10 mL/min that the pump accepts, so FLOW 12 is rejected. The
            // component is expected to log the failure and end in ERROR.
            h.Pump.set_cmd_flow_rate(12);
            Harness.WaitFor(() => h.Status() == IPump_ENUMS.STATUS.ERROR);
            Assert.Contains("Pump Command :FLOW 12 failed", h.Log());
            Assert.Contains("AgilentPump1200Task :thread_main : Error ocurred", h.Log());
        }
    }

    public class CompositionTests
    {
        [Theory]
        [InlineData("G1311A:T7", 60, 40, 0)]
        [InlineData("G1312A:T7", 60, 40, 0)]
        [InlineData("G1310A:T7", 0, 0, 0)]
        public void Composition_KeepsTheBudget_AndIsocraticIgnoresIt(string id, double b, double c, double d)
        {
            Harness h = new Harness(id);
            // 60 + 50 + 10 makes 120 %. The expected actual values cap the sum at 100 by cutting C
            // to 40 and D to 0, while an isocratic pump stays at 0, 0, 0.
            h.Pump.set_composition(60, 50, 10);
            h.Pump.turn_on(1);
            double actB = -1, actC = -1, actD = -1, cmdB, cmdC, cmdD;
            Harness.WaitFor(() => h.Status() == IPump_ENUMS.STATUS.STATUS_ON &&
                                  h.Pump.get_act_composition(out actB, out actC, out actD) == 0 && actB == b && actC == c && actD == d);
            h.Pump.get_cmd_composition(out cmdB, out cmdC, out cmdD);
            Assert.Equal(new[] { 60.0, 50, 10 }, new[] { cmdB, cmdC, cmdD });
        }
    }

    public class PressureTests
    {
        [Fact]
        public void PressureLimits_ReachThePumpInBar()
        {
            Harness h = new Harness("G1311A:T8");
            h.Pump.set_max_pressure(15);
            h.Pump.set_min_pressure(3);
            double max, min;
            h.Pump.get_max_pressure(out max);
            h.Pump.get_min_pressure(out min);
            Assert.Equal(15, max);
            Assert.Equal(3, min);
            // The limits 15 and 3 are expected at the pump as HIPR 150 and LOPR 30, ten times the
            // values set.
            Harness.WaitFor(() => h.AskPump("HIPR?") == "RA 0000 HIPR 150" && h.AskPump("LOPR?") == "RA 0000 LOPR 30");
        }

        [Fact]
        public void Overpressure_StopsThePump_ResetRecovers_AndPumpEventEndsInError()
        {
            Harness h = new Harness("G1311A:T9");
            // Flow 3 means 300 bar, which is 30 MPa and above the default maximum of 20 MPa. The
            // pump's FLOW is expected at 0, with ERROR status and the limit in the log.
            h.Pump.set_cmd_flow_rate(3);
            Harness.WaitFor(() => h.Status() == IPump_ENUMS.STATUS.ERROR);
            Assert.Equal("RA 0000 FLOW 0", h.AskPump("FLOW?"));
            Harness.WaitFor(() => h.Log().Contains("maximum pump pressure of 20 MPa exceeded"));

            h.Pump.reset_pump();
            h.Pump.turn_on(1);
            Harness.WaitFor(() => h.Status() == IPump_ENUMS.STATUS.STATUS_ON);

            // The same overpressure after the reset is expected to be reported through the pump's
            // error event with code 2014.
            h.Pump.set_cmd_flow_rate(3);
            Harness.WaitFor(() => h.Status() == IPump_ENUMS.STATUS.ERROR);
            Harness.WaitFor(() => h.Log().Contains("Error code is 2014"));
        }
    }
}
