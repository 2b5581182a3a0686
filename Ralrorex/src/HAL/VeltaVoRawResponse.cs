/*
 * Holds a JSON message read with Newtonsoft.Json: mType plus a data object carrying the message
 * id, status, raw request/response records and the response payload rData. The ignored properties
 * parse rData again on every read. Each one cuts a fixed character range and passes it to
 * HexConverter.HexStringToByteArray, which drops the dots. FromJson builds an instance, and ToJson
 * writes one back.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Ralrorex.HAL
{
    public class VeltaVoRawResponse
    {
        public class Rsp
        {
            public string rData { get; set; }
        }

        public class Raw
        {
            public string request { get; set; }
            public DateTime requestTs { get; set; }
            public string confirmation { get; set; }
            public string confirmationTs { get; set; }
            public string response { get; set; }
            public DateTime responseTs { get; set; }
        }

        public class Data
        {
            public string msgId { get; set; }
            public int timeout { get; set; }
            public Rsp rsp { get; set; }
            public List<Raw> raw { get; set; }
            public string insId { get; set; }
            public string statusStr { get; set; }
            public int status { get; set; }
        }

        [JsonProperty]
        public string mType { get; set; }
        [JsonProperty]
        public Data data { get; set; }





        // IQRF responses
        [JsonIgnore]
        public byte[] NADR
        {
            get
            {
                // The offsets assume two hex digits per byte plus one dot, so byte k starts at
                // character 3k. Characters 0–4 are bytes 0 and 1, so "01.00" gives {0x01, 0x00}.
                return HexConverter.HexStringToByteArray(data.rsp.rData.Substring(0, 5));
            }
        }

        [JsonIgnore]
        public byte PNUM
        {
            get
            {
                return HexConverter.HexStringToByteArray(data.rsp.rData.Substring(6, 2))[0];
            }
        }

        [JsonIgnore]
        public byte PCMD
        {
            get
            {
                return HexConverter.HexStringToByteArray(data.rsp.rData.Substring(9, 2))[0];
            }
        }

        [JsonIgnore]
        public byte[] HWPID
        {
            get
            {
                return HexConverter.HexStringToByteArray(data.rsp.rData.Substring(12, 5));
            }
        }

        [JsonIgnore]
        public byte[] PDATA
        {
            get
            {
                // Returns everything from byte 8 on; HWPID covers bytes 4–5, ERR byte 6 and DPA
                // byte 7. A null data, rsp or rData, or an rData too short for the range, makes
                // these getters throw.
                return HexConverter.HexStringToByteArray(data.rsp.rData.Substring(24));
            }
        }

        [JsonIgnore]
        public byte ERR
        {
            get
            {
                return HexConverter.HexStringToByteArray(data.rsp.rData.Substring(18, 2))[0];
            }
        }

        [JsonIgnore]
        public byte DPA
        {
            get
            {
                return HexConverter.HexStringToByteArray(data.rsp.rData.Substring(21, 2))[0];
            }
        }




        public static VeltaVoRawResponse FromJson(string json)
        {
            try
            {
                VeltaVoRawResponse response = JsonConvert.DeserializeObject<VeltaVoRawResponse>(json);
                return response;
            }
            catch
            {
                // Any deserialization error returns null instead of throwing, so callers must
                // check the result.
                return null;
            }
        }

        public string ToJson()
        {
            // Only mType and data are written, because JsonIgnore excludes the derived byte
            // properties.
            return JsonConvert.SerializeObject(this);
        }
    }
}
