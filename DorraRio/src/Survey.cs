/*
 * Holds survey display state mapped to camelCase JSON names; displayedAt is an integer and the
 * other three fields are strings.
 */
using Newtonsoft.Json;

namespace DorraRio.Model
{
	public class Survey
	{
		[JsonProperty("displayedAt")]
		public int DisplayedAt
		{
			get;
			set;
		}

		[JsonProperty("lastSurveyShown")]
		public string LastSurveyShown
		{
			get;
			set;
		}

		[JsonProperty("lastEventOccurrence")]
		public string LastEventOccurence
		{
			get;
			set;
		}

		[JsonProperty("lastInteractionResult")]
		public string LastInteractionResult
		{
			get;
			set;
		}
	}
}
