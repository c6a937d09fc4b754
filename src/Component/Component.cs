using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

using Qualevex.BTIF;
using Qualevex.Utilities;

namespace Qualevex.Component
{
    /// <summary>
    /// Base of a component: a name that is also the interface name it serves, a log file, a
    /// config file and a task loop that main runs for as long as the process runs.
    /// </summary>
    public abstract class Component
    {
        protected string _name;
        protected ConfigFile _cfg_file;
        private string _logname;
        private object _logLock = new object();
        private PumpIFS _iserver;

        public Component() { }

        public Component(string name, string logname, string cfgname)
        {
            _name = name;
            _logname = logname;
        }

        /// <summary>
        /// Appends a time-stamped line to the log file; the component, its task thread and the
        /// interface server all log here.
        /// </summary>
        public int log_msg(string msg, int level = 0)
        {
            lock (_logLock)
            {
                File.AppendAllText(_logname, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
            }
            return 0;
        }

        /// <summary>
        /// Reads the config file at path into _cfg_file.
        /// </summary>
        /// <param name="success">0 when read, 1 when the file is not there</param>
        public virtual int load_config(string path, out int success)
        {
            success = File.Exists(path) ? 0 : 1;
            _cfg_file = new ConfigFile(path);
            return success;
        }

        /// <summary>
        /// Points _cfg_file at path, keeping what that file already holds, so that the values the
        /// component edits or adds next are written there.
        /// </summary>
        public virtual int save_config(string path, out int success)
        {
            _cfg_file = new ConfigFile(path);
            success = 0;
            return success;
        }

        protected virtual bool initialize()
        {
            return true;
        }

        protected abstract void task_loop();

        /// <summary>
        /// Serves the component's interface from now on.
        /// </summary>
        protected void init_iserver(PumpIFS iserver)
        {
            _iserver = iserver;
            _iserver.Start();
        }

        /// <summary>
        /// Creates the component from its name, log path and config path, initializes it and runs
        /// its task loop for as long as the process runs.
        /// </summary>
        public static void main<T>(List<string> args) where T : Component, new()
        {
            T component = (T)Activator.CreateInstance(typeof(T), BindingFlags.Public | BindingFlags.Instance | BindingFlags.DoNotWrapExceptions,
                                                      null, new object[] { args[0], args[1], args[2] }, null);
            component.initialize();
            while (true)
            {
                component.task_loop();
                Thread.Sleep(10);
            }
        }
    }
}
