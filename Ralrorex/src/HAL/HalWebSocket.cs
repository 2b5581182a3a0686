using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Ralrorex.Core;

namespace Ralrorex.HAL
{
   
    public class HalWebSocket
    {
        Logger logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// BACKUP gateway node database
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public async Task<byte[]> ReqBackupGatewayData(Gateway gateway, int port, int timeout)
        {
            var results = new List<byte>();
            int chunksRemainig = 0;
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");
            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexBackupGatewayData",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x00,
                PCMD = 0x0B,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[] { 0x00 }
            };
            try
            {
                do
                {
                    var strRes = await SendPacket(url, req.ToJson(), timeout);
                    // SendPacket throws when the connection cannot be opened in time. Send and
                    // receive errors are logged there and yield an empty reply instead of an
                    // exception.
                    gateway.Connected = true;
                    var res = VeltaVoRawResponse.FromJson(strRes);
                    // Each backup response must be exactly 49 bytes. Its last byte is read as the
                    // number of chunks still to fetch, so the loop ends when the gateway reports 0
                    // or when a response has any other length.
                    if (res.PDATA.Length == 49)
                    {
                        chunksRemainig = Convert.ToInt32(res.PDATA.Last());
                        // The whole 49-byte response is appended, trailing counter byte included.
                        // ReqRestoreGatewayData later splits the stored backup back into 49-byte
                        // pieces and sends each one unchanged. Three chunks give a 147-byte
                        // result.
                        results.AddRange(res.PDATA);
                        // PDATA[0] is the chunk index for the next request, so requests go out as
                        // 0, 1, 2 and so on. As a byte it wraps from 255 back to 0.
                        req.PDATA[0]++;
                    }
                    else
                    {
                        logger.Error($"Gateway data backup packet response wrong length: {res.PDATA.Length}");
                        chunksRemainig = 0;
                        //backup error
                    }
                }
                while (chunksRemainig > 0);
                return results.ToArray();
            }
            catch
            {
                gateway.Connected = false;
                return results.ToArray();
            }
        }

