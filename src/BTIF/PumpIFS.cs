/*
 * Lets another process drive a pump in this one. A listener thread accepts callers one pipe
 * instance at a time and hands each to a serving thread of its own, which answers request lines
 * until the caller disconnects. Answer turns a request into a reflective call on the IPump, so
 * every IPump method is reachable by name without code per method. WriteFields and ReadFields are
 * the line format that PumpIF also uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Qualevex.BTIF
{
    /// <summary>
    /// Serves an IPump under its interface name on a local named pipe of that name, each caller on
    /// a background thread of its own. One request a line: the method name and its in-arguments;
    /// one reply a line: the int result and the out values, or ERROR and the exception's message.
    /// </summary>
    public class PumpIFS
    {
        private string _name;
        private IPump _pump;

        public PumpIFS(string name, IPump pump)
        {
            _name = name;
            _pump = pump;
        }

        public void Start()
        {
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (true)
            {
                // A fresh instance each loop lets the next caller connect while earlier ones are
                // still being served, and MaxAllowedServerInstances lifts the limit on how many
                // can exist at once.
                NamedPipeServerStream pipe = new NamedPipeServerStream(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                new Thread(Serve) { IsBackground = true }.Start(pipe);
            }
        }

        private void Serve(object o)
        {
            using (NamedPipeServerStream pipe = (NamedPipeServerStream)o)
            {
                try
                {
                    StreamReader reader = new StreamReader(pipe);
                    StreamWriter writer = new StreamWriter(pipe) { AutoFlush = true };
                    string[] request;
                    // ReadFields returns null at end of stream, when the caller closes its end;
                    // that ends the loop and disposes the pipe.
                    while ((request = ReadFields(reader)) != null)
                    {
                        WriteFields(writer, Answer(request));
                    }
                }
                catch (IOException)
                {
                    // the caller went away
                }
            }
        }

        private object[] Answer(string[] request)
        {
            try
            {
                // An unknown name gives null here, and the NullReferenceException on the next line
                // becomes an ERROR reply.
                MethodInfo method = typeof(IPump).GetMethod(request[0]);
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                int next = 1;
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Out parameters take no request field, so next advances only over
                    // in-arguments: for set_composition, fields 1 to 3 fill b, c and d.
                    if (!parameters[i].IsOut)
                        args[i] = Convert.ChangeType(request[next++], parameters[i].ParameterType, CultureInfo.InvariantCulture);
                }
                // DoNotWrapExceptions lets the pump's own exception reach the catch, so the caller
                // sees its message rather than that of a TargetInvocationException.
                object result = method.Invoke(_pump, BindingFlags.DoNotWrapExceptions, null, args, null);
                // Invoke writes the out values back into args, and they follow the result in
                // parameter order.
                return new[] { result }.Concat(args.Where((arg, i) => parameters[i].IsOut)).ToArray();
            }
            catch (Exception e)
            {
                return new object[] { "ERROR", e.Message };
            }
        }

        internal static void WriteFields(StreamWriter writer, IEnumerable<object> fields)
        {
            // Escaping turns tabs and line breaks inside a field into percent codes, which keeps
            // one message per line and one tab between fields.
            writer.WriteLine(string.Join("\t", fields.Select(f => Uri.EscapeDataString(Convert.ToString(f, CultureInfo.InvariantCulture)))));
        }

        internal static string[] ReadFields(StreamReader reader)
        {
            string line = reader.ReadLine();
            return line == null ? null : line.Split('\t').Select(Uri.UnescapeDataString).ToArray();
        }
    }
}
