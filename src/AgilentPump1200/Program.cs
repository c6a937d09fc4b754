/*
 * Runs three pump components, Pump1, Pump2 and Pump3, each on its own thread, with log and config
 * paths built from the two directory arguments. Each thread hands its name and paths to
 * Component.main for an AgilentPump1200Component and prints any exception to the console instead
 * of ending the process.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Qualevex.Component;



namespace Qualevex.AgilentPump1200
{
    /// <summary>
    /// Main entrance to the pump component
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            try{


            if (args.Length < 2)
            {
                throw new Exception("usage : AgilentPump1200Component <log dir> <cfg dir>");
            }
            // For the arguments logs and cfg, Pump2 gets logs/Pump2.log and cfg/Pump2.cfg.
            List<List<string>> argLists = new List<List<string>>{
               new List<string>{ "Pump1", args[0]+"/Pump1.log", args[1]+"/Pump1.cfg" },
               new List<string>{ "Pump2", args[0]+"/Pump2.log", args[1]+"/Pump2.cfg" },
               new List<string>{ "Pump3", args[0]+"/Pump3.log", args[1]+"/Pump3.cfg" }
            };

            // These are foreground threads, so the process keeps running after Main returns until
            // all three end.
            Thread PumpThread1 = new Thread(go);
            PumpThread1.Start(argLists[0]);
            Thread PumpThread2 = new Thread(go);
            PumpThread2.Start(argLists[1]);
            Thread PumpThread3 = new Thread(go);
            PumpThread3.Start(argLists[2]);

        }
        catch (Exception e){
            Console.WriteLine(e.Message + "\r\n" + e.StackTrace);
        }
    	}

        /// <summary>
        /// Main driver for Pump1200 component
        /// </summary>
        /// <param name="args">List of args:
        ///    name of this pump
        ///    path to log file
        ///    path to cfg file
        /// </param>
        public static void go(object o) {
            try
            {
                // The cast expects the List<string> passed to Start: name, log path, config path.
                List<string> args = (List<string>)o;
                Component.Component.main<AgilentPump1200Component>(args);
                
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + "\r\n" + e.StackTrace);
            }
        }
    }
}
