/*
 * Talks Modbus TCP to a SCADA server through a Master client. It reads each group's holding
 * registers and raises RegisterDataReaded with the decoded power state and values. It writes back
 * the group's target, actual and error status, and toggles a heartbeat register. A
 * BackgroundWorker builds the Master and retries until that succeeds or is cancelled; any read,
 * write or heartbeat that finds the link down, or fails while it is down, restarts that worker if
 * it is idle. Each 16-bit register arrives big-endian and is rebuilt by swapping its two bytes,
 * and the v2 flag selects a six- or five-register layout.
 */
using Ralrorex.Core;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using NLog;

namespace Ralrorex.SCADA
{
    public class ScadaManager : IDisposable
    {
        /// <summary>
        /// Replaced by a new instance on every successful connect attempt; while it is still null,
        /// ReadRegister, WriteRegister and DoHeartbeat do nothing.
        /// </summary>
        private Master modbusMaster;
        /// <summary>
        /// Heartbeat value for the next write; it starts false, so the first write sends 0.
        /// </summary>
        private bool scadaHeartbeat = false;
        private BackgroundWorker bgWorker;
        private byte unit;
        private Logger logger = LogManager.GetCurrentClassLogger();
        private IPEndPoint ipEndPoint;
        /// <summary>
        /// Per group id, whether the group's current error has already been logged, so the error
        /// line appears once per change into error instead of on every write.
        /// </summary>
        private Dictionary<int, bool> lastErrorStateReported;
        /// <summary>
        /// DisconnectedCount that a confirmed-disconnected node must reach before WriteRegister
        /// sets its group's error status.
        /// </summary>
        private int errorDelay;
        public bool Connected
        {
            get
            {
                if (modbusMaster == null)
                {
                    return false;
                }
                else
                {
                    return modbusMaster.connected;
                }
            }
        }
        public event EventHandler<ScadaReadEventArgs> RegisterDataReaded;
        public event EventHandler ScadaConnectionEstablished;

        public ScadaManager(IPEndPoint iPEndPoint, string unit, int errorDelay)
        {
            this.errorDelay = errorDelay;
            this.ipEndPoint = iPEndPoint;
            if (ipEndPoint.Port == 0)
            {
                // 502 is the registered Modbus TCP port, used when the endpoint gives none.
                ipEndPoint.Port = 502;
            }
            // Convert.ToByte throws for text that is not a number from 0 to 255, so a bad unit id
            // fails construction.
            this.unit = Convert.ToByte(unit);
            bgWorker = new BackgroundWorker();
            bgWorker.WorkerSupportsCancellation = true;
            bgWorker.WorkerReportsProgress = false;
            bgWorker.DoWork += BgWorker_DoWork;
            bgWorker.RunWorkerCompleted += BgWorker_RunWorkerCompleted;
            // The connect loop starts at once, so the object exists before the link is up; calls
            // made before the first Master is built do nothing.
            bgWorker.RunWorkerAsync(new string[] { ipEndPoint.Address.ToString(), ipEndPoint.Port.ToString() });
            lastErrorStateReported = new Dictionary<int, bool>();
        }

        private void BgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Raised when the connect loop ends, whether it connected or was cancelled.
            ScadaConnectionEstablished?.Invoke(this, new EventArgs());
        }

        private void ModbusMaster_OnException(ushort id, byte unit, byte function, byte exception)
        {
            // Modbus exception code 2 is Illegal Data Address; it is logged together with the
            // port, and any other code is logged as a lost link.
            if (exception == 2)
            {
                logger.Error($"ScadaManager: Wrong communication port???; port={ipEndPoint.Port}");
            }
            else
            {
                logger.Error("ScadaManager: Communication link disconnected.");
            }
        }

