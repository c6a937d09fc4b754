using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Agilent.Licop;
using Qualevex.Agilent.Devices;
using Qualevex.AgilentPump1200;
using Qualevex.BTIF;
using Xunit;

namespace Qualevex.AgilentPump1200.Tests
{
    /// <summary>
    /// Starts a component as Program.go does, with a config that the test writes and an interface
    /// name and instrument address of its own, and reaches it through PumpIF.
    /// </summary>
    internal class Harness
    {
        public string Name = "PumpTest" + Guid.NewGuid().ToString("N");
        public string Dir;
        public string LogPath;
        public string Address;
        public string ModuleIdentifier;
        public PumpIF Pump;

        public Harness(string moduleIdentifier, string extraConfig = "")
        {
            Dir = Path.Combine(Path.GetTempPath(), Name);
            Directory.CreateDirectory(Dir);
            LogPath = Path.Combine(Dir, "pump.log");
            Address = "localhost/" + Name;
            ModuleIdentifier = moduleIdentifier;
            string cfgPath = WriteConfig("pump.cfg", "COM_ADDR=" + Address + "\nMODULE_IDENTIFIER=" + moduleIdentifier + "\n" + extraConfig);

            List<string> args = new List<string> { Name, LogPath, cfgPath };
            new Thread(() => Component.Component.main<AgilentPump1200Component>(args)) { IsBackground = true }.Start();
            Pump = new PumpIF(Name);
            Pump.initialize();
            // The interface is served from the constructor on, but CREATE_PUMP is queued only by
            // initialize; a command queued before it would find no pump.
            WaitFor(() => File.Exists(LogPath) && Log().Contains("create pump create the task thread"));
        }

        public string WriteConfig(string file, string text)
        {
            string path = Path.Combine(Dir, file);
            File.WriteAllText(path, text);
            return path;
        }

        public IPump_ENUMS.STATUS Status()
        {
            int s;
            Pump.get_status(out s);
            return (IPump_ENUMS.STATUS)s;
        }

        public string Log()
        {
            return File.ReadAllText(LogPath);
        }

        /// <summary>
        /// Sends an instruction to the stand-in pump behind the component and gives its reply.
        /// </summary>
        public string AskPump(string instruction)
        {
            Channel channel = AgilentInstrument.GetInstrument(Address, false).CreateModule(ModuleIdentifier).CreateChannel("IN");
            string reply = null;
            channel.Write(instruction, 1000);
            channel.Read(ref reply, 1000);
            return reply;
        }

        /// <summary>
        /// Waits until the condition holds, polls being about a second apart; fails after 10 s.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for the pump");
                Thread.Sleep(50);
            }
        }
    }
}
