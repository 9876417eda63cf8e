/*
 * Defines the analytics event record and the way its timestamp is written as JSON. Event maps its
 * properties to short JSON names. JSON members with no matching property are collected in
 * AdditionalProperties on read and written back as top-level members on write. The timestamp goes
 * through UnixMilliSecondsConverter as a count of milliseconds since the Unix epoch.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using DorraRio.Interface;

namespace DorraRio
{
	public class Event : IEvent
	{
		public Event()
		{
		}

		[JsonProperty(PropertyName = "group")]
		public string GroupName { get; set; }

		[JsonProperty(PropertyName = "event")]
		public string EventName { get; set; }

		[JsonProperty(PropertyName = "timestamp")]
		[JsonConverter(typeof(UnixMilliSecondsConverter))]
		public DateTimeOffset TimeOfEvent { get; internal set; }

		[JsonProperty(PropertyName = "sessionId")]
		public string SessionID { get; internal set; }

		[JsonExtensionData]
		public IDictionary<string, JToken> AdditionalProperties { get; set; } = new Dictionary<string, JToken>();
	}

	public class UnixMilliSecondsConverter : JsonConverter
	{
		public UnixMilliSecondsConverter()
		{
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var val = (DateTimeOffset)value;
			// The count is UTC-based, so the offset is not written; for example, one and a half
			// seconds after the epoch is written as 1500.
			writer.WriteValue(val.ToUnixTimeMilliseconds());
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// The value is read as a long, and the resulting DateTimeOffset always has a zero
			// (UTC) offset.
			var value = serializer.Deserialize<long>(reader);
			return DateTimeOffset.FromUnixTimeMilliseconds(value);
		}

		public override bool CanRead => true;

		public override bool CanConvert(Type objectType) => objectType == typeof(DateTime);
	}
}