        /// <summary>
        /// The id is the transaction id given to Master; ReadRegister and WriteRegister pass the
        /// group id there, so it maps back to the group.
        /// </summary>
        private void ModbusMaster_OnResponseData(ushort id, byte unit, byte function, byte[] data)
        {
            /// if it is the heartbeat response then there is nothing more to do
            if (function == 6)
            {
                logger.Debug($"ScadaManager.OnResponseData: id={id}; heartbeatresponse;");
                return;
            }
            /// if it is the write response then let's go
            if (function == 16)
            {
                logger.Debug($"ScadaManager.OnResponseData: id={id}; writerresponse;");
                return;
            }

            /// otherwise process the data from SCADA server

            int targetValue;
            int actualValue;
            int powerDelay = 0;
            try
            {
                // On a little-endian machine, bytes {lo, hi, 0, 0} read as an Int32 give
                // hi*256+lo; for example data[0]=0x01 and data[1]=0x2C give 300. The v2 layout is
                // tried first: register 0 is status1, 1 target, 2 status2, 4 actual and 5 power
                // delay, which needs 12 bytes.
                int status1 = BitConverter.ToInt32(new byte[]{data[1], data[0], 0x0, 0x0}, 0);
                int status2 = BitConverter.ToInt32(new byte[]{data[5], data[4], 0x0, 0x0}, 0);
                targetValue = BitConverter.ToInt32(new byte[]{data[3], data[2], 0x0, 0x0}, 0);
                actualValue = BitConverter.ToInt32(new byte[]{data[9], data[8], 0x0, 0x0}, 0);
                powerDelay = BitConverter.ToInt32(new byte[]{data[11], data[10], 0x0, 0x0}, 0);
                // A status above 1 means powered on and passes status2 along; otherwise the low
                // byte of register 0 is clamped to 0 or 1 and cast to PowerState.
                if (status1 > 1)
                {
                    RegisterDataReaded?.Invoke(null, new ScadaReadEventArgs(Convert.ToInt32(id), PowerState.ON, targetValue, actualValue, status2));
                }
                else
                {
                    RegisterDataReaded?.Invoke(null, new ScadaReadEventArgs(Convert.ToInt32(id), (PowerState)Math.Max(Math.Min(Convert.ToInt32(data[1]), 1), 0), targetValue, actualValue));
                }
            }
            catch
            {
                // Reached when the data is too short for the v2 layout, such as a 10-byte
                // five-register reply; register 3 is then the actual value and register 4 the
                // power delay.
                targetValue = BitConverter.ToInt32(new byte[]{data[3], data[2], 0x0, 0x0}, 0);
                actualValue = BitConverter.ToInt32(new byte[]{data[7], data[6], 0x0, 0x0}, 0);
                powerDelay = BitConverter.ToInt32(new byte[]{data[9], data[8], 0x0, 0x0}, 0);
                RegisterDataReaded?.Invoke(null, new ScadaReadEventArgs(Convert.ToInt32(id), (PowerState)Math.Max(Math.Min(Convert.ToInt32(data[1]), 1), 0), targetValue, actualValue));
            }
        }

