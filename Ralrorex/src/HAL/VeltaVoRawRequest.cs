/*
 * Turns a raw request described by byte fields into a JSON message object. Callers set NADR, PNUM,
 * PCMD, HWPID and PDATA, and optionally Timeout and MsgId, then call ToJson. Serialization reads
 * the data property. Its getter checks the byte fields and builds a new Data object with the
 * dot-separated hex string each time it is read.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Ralrorex.HAL
{
    public class VeltaVoRawRequest
    {
        public class Req
        {
            public string? rData { get; set; }
        }

        public class Data
        {
            public string? msgId { get; set; }
            public int timeout { get; set; }
            public Req? req { get; set; }
            public bool returnVerbose { get; set; }
        }

        [JsonProperty]
        public const string mType = "iqrfRaw";

        [JsonProperty]
        public Data data
        {
            get
            {
                // A missing byte array makes reading data throw, so ToJson fails too instead of
                // producing a partial request.
                if (NADR == null)
                {
                    throw new ArgumentNullException("NADR is null");
                }
                if (HWPID == null)
                {
                    throw new ArgumentNullException("HWPID is null");
                }
                if (PDATA == null)
                {
                    throw new ArgumentNullException("PDATA is null");
                }

                // NADR and HWPID must be exactly two bytes each, while PDATA has no length check.
                if (NADR.Length != 2)
                {
                    throw new ArgumentOutOfRangeException($"NADR wrong byte count - {NADR.Length} bytes");
                }
                if (HWPID.Length != 2)
                {
                    throw new ArgumentOutOfRangeException($"HWPID wrong byte count - {HWPID.Length} bytes");
                }

                Req r = new Req();
                // The parts of rData always come in this order: NADR, PNUM, PCMD, HWPID, then
                // PDATA, with a dot between the hex text of each part.
                r.rData = string.Join('.', HexConverter.ByteArrayToHexString(NADR));
                r.rData += "." + HexConverter.ByteToHexString(PNUM);
                r.rData += "." + HexConverter.ByteToHexString(PCMD);
                r.rData += "." + string.Join('.', HexConverter.ByteArrayToHexString(HWPID));
                r.rData += "." + string.Join('.', HexConverter.ByteArrayToHexString(PDATA));

                Data d = new Data();
                d.msgId = MsgId;
                d.timeout = Timeout;
                // Verbose output is always requested, and no property turns it off.
                d.returnVerbose = true;
                d.req = r;
                return d;

            }
        }

        [JsonIgnore]
        public byte[]? NADR { get; set; }
        [JsonIgnore]
        public byte PNUM { get; set; }
        [JsonIgnore]
        public byte PCMD { get; set; }
        [JsonIgnore]
        public byte[]? HWPID { get; set; }
        [JsonIgnore]
        public byte[]? PDATA { get; set; }
        [JsonIgnore]
        public int Timeout { get; set; } = 10000;
        [JsonIgnore]
        public string? MsgId { get; set; } = "RalrorexRequest";

        public string ToJson()
        {
            // The JsonIgnore properties are left out of the output, so their values reach the JSON
            // only through data.
            return JsonConvert.SerializeObject(this);
        }
    }
}
