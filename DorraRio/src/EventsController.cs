/*
 * Turns analytics events into JSON lines and appends them to the file cache's log file. Each event
 * first gets the current UTC time, the controller's SessionId and any shared AdditionalProperties
 * it lacks. It is then serialized with null members left out. Every write goes through
 * AddLineToLogFile, which holds LockManager's log-file semaphore, and OnEventRecorded fires only
 * after a write succeeds. Errors raised while writing are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorraRio.Interface;

namespace DorraRio
{
	internal class EventsController : IEventsController
	{
		private IFileCache _fileCache;
		public EventHandler OnEventRecorded { get; set; }

		public EventsController(IFileCache fileCache)
		{
			_fileCache = fileCache;
		}

		public async Task AddAsync(IEnumerable<IEvent> analyticsEvents)
		{
			if (analyticsEvents.Any())
			{
				try
				{
					// Bulk events are joined with newlines into one string, so they are written
					// under a single lock acquisition and raise OnEventRecorded once.
					List<string> events = new List<string>();
					List<IEvent> allEvents = new List<IEvent>();
					foreach (var _event in analyticsEvents)
					{
						ConvertToWritableEvent(_event);
						events.Add(GetStringFormForEvent(_event));
					}
					string eventsString = string.Join(Environment.NewLine, events);
					bool sucess = await AddLineToLogFile(eventsString);
					if (sucess)
					{
						OnEventRecorded?.Invoke(this, new EventArgs());
					}
				}
				catch (Exception exp)
				{
					DorraRio.Logger.Instance.Log(exp, "Exception while writing bulk events");
				}
			}
		}

		public async Task AddAsync(IEvent analyticsEvent)
		{
			try
			{
				ConvertToWritableEvent(analyticsEvent);
				bool sucess = await AddLineToLogFile(GetStringFormForEvent(analyticsEvent));
				if (sucess)
				{
					OnEventRecorded?.Invoke(this, new EventArgs());
				}
			}
			catch (Exception exp)
			{
				DorraRio.Logger.Instance.Log(exp, "Error when Adding Single Event");
			}
		}

		private string GetStringFormForEvent(IEvent _event)
		{
			return JsonConvert.SerializeObject(_event, Formatting.None, new JsonSerializerSettings()
			{
				NullValueHandling = NullValueHandling.Ignore
			});
		}

		/// <summary>
		/// The argument is cast to Event, so an IEvent of another type throws
		/// NullReferenceException here, and the callers' catch blocks log it.
		/// </summary>
		private void ConvertToWritableEvent(IEvent analyticsEvent, StreamWriter writer = null)
		{
			(analyticsEvent as Event).TimeOfEvent = DateTimeOffset.UtcNow;
			(analyticsEvent as Event).SessionID = SessionId;
			if (AdditionalProperties != null)
			{
				foreach (KeyValuePair<string, JToken> x in AdditionalProperties)
				{
					// Keys already on the event win over the shared ones; an event that has its
					// own "os" keeps that value even if the shared map also has "os".
					if (!(analyticsEvent as Event).AdditionalProperties.ContainsKey(x.Key))
					{
						(analyticsEvent as Event).AdditionalProperties.Add(x);
					}
				}
			}
		}

		/// <summary>
		///     Appends the string to the log file
		/// </summary>
		/// <param name="content"></param>
		/// <param name="append"></param>
		/// <returns></returns>
		private async Task<bool> AddLineToLogFile(string content, bool append = false)
		{
			bool sucess = false;
			try
			{
				// The semaphore covers both the validity check and the append, so one writer's
				// lines are not split by another writer's.
				await LockManager.SemaphoreLogFileLock.WaitAsync();
				bool ableToEnsure = _fileCache.IsLogFileValid();
				if (ableToEnsure)
				{
					// append passes straight through. False, the default for events, writes the
					// content followed by a line break. True writes it as given, so a string from
					// AppendEventStringAsync gets no line break added.
					await _fileCache.AppendFileContents(append, content);
					sucess = true;
				}
			}
			catch (Exception exp)
			{
				sucess = false;
				DorraRio.Logger.Instance.Log(exp, "AddLineToLogFile");
			}
			finally
			{
				LockManager.SemaphoreLogFileLock.Release();
			}
			return sucess;
		}

		public async Task AppendEventStringAsync(string eventstring)
		{
			bool sucess = await AddLineToLogFile(eventstring, true);
			if (sucess)
			{
				OnEventRecorded?.Invoke(this, new EventArgs());
			}
		}

		#region Properties
		public string SessionId { get; set; }

		public string UserId { get; set; }

		public Dictionary<string, bool> showNPSDialog { get; set; }
		public Dictionary<string, int> eventCountMap { get; set; }
		public IDictionary<string, JToken> AdditionalProperties { get; set; }
		#endregion
		private static readonly ReaderWriterLockSlim _readWriteLock = new ReaderWriterLockSlim();
	}
}
