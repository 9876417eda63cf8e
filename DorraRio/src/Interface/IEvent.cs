/*
 * Describes one analytics event: settable names and extra JSON properties, plus a read-only time
 * and session ID.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace DorraRio.Interface
{
	public interface IEvent
	{
		string GroupName { get; set; }

		string EventName { get; set; }

		DateTimeOffset TimeOfEvent { get; }

		string SessionID { get; }

		IDictionary<string, JToken> AdditionalProperties { get; set; }
	}
}