        private void BgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread; cancellation is checked only after each attempt, so
            // Cancel cannot stop an attempt that is in progress.
            bool connectionEstablished = false;
            do
            {
                try
                {
                    string[] args = (string[]) e.Argument;
                    // The loop counts as connected once this constructor and the handler wiring
                    // complete without throwing.
                    modbusMaster = new Master(args[0], ushort.Parse(args[1]));
                    modbusMaster.OnResponseData += new Master.ResponseData(ModbusMaster_OnResponseData);
                    modbusMaster.OnException += new Master.ExceptionData(ModbusMaster_OnException);
                    connectionEstablished = true;
                }
                catch(Exception ex)
                {
                    logger.Error("ScadaManager.Connection: " + ex.Message);
                    connectionEstablished = false;
                    // A server that is down refuses at once: wait before the next attempt.
                    System.Threading.Thread.Sleep(1000);
                }
            }
            while (!connectionEstablished && !bgWorker.CancellationPending);
        }

        public void ReadRegister(Group group, bool v2)
        {
            // A negative ScadaAddress makes the call do nothing for that group.
            if (modbusMaster != null && group.ScadaAddress >= 0)
            {
                if (modbusMaster.connected)
                {
                    try
                    {
                        byte[] msg = new byte[5];
                        // The group id doubles as the Modbus transaction id; 6 registers are read
                        // for v2 and 5 otherwise, and Master fills msg through the ref.
                        modbusMaster.ReadHoldingRegister(Convert.ToUInt16(group.Id), unit, Convert.ToUInt16(group.ScadaAddress), Convert.ToUInt16(v2 ? 6 : 5), ref msg);
                        if (msg != null)
                        {
                            int targetValue, actualValue;
                            int powerDelay = 0;
                            // Same two layouts as ModbusMaster_OnResponseData, but here v2 chooses
                            // the layout rather than the data length.
                            if (v2)
                            {
                                int status1 = BitConverter.ToInt32(new byte[] { msg[1], msg[0], 0x0, 0x0 }, 0);
                                int status2 = BitConverter.ToInt32(new byte[] { msg[5], msg[4], 0x0, 0x0 }, 0);
                                targetValue = BitConverter.ToInt32(new byte[] { msg[3], msg[2], 0x0, 0x0 }, 0);
                                actualValue = BitConverter.ToInt32(new byte[] { msg[9], msg[8], 0x0, 0x0 }, 0);
                                powerDelay = BitConverter.ToInt32(new byte[] { msg[11], msg[10], 0x0, 0x0 }, 0);
                                if (status1 > 1)
                                {
                                    RegisterDataReaded?.Invoke(null, new ScadaReadEventArgs(group.Id, PowerState.ON, targetValue, actualValue, status2));
                                }
                                else
                                {
                                    RegisterDataReaded?.Invoke(null, new ScadaReadEventArgs(group.Id, (PowerState)Math.Max(Math.Min(Convert.ToInt32(msg[1]), 1), 0), targetValue, actualValue));
                                }
                            }
                            else
                            {
                                targetValue = BitConverter.ToInt32(new byte[] { msg[3], msg[2], 0x0, 0x0 }, 0);
                                actualValue = BitConverter.ToInt32(new byte[] { msg[7], msg[6], 0x0, 0x0 }, 0);
                                powerDelay = BitConverter.ToInt32(new byte[] { msg[9], msg[8], 0x0, 0x0 }, 0);
                                RegisterDataReaded?.Invoke(null, new ScadaReadEventArgs(group.Id, (PowerState)Math.Max(Math.Min(Convert.ToInt32(msg[1]), 1), 0), targetValue, actualValue));
                            }

                            // A positive power delay from SCADA is answered at once by writing the
                            // group's current values.
                            if (powerDelay > 0)
                            {
                                WriteRegister(group, v2);
                            }
                        }
                    }
                    catch
                    {
                        // Reconnect only if the worker is idle, because RunWorkerAsync throws on a
                        // busy worker, and only if the link has dropped; other failures are
                        // swallowed.
                        if (!bgWorker.IsBusy)
                        {
                            if (!modbusMaster.connected)
                            {
                                bgWorker.RunWorkerAsync(new string[] { ipEndPoint.Address.ToString(), ipEndPoint.Port.ToString() });
                            }
                        }
                    }
                }
                else
                {
                    // Link down: start a new connect loop unless one is already running.
                    if (!bgWorker.IsBusy)
                    {
                        bgWorker.RunWorkerAsync(new string[] {ipEndPoint.Address.ToString(), ipEndPoint.Port.ToString()});
                    }
                }
            }
        }

        public void DoHeartbeat(int address)
        {
            if (modbusMaster != null)
            {
                if (modbusMaster.connected)
                {
                    try
                    {
                        byte[] msg;
                        // Alternates 0 and 1 on successive writes so SCADA can see the value
                        // change; msg holds one big-endian register.
                        if (scadaHeartbeat)
                        {
                            msg = new byte[] { 0, 1 };
                        }
                        else
                        {
                            msg = new byte[] { 0, 0 };
                        }
                        modbusMaster.WriteSingleRegister(Convert.ToUInt16(0), unit, Convert.ToUInt16(address), msg);
                        // Toggled only after the write call returns, so a failed write sends the
                        // same value again next time.
                        scadaHeartbeat = !scadaHeartbeat;
                    }
                    catch
                    {
                        if (!bgWorker.IsBusy)
                        {
                            if (!modbusMaster.connected)
                            {
                                bgWorker.RunWorkerAsync(new string[] { ipEndPoint.Address.ToString(), ipEndPoint.Port.ToString() });
                            }
                        }
                    }
                }
                else
                {
                    if(!bgWorker.IsBusy)
                    {
                        bgWorker.RunWorkerAsync(new string[] { ipEndPoint.Address.ToString(), ipEndPoint.Port.ToString() });
                    }
                }
            }
        }

        public void WriteRegister(Group group, bool v2)
        {
            if (modbusMaster != null && group.ScadaAddress >= 0)
            {
                if(modbusMaster.connected)
                {
                    try
                    {
                        // A group's first write starts it in the not-yet-logged state.
                        if (!lastErrorStateReported.ContainsKey(group.Id))
                        {
                            lastErrorStateReported.Add(group.Id, false);
                        }

                        // Convert.ToUInt16 throws for values below 0 or above 65535, which lands
                        // in the catch below and skips the write.
                        byte[] actualValue = BitConverter.GetBytes(Convert.ToUInt16(group.ActualAutoValue));
                        byte[] targetValue = BitConverter.GetBytes(Convert.ToUInt16(group.GetRegulatedValue()));
                        byte[] errorStatus = new byte[2];

                        bool anyError = false;
                        /// no error is reported between 2:00 and 2:01
                        if (!(System.DateTime.Now.TimeOfDay > new TimeSpan(2, 0, 0) && System.DateTime.Now.TimeOfDay < new TimeSpan(2, 1, 0)))
                        {
                            /// report an error if a node is confirmed disconnected for at least errorDelay
                            if (group.Nodes.Exists(x => x.DisconnectionConfirmed && x.DisconnectedCount >= errorDelay))
                            {
                                // Logs only on the change into error; later writes while the error
                                // lasts stay silent.
                                if (!lastErrorStateReported[group.Id])
                                {
                                    lastErrorStateReported[group.Id] = true;
                                    logger.Error($"Group '{group.Name}' reported error to SCADA");
                                }
                                anyError = true;
                                errorStatus = new byte[] { 0x0, 0x1 };
                            }
                        }
                        // Clearing the flag here re-arms logging for the next error, including
                        // after the quiet window from 2:00 to 2:01.
                        if (!anyError)
                        {
                            lastErrorStateReported[group.Id] = false;
                        }

                        // Three big-endian registers holding target, actual and error status, each
                        // with its bytes swapped from the little-endian output of GetBytes.
                        byte[] msg = {targetValue[1], targetValue[0], actualValue[1], actualValue[0], errorStatus[0], errorStatus[1]};

                        int address;
                        // The write block sits past the read block's leading registers: for
                        // example, ScadaAddress 100 writes registers 103 to 105 for v2 and 102 to
                        // 104 otherwise.
                        if (v2)
                        {
                            address = group.ScadaAddress + 3;
                        }
                        else
                        {
                            address = group.ScadaAddress + 2;
                        }

                        modbusMaster.WriteMultipleRegister(Convert.ToUInt16(group.Id), unit, Convert.ToUInt16(address), msg);
                    }
                    catch
                    {
                        if (!bgWorker.IsBusy)
                        {
                            if (!modbusMaster.connected)
                            {
                                bgWorker.RunWorkerAsync(new string[] { ipEndPoint.Address.ToString(), ipEndPoint.Port.ToString() });
                            }
                        }
                    }
                }
                else
                {
                    if(!bgWorker.IsBusy)
                    {
                        bgWorker.RunWorkerAsync(new string[] { ipEndPoint.Address.ToString(), ipEndPoint.Port.ToString() });
                    }
                }
            }
        }

        /// <summary>
        /// Only requests cancellation; the worker stops once its current connect attempt ends,
        /// whether it failed or succeeded.
        /// </summary>
        public void Cancel()
        {
            if (bgWorker != null)
            {
                if (bgWorker.IsBusy)
                {
                    bgWorker.CancelAsync();
                }
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Reachable only through the IDisposable interface, and it does the same as Cancel.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (bgWorker != null)
            {
                if (bgWorker.IsBusy)
                {
                    bgWorker.CancelAsync();
                }
            }
        }
        #endregion
    }
}
