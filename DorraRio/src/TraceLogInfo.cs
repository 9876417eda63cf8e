/*
 * Holds one log entry stamped with local time as yyyy-MM-dd HH:mm:ss and serializes it to a JSON
 * object with timestamp, message and type fields, where type holds the enum's name.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;

namespace DorraRio
{
    public class TraceLogInfo
    {
        public readonly string timestamp;
        public readonly string message;
        public readonly string type;

        public TraceLogInfo(string message, TraceEventType type)
        {
            this.timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            this.message = message;
            this.type = type.ToString();
        }

        public string toString() {
            return JsonConvert.SerializeObject(this);
        }
    }
}