        /// <summary>
        /// BACKUP TrModule settings 
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public async Task<byte[]> ReqBackupGatewayTrModule(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexBackupGatewayTrModule",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x02,
                PCMD = 0x02,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[0]
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout); 
            var response = VeltaVoRawResponse.FromJson(strRes);
            if (response == null) 
            {
                logger.Error($"Gateway TrModule backup response has error: null response");
                return null;
            }
            if (response.ERR != 0)
            {
                logger.Error($"Gateway TrModule backup response has error: response: {response.ToJson()}");
                return null;
            }
            // The checks run in order: null response, then ERR, then a length of exactly 34 bytes.
            // Every failure returns null.
            if (response.PDATA.Length == 34)
            {
                return (response.PDATA);
            }
            else
            {
                logger.Error($"Gateway TrModule backup packet response wrong length: {response.PDATA.Length}");
                //backup error
                return null;
            }
        }



        /// <summary>
        /// RESTORE TrModule settings 
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public async Task<bool> ReqRestoreGatewayTrModule(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexRestoreGatewayTrModule",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x02,
                PCMD = 0x0F,                   // datové PCMD!!!
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = gateway.TrModuleBackup.Take(33).ToArray()
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
            // Any ERR above 0 gives false. A failed connection surfaces as
            // GatewayConnectionException from SendPacket instead.
            if (res.ERR > 0) return false;
            return true;   
        }



        /// <summary>
        /// RESTORE gateway node database
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public async Task<bool> ReqRestoreGatewayData(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexRestoreGatewayData",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x00,
                PCMD = 0x0C,
                HWPID = new byte[] { 0xFF, 0xFF },
            };
            // Split yields Length / 49 whole chunks in order, so a 147-byte backup gives three
            // requests.
            var pdataList = Split(gateway.DataBackup, 49).ToList();
            Boolean isError = false;
            for(int i = 0; i < pdataList.Count; i++)
            {
                req.PDATA = pdataList[i];
                var strRes = await SendPacket(url, req.ToJson(), timeout);
                var res = VeltaVoRawResponse.FromJson(strRes);
                // The first response with ERR above 0 stops the restore. Chunks sent before it are
                // neither resent nor undone here.
                if (res.ERR > 0) 
                {
                    isError = true;
                    break;
                }
            }

            return !isError;
        }



        /// <summary>
        /// SET TrModule password to default value 0000000000000000
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public async Task<bool> ReqSetPasswordTrModule(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexSetPasswordTrModule",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x02,
                PCMD = 0x06,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[] { 0x00, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30 }

            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
            if (res.ERR > 0) return false;
            return true;
        }



        /// <summary>
        /// SET TrModule user key to default value 0000000000000000
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public async Task<bool> ReqSetUserKeyTrModule(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexSetPasswordTrModule",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x02,
                PCMD = 0x06,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[] { 0x01, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30 }

            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
            if (res.ERR > 0) return false;
            return true;
        }





        public async Task<bool> ReqRestartGateway(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexRestartGateway",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x02,
                PCMD = 0x08,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[0]
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
            if (res.ERR > 0) return false;
            return true;
        }

        /// <summary>
        /// Returns array.Length / size chunks of exactly size bytes each. A remainder shorter than
        /// size is not returned, so 100 bytes with size 49 give two chunks.
        /// </summary>
        IEnumerable<byte[]> Split(byte[] array, int size)
        {
            for (var i = 0; i < array.Length / size; i++)
            {
                yield return array.Skip(i * size).Take(size).ToArray();
            }
        }

        /// <summary>
        /// Load gateway (NOT local) bonded nodes
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public async Task<byte[]> ReqLoadBondedNodes(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexLoadBondedNodes",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x00,
                PCMD = 0x02,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[0]
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
            // The response must be exactly 32 bytes; any other length is logged and gives null. A
            // failed connection propagates from SendPacket.
            if (res.PDATA.Length == 32)
            {
                return (res.PDATA);
            }
            else
            {
                logger.Error($"Gateway Load bonded nodes response wrong length: {res.PDATA.Length}");
                return null;
            }
        }

        public async Task<VeltaVoRawResponse> ReqLuxmeter(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexGetLuxmetersLuxFRC",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x0D,
                PCMD = 0x00,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[] { 0xC0, 0x00, 0x00 }
            };
            try
            {
                var strRes = await SendPacket(url, req.ToJson(), timeout);
                // The gateway is marked connected once SendPacket returns. Any exception,
                // including one from parsing, marks it disconnected and returns null.
                gateway.Connected = true;
                var res = VeltaVoRawResponse.FromJson(strRes);
                return res;
            }
            catch
            {
                gateway.Connected = false;
                return null;
            }
        }



        public async Task<VeltaVoRawResponse> ReqPushButton(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var dataPDATA = new byte[13];
            dataPDATA[0] = 0xC2; // DACK
            dataPDATA[1] = 0x00;
            
            foreach(var n in gateway.Nodes)
            {
                // Bytes 2 to 12 hold one flag per node at index Number + 2, so node 3 sets byte 5.
                // A Number outside 0 to 10 throws IndexOutOfRangeException. This loop runs before
                // the try, so that exception leaves the method without changing gateway.Connected.
                dataPDATA[n.Number + 2] = Convert.ToByte(n.SendACK);
            }

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexGetPushButtonStateFRC",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x0D,
                PCMD = 0x00,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = dataPDATA
            };
            try
            {
                var strRes = await SendPacket(url, req.ToJson(), timeout);
                gateway.Connected = true;
                var res = VeltaVoRawResponse.FromJson(strRes);

                return res;
            }
            catch(Exception e)
            {
                logger.Error("HalWebSocket.ReqPushButton(): " + e.Message);
                gateway.Connected = false;  
                return null;
            }
        }



        public async Task<VeltaVoRawResponse> ReqPowerSwitchesSetState(Gateway gateway, int port, int timeout, BitArray bitmap)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var dataPDATA = new byte[30];
            dataPDATA[0] = 0x41; // SETON
            dataPDATA[1] = 0x00;
            // BitArray.CopyTo packs eight bits per byte, with bit 0 in the least significant bit
            // of PDATA[2]. Bit 9 therefore sets 0x02 in PDATA[3]. A bitmap longer than 224 bits
            // does not fit the 28 remaining bytes, and CopyTo throws ArgumentException.
            bitmap.CopyTo(dataPDATA, 2);

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexSetPowerSwitchesStateFRC",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x0D,
                PCMD = 0x00,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = dataPDATA
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
            return res;
        }



        public async Task<VeltaVoRawResponse> ReqPowerSwitchesGetState(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var dataPDATA = new byte[3];
            dataPDATA[0] = 0x40;
            dataPDATA[1] = 0x00;
            dataPDATA[2] = 0x00;

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexGetPowerSwitchesStateFRC",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x0D,
                PCMD = 0x00,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = dataPDATA
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
 
            return res;
        }



        public async Task<List<VeltaVoRawResponse>> ReqDaliBridgesSetState(Gateway gateway, int port, int timeout, Dictionary<int, BitArray> bitmaps)
        {
            var responses = new List<VeltaVoRawResponse>();
            foreach (var bitmap in bitmaps)
            {
                // Groups are sent one after another, each awaited before the next. Responses come
                // back in dictionary enumeration order, one per entry, and an empty dictionary
                // sends nothing and returns an empty list.
                responses.Add(await ReqDaliBridgesSetState(gateway, port, timeout, bitmap.Value, bitmap.Key)); 
            }
            return responses;
        }





        /// <summary>
        /// Obsluhuje skupinovou ovladatelnost DALI Bridges
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <param name="timeout"></param>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        private async Task<VeltaVoRawResponse> ReqDaliBridgesSetState(Gateway gateway, int port, int timeout, BitArray bitmap, int group)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var dataPDATA = new byte[30];
            dataPDATA[0] = 0x45; // SETON
            // Convert.ToByte throws OverflowException for a group outside 0 to 255. Such an entry
            // stops the loop in the public overload, and no later group is sent.
            dataPDATA[1] = Convert.ToByte(group);
            bitmap.CopyTo(dataPDATA, 2);

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexSetDaliBridgesStateFRC",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x0D,
                PCMD = 0x00,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = dataPDATA
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);

            var res = VeltaVoRawResponse.FromJson(strRes);
            return res;
        }





        public async Task<VeltaVoRawResponse> ReqDaliBridgesGetState(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var dataPDATA = new byte[3];
            dataPDATA[0] = 0x44;
            dataPDATA[1] = 0x00; // statická adresa gateway
            dataPDATA[2] = 0x00; // reserved pro nadřazené systémy

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexGetDaliBridgesStateFRC",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x0D,
                PCMD = 0x00,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = dataPDATA
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
            return res;
        }

        /// <summary>
        /// Čte HWPID node
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <param name="timeout"></param>
        /// <param name="nodeNumber"></param>
        /// <returns></returns>
        public async Task<byte[]> ReqNodeHWPID(Gateway gateway, int port, int timeout, int nodeNumber)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var reqREAD_CONFIG_BYTE_1 = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexGetNodeHWPID",
                NADR = new byte[] { BitConverter.GetBytes(nodeNumber)[0], 0x00 },
                PNUM = 0x01,
                PCMD = 0x3f,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[0]
            };

            var strRes = await SendPacket(url, reqREAD_CONFIG_BYTE_1.ToJson(), timeout);

            var res = VeltaVoRawResponse.FromJson(strRes);
            if (res != null)
            {
                // Returns the HWPID field of the response, not PDATA. The result is null only when
                // FromJson returns null.
                return res.HWPID;
            }
            else
            {
                return null;
            }
            

        }


        public async Task<VeltaVoRawResponse> ReqDaliBridgeSetON(Gateway gateway, int port, int timeout, Node node)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var dataPDATA = new byte[35];
            dataPDATA[0x0] = 0xE0;
            dataPDATA[0x1F] = 0x4A;
            dataPDATA[0x20] = 0xFE;
            // The level byte is round(84.33333587646484 × log10(10 × Value) + 1). Value 1 gives
            // 85, 10 gives 170 and 100 gives 254. Results above 255 keep only their low byte, so
            // Value 105 gives 256, which is sent as 0. Value 0 gives log10(0), which is negative
            // infinity, and a negative Value gives NaN; both make Convert.ToInt32 throw
            // OverflowException.
            dataPDATA[0x21] = BitConverter.GetBytes(Convert.ToInt32(Math.Round((float)84.33333587646484 * Math.Log10(10 * (float)node.Value) + 1)))[0];
            dataPDATA[0x22] = 0x00;
            // The 30-byte BitArray holds 240 bits, one per node number. A Number outside 0 to 239
            // throws ArgumentOutOfRangeException.
            BitArray tmpBitArray = new BitArray(new byte[30]);
            tmpBitArray[node.Number] = true;
            // CopyTo fills PDATA[1] through PDATA[30] (0x1E), so the bytes set at 0x1F and after
            // are not overwritten whatever the order of these statements.
            tmpBitArray.CopyTo(dataPDATA, 1);

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexReqDaliBridgeSetON",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x0D,
                PCMD = 0x02,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = dataPDATA
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
            return res;
        }


        /// <summary>
        /// Uses the same 35-byte layout and node bitmap as the single-node ON request, except that
        /// the level byte at 0x21 is fixed at 0.
        /// </summary>
        public async Task<VeltaVoRawResponse> ReqDaliBridgeSetOFF(Gateway gateway, int port, int timeout, Node node)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var dataPDATA = new byte[35];
            dataPDATA[0x0] = 0xE0;
            dataPDATA[0x1F] = 0x4A;
            dataPDATA[0x20] = 0xFE;
            dataPDATA[0x21] = 0x00; //  dimm intensity
            dataPDATA[0x22] = 0x00; //  = +0 fade onehundreds, tens and ones

            BitArray tmpBitArray = new BitArray(new byte[30]);
            tmpBitArray[node.Number] = true;
            tmpBitArray.CopyTo(dataPDATA, 1);

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexReqDaliBridgeSetOFF",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x0D,
                PCMD = 0x02,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = dataPDATA
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
            return res;
        }



        public async Task<List<VeltaVoRawResponse>> ReqDaliBridgesSetFadeTime(Gateway gateway, int port, int timeout, Dictionary<int, BitArray> bitmaps)
        {
            var responses = new List<VeltaVoRawResponse>();
            foreach (var bitmap in bitmaps)
            {
                responses.Add(await ReqDaliBridgesSetFadeTime(gateway, port, timeout, bitmap.Value, bitmap.Key));
            }
            return responses;
        }

        /// <summary>
        /// Obsluhuje skupinovou ovladatelnost DALI Bridges
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <param name="timeout"></param>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        private async Task<VeltaVoRawResponse> ReqDaliBridgesSetFadeTime(Gateway gateway, int port, int timeout, BitArray bitmap, int group)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var dataPDATA = new byte[30];
            dataPDATA[0] = 0x46; // FADETIME
            dataPDATA[1] = Convert.ToByte(group);
            // The layout matches ReqDaliBridgesSetState: group in PDATA[1] and the bitmap packed
            // from PDATA[2], so the same 224-bit and 0 to 255 limits apply.
            bitmap.CopyTo(dataPDATA, 2);

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexSetDaliBridgesFadeTimeFRC",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x0D,
                PCMD = 0x00,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = dataPDATA
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);

            var res = VeltaVoRawResponse.FromJson(strRes);
            return res;
        }




        public async Task<VeltaVoRawResponse> ReqDaliBridgeSetON(Gateway gateway, int port, int timeout, Group group)
        {
            VeltaVoRawResponse res = null;
            // Sends one request per bitmap from GetDaliBitmap(group), and each bitmap must fit the
            // 30 bytes from PDATA[1] or CopyTo throws. Only the last response is returned, and
            // null when GetDaliBitmap yields nothing.
            foreach (var bitmapDali in gateway.GetDaliBitmap(group))
            {
                var url = new Uri($"ws://{gateway.IPAddress}:{port}");

                var dataPDATA = new byte[35];
                dataPDATA[0x0] = 0xE0;
                dataPDATA[0x1F] = 0x4A;
                dataPDATA[0x20] = 0xFE;
                // Uses the same level formula as the single-node overload, applied to group.Value,
                // with the same results for 0 and for 105 and above.
                dataPDATA[0x21] = BitConverter.GetBytes(Convert.ToInt32(Math.Round((float)84.33333587646484 * Math.Log10(10 * (float)group.Value) + 1)))[0];
                dataPDATA[0x22] = 0x00;
                bitmapDali.CopyTo(dataPDATA, 1);

                var req = new VeltaVoRawRequest()
                {
                    Timeout = timeout,
                    MsgId = "RalrorexReqDaliBridgeSetON",
                    NADR = new byte[] { 0, 0 },
                    PNUM = 0x0D,
                    PCMD = 0x02,
                    HWPID = new byte[] { 0xFF, 0xFF },
                    PDATA = dataPDATA
                };
                var strRes = await SendPacket(url, req.ToJson(), timeout);
                res = VeltaVoRawResponse.FromJson(strRes);
            }
            return res;
        }


        public async Task<VeltaVoRawResponse> ReqDaliBridgeSetOFF(Gateway gateway, int port, int timeout, Group group)
        {
            VeltaVoRawResponse res = null;
            foreach (var bitmapDali in gateway.GetDaliBitmap(group))
            {
                var url = new Uri($"ws://{gateway.IPAddress}:{port}");

                var dataPDATA = new byte[35];
                dataPDATA[0x0] = 0xE0;
                dataPDATA[0x1F] = 0x4A;
                dataPDATA[0x20] = 0xFE;
                dataPDATA[0x21] = 0x00; //  dimm intensity
                dataPDATA[0x22] = 0x00; //  = +0 fade onehundreds, tens and ones

                bitmapDali.CopyTo(dataPDATA, 1);

                var req = new VeltaVoRawRequest()
                {
                    Timeout = timeout,
                    MsgId = "RalrorexReqDaliBridgeSetOFF",
                    NADR = new byte[] { 0, 0 },
                    PNUM = 0x0D,
                    PCMD = 0x02,
                    HWPID = new byte[] { 0xFF, 0xFF },
                    PDATA = dataPDATA
                };
                var strRes = await SendPacket(url, req.ToJson(), timeout);
                res = VeltaVoRawResponse.FromJson(strRes);
            }
            return res;
        }


        public async Task<VeltaVoRawResponse> ReqDaliBridgeSetON(Gateway gateway, int port, int timeout, List<Node> listOfNodes)
        {
            VeltaVoRawResponse res = null;

            // Nodes are batched by equal Value from 0 to 109, with one pass for each value that
            // has at least one node, so each batch gets its own level byte. Nodes with any other
            // Value are never sent. Only the last response is returned, and null when no batch was
            // sent.
            for (int value = 0; value < 110; value++)
            {
                var tmpList = listOfNodes.FindAll(n => n.Value == value);
                if(tmpList.Count > 0) 
                {
                    foreach (var bitmapDali in gateway.GetDaliBitmap(tmpList)) 
                    {
                        var url = new Uri($"ws://{gateway.IPAddress}:{port}");

                        var dataPDATA = new byte[35];
                        dataPDATA[0x0] = 0xE0;
                        dataPDATA[0x1F] = 0x4A;
                        dataPDATA[0x20] = 0xFE;
                        // Value 0 is the first pass and is sent as level 0. Values
                        // 105 to 109 give 256 or 257, which are sent as their low byte, 0 or 1.
                        dataPDATA[0x21] = value == 0 ? (byte)0 : BitConverter.GetBytes(Convert.ToInt32(Math.Round((float)84.33333587646484 * Math.Log10(10 * (float)value) + 1)))[0];
                        dataPDATA[0x22] = 0x00;
                        bitmapDali.CopyTo(dataPDATA, 1);

                        var req = new VeltaVoRawRequest()
                        {
                            Timeout = timeout,
                            MsgId = "RalrorexReqDaliBridgeSetON",
                            NADR = new byte[] { 0, 0 },
                            PNUM = 0x0D,
                            PCMD = 0x02,
                            HWPID = new byte[] { 0xFF, 0xFF },
                            PDATA = dataPDATA
                        };
                        logger.Debug($"ReqDaliBridgeSetON(ListOfNodes): Value={value}, {tmpList.Count} nodes");
                        var strRes = await SendPacket(url, req.ToJson(), timeout);
                        res = VeltaVoRawResponse.FromJson(strRes);
                    }
                }
            }
            return res;
        }


        public async Task<VeltaVoRawResponse> ReqDaliBridgeSetOFF(Gateway gateway, int port, int timeout, List<Node> listOfNodes)
        {
            VeltaVoRawResponse res = null;
            // All nodes share one pass, because the off request uses a fixed level byte.
            foreach (var bitmapDali in gateway.GetDaliBitmap(listOfNodes))
            {
                var url = new Uri($"ws://{gateway.IPAddress}:{port}");

                var dataPDATA = new byte[35];
                dataPDATA[0x0] = 0xE0;
                dataPDATA[0x1F] = 0x4A;
                dataPDATA[0x20] = 0xFE;
                dataPDATA[0x21] = 0x00; //  dimm intensity
                dataPDATA[0x22] = 0x00; //  = +0 fade onehundreds, tens and ones

                bitmapDali.CopyTo(dataPDATA, 1);

                var req = new VeltaVoRawRequest()
                {
                    Timeout = timeout,
                    MsgId = "RalrorexReqDaliBridgeSetOFF",
                    NADR = new byte[] { 0, 0 },
                    PNUM = 0x0D,
                    PCMD = 0x02,
                    HWPID = new byte[] { 0xFF, 0xFF },
                    PDATA = dataPDATA
                };
                var strRes = await SendPacket(url, req.ToJson(), timeout);
                res = VeltaVoRawResponse.FromJson(strRes);
            }
            return res;
        }


        /// <summary>
        /// Unbond node including Node and Coordinator side
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <param name="timeout"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        public async Task<Boolean> ReqUnbondNode(Gateway gateway, int port, int timeout, Node node)
        {
            Boolean isOk = false;

            // Both steps always run, node side first. The node-side result is replaced, so the
            // return value reflects only the gateway-side request.
            isOk = await ReqUnbondNode_NodeSide(gateway, port, timeout, node);
            isOk = await ReqUnbondNode_GatewaySide(gateway, port, timeout, node);

            return isOk;
        }



        /// <summary>
        /// Unbond node including Node and Coordinator side
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <param name="timeout"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public async Task<Boolean> ReqUnbondNode(Gateway gateway, int port, int timeout, int address)
        {
            Boolean isOk = false;

            // As in the Node overload, both requests are sent and only the gateway-side result is
            // returned.
            isOk = await ReqUnbondNode_NodeSide(gateway, port, timeout, address);
            isOk = await ReqUnbondNode_GatewaySide(gateway, port, timeout, address);

            return isOk;
        }



        /// <summary>
        /// Unbond node ONLY Gateway side
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <param name="timeout"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        public async Task<Boolean> ReqUnbondNodeOnlyGateway(Gateway gateway, int port, int timeout, Node node)
        {
            Boolean isOk2 = false;

            isOk2 = await ReqUnbondNode_GatewaySide(gateway, port, timeout, node);

            return isOk2;
        }



        /// <summary>
        /// Unbond node ONLY Gateway side
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <param name="timeout"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public async Task<Boolean> ReqUnbondNodeOnlyGateway(Gateway gateway, int port, int timeout, int address)
        {
            Boolean isOk1 = false;

            isOk1 = await ReqUnbondNode_GatewaySide(gateway, port, timeout, address);

            return isOk1;
        }


        public async Task<bool> ReqUnbondNode_NodeSide(Gateway gateway, int port, int timeout, Node node)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexReqUnbondNode",
                NADR = new byte[] { Convert.ToByte(node.Number), 0x00 },
                PNUM = 0x01,
                PCMD = 0x01,    // unbond
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[0]
            };
            // SendPacket sits outside the try, so a failed connection propagates as
            // GatewayConnectionException. Only parse failures, a null response and a nonzero ERR
            // lead to false.
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            try
            {
                var res = VeltaVoRawResponse.FromJson(strRes);
                return (Convert.ToInt32(res.ERR) == 0);
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> ReqUnbondNode_NodeSide(Gateway gateway, int port, int timeout, int address)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexReqUnbondNode",
                NADR = new byte[] { Convert.ToByte(address), 0x00 },
                PNUM = 0x01,
                PCMD = 0x01,    // unbond
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[0]
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            try
            {
                var res = VeltaVoRawResponse.FromJson(strRes);
                if(res == null) { return false; }
                return (Convert.ToInt32(res.ERR) == 0); 
            }
            catch
            {
                return false;
            }
        }


        public async Task<bool> ReqUnbondNode_GatewaySide(Gateway gateway, int port, int timeout, Node node)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexReqUnbondNode",
                NADR = new byte[] { 0x00, 0x00 },
                PNUM = 0x00,
                PCMD = 0x05,    // unbond
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[] { Convert.ToByte(node.Number)}
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            try
            {
                var res = VeltaVoRawResponse.FromJson(strRes);

                return (Convert.ToInt32(res.ERR) == 0);
            }
            catch
            {
                return false;
            }
        }


        public async Task<bool> ReqUnbondNode_GatewaySide(Gateway gateway, int port, int timeout, int address)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexReqUnbondNode",
                NADR = new byte[] { 0x00, 0x00 },
                PNUM = 0x00,
                PCMD = 0x05,    // unbond
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[] { Convert.ToByte(address) }
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            // Nothing here is caught, so a connect failure, a parse failure or a null response
            // reaches the caller.
            var res = VeltaVoRawResponse.FromJson(strRes);
            
            return (Convert.ToInt32(res.ERR) == 0);
        }



        public async Task<bool> ReqDiscovery(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexReqDiscovery",
                NADR = new byte[] { 0x00, 0x00 },
                PNUM = 0x00,
                PCMD = 0x07,    // Discovery
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[] { Convert.ToByte(0x07), Convert.ToByte(0xEF) }
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
            return (Convert.ToInt32(res.ERR) == 0);
        }


        /// <summary>
        /// Load gateway (NOT local) discovered nodes
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public async Task<byte[]> ReqLoadDiscoveredNodes(Gateway gateway, int port, int timeout)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexLoadDiscoveredNodes",
                NADR = new byte[] { 0, 0 },
                PNUM = 0x00,
                PCMD = 0x01,
                HWPID = new byte[] { 0xFF, 0xFF },
                PDATA = new byte[0]
            };
            var strRes = await SendPacket(url, req.ToJson(), timeout);
            var res = VeltaVoRawResponse.FromJson(strRes);
           
            // As with bonded nodes, exactly 32 bytes are required, and any other length gives
            // null.
            if (res.PDATA.Length == 32)
            {
                return (res.PDATA);
            }
            else
            {
                logger.Error($"Gateway Load discovered nodes response wrong length: {res.PDATA.Length}");
                return null;
            }
        }


        public async Task<Boolean> ReqBondNode(Gateway gateway, int port, int timeout, Node node)
        {
            var url = new Uri($"ws://{gateway.IPAddress}:{port}");

            byte[] bDATA = new byte[2];
            // This is the address requested for the new node. Convert.ToByte throws for a Number
            // outside 0 to 255, and because this runs before the try, that exception reaches the
            // caller.
            bDATA[0] = Convert.ToByte(node.Number);
            bDATA[1] = 0xFF;

            var req = new VeltaVoRawRequest()
            {
                Timeout = timeout,
                MsgId = "RalrorexReqBondNodeViaButton",
                NADR = new byte[] { 0, 0 },                     // adresa GW, tj. 0x00
                PNUM = 0x00,                                    // péenumerátor 0 - device
                PCMD = 0x04,                                    // PCMD 0x04 - požadavek na spuštění "bond nového nodu"
                HWPID = new byte[] { 0xFF, 0xFF },              // hromadný přenos - všechny moduly
                PDATA = bDATA
            };
            

            // From here on, every failure, including a failed connection, yields false.
            try
            {
                var strRes = await SendPacket(url, req.ToJson(), timeout);
                var res = VeltaVoRawResponse.FromJson(strRes);
                return (Convert.ToInt32(res.ERR) == 0);
            }
            catch
            {
                return false;
            }


        }


        /// <summary>
        /// Opens a new WebSocket on each call, sends jsonData as one text message, reads one reply
        /// and closes. A connect that fails, or does not finish within timeout milliseconds, throws
        /// GatewayConnectionException. Failures after that are logged, and the result stays empty.
        /// </summary>
        private async Task<string> SendPacket(Uri url, string jsonData, int timeout)
        {
            var strResult = "";
            var isOk = false;

            using (var webSocket = new ClientWebSocket())
            {
                CancellationToken ctk = new CancellationToken();
                try
                {
                    var taskConnect = webSocket.ConnectAsync(url, ctk);
                    // Task.Wait returns false on timeout without cancelling the connect. It
                    // rethrows connect errors wrapped in AggregateException, and that wrapper's
                    // Message is what ends up in the GatewayConnectionException text.
                    isOk = taskConnect.Wait(timeout, ctk);
                    if (!isOk)
                    {
                        throw new Exception($"Could not connect WebSocket during timeout ({ timeout}ms)");
                    }

                }
                catch (Exception e)
                {
                    isOk = false;
                    throw new GatewayConnectionException($"HalWebSocket(SendPacket) on {url} : {e.Message}");
                }

                if (isOk) 
                {
                    if (webSocket.State == WebSocketState.Open)
                    {
                        var isSent = false;
                        try
                        {
                            await webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(jsonData)), WebSocketMessageType.Text, true, ctk);
                            isSent = true;
                        }
                        catch (Exception e)
                        {
                            logger.Error($"HalWebSocket(SendPacket) on {url} : {e.Message}");
                            isSent = false;
                        }

                        if (isSent)
                        { 
                        // A single ReceiveAsync reads at most 2048 bytes of one frame. The timeout
                        // argument limits both the connect step and this read.
                        var buffer = new ArraySegment<byte>(new byte[2048]);
                        Task<WebSocketReceiveResult> result = null;

                        var isReadSuccessful = false;
                        try
                        {
                            result = webSocket.ReceiveAsync(buffer, CancellationToken.None);

                            if (!result.Wait(timeout))
                            {
                                throw new TimeoutException($"No reply received during timeout ({timeout}ms)");
                            }
                            isReadSuccessful = true;
                        }
                        catch (Exception e)
                        {
                            logger.Error($"HalWebSocket(SendPacket) on {url} : {e.Message}");
                            isReadSuccessful = false;
                        }

                        if(isReadSuccessful)
                        {
                            // result.Result.Count is the number of bytes this receive wrote, so
                            // only those bytes are decoded.
                            strResult = Encoding.UTF8.GetString(buffer.Array, 0, result.Result.Count);

                            // The socket is closed normally only after a successful read.
                            // Otherwise the end of the using block disposes it.
                            await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "normal close", ctk);
                        }
                    }

                    }
                    else
                    {
                        logger.Error($"HalWebSocket(SendPacket) on {url} : connection closed");
                    }
                }
                
            }
            return strResult;
        }


    }

}
