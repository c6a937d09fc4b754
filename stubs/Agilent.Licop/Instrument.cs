// Stand-in for Agilent's LICOP library, which no registry serves: only the members that the
// program calls, written from those callers. Its modules talk to stand-in pumps (Pump.cs).
using System;
using System.Collections.Generic;

namespace Agilent.Licop
{
    public enum ReadMode
    {
        Asynchronous, Event
    }

    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(string asciiData)
        {
            AsciiData = asciiData;
        }

        public string AsciiData { get; private set; }
    }

    /// <summary>
    /// An instrument at an address, keeping one stand-in pump per module identifier, so that a
    /// module created again talks to the same pump.
    /// </summary>
    public class Instrument
    {
        private Dictionary<string, Pump> _pumps = new Dictionary<string, Pump>();

        public bool IsConnected { get; private set; }

        /// <summary>
        /// The stand-in instrument answers at any address.
        /// </summary>
        public bool TryConnect(string address, int timeout)
        {
            IsConnected = true;
            return true;
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        public Module CreateModule(string id)
        {
            lock (_pumps)
            {
                if (!IsConnected)
                    throw new Exception("Instrument is not connected");
                if (!_pumps.ContainsKey(id))
                    _pumps[id] = Pump.FromIdentifier(id) ?? throw new Exception("No module answers to " + id);
                return new Module(this, id, _pumps[id]);
            }
        }

        public bool TryCreateModule(string id, ref Module m)
        {
            try
            {
                m = CreateModule(id);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public class Module
    {
        internal Module(Instrument instrument, string identifier, Pump pump)
        {
            Instrument = instrument;
            Identifier = identifier;
            Pump = pump;
        }

        internal Instrument Instrument { get; private set; }
        internal Pump Pump { get; private set; }

        public string Identifier { get; private set; }

        public string Serial
        {
            get { return Identifier.Substring(Identifier.IndexOf(':') + 1); }
        }

        /// <summary>
        /// "IN" carries instructions and their replies; "EV" raises the pump's events.
        /// </summary>
        public Channel CreateChannel(string name)
        {
            Channel channel = new Channel(this);
            if (name == "EV")
                Pump.EventSent += channel.Raise;
            return channel;
        }
    }

    public class Channel
    {
        private Module _module;
        private string _reply;

        internal Channel(Module module)
        {
            _module = module;
        }

        public event EventHandler<DataEventArgs> DataReceived;

        public bool TryOpen(ReadMode mode)
        {
            return true;
        }

        public void Write(string data, int timeout)
        {
            if (!_module.Instrument.IsConnected)
                throw new Exception("Instrument is not connected");
            _reply = _module.Pump.Answer(data);
        }

        /// <summary>
        /// Gives the reply to the last write.
        /// </summary>
        public void Read(ref string data, int timeout)
        {
            data = _reply;
        }

        internal void Raise(string data)
        {
            EventHandler<DataEventArgs> handler = DataReceived;
            if (handler != null)
                handler(this, new DataEventArgs(data));
        }
    }
}
