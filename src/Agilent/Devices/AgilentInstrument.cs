/*
 * Keeps one shared Instrument per port string, so callers asking for the same port get the same
 * object. GetInstrument looks the port up under a lock on the dictionary, drops and disconnects
 * the cached entry when a reconnect is forced, and creates, connects and caches a new instrument
 * when none remains.
 */
using System.Collections.Generic;
using System.IO.Ports;

using Agilent.Licop;

namespace Qualevex.Agilent.Devices
{
    public static class AgilentInstrument
    {
        private static IDictionary<string, Instrument> _port2Instrument = new Dictionary<string, Instrument>();

        public static Instrument GetInstrument(string port, bool forceReconnect)
        {
            Instrument instrument;
            lock (_port2Instrument)
            {
                instrument = _port2Instrument.ContainsKey(port) ? _port2Instrument[port] : null;

                if (forceReconnect && instrument != null)
                {
                    _port2Instrument.Remove(port);
                        if (instrument.IsConnected) {
                            try {
                                instrument.Disconnect();
                            } catch {
                                // not important, going to try to create another connection anyway
                            }
                        }
                    instrument = null;
                }

                if (instrument == null)
                {
                    instrument = new Instrument();
                    // The connection result is ignored and the instrument is cached either way;
                    // callers can check IsConnected and connect again later.
                    instrument.TryConnect(port, 10000);
                    _port2Instrument[port] = instrument;
                }

                return instrument;
            }
        }
    }
} 
