/*
 * A process-wide on/off switch gates lightweight timing helpers. Start, LogIfSlow and ElapsedMs
 * time a section against a millisecond threshold and log it when slow. Mark writes breadcrumbs
 * into a fixed ring that DumpMarks reads back oldest first. FrameSpikeProbePatch reports long
 * frames together with the recent marks. PacketWriterPreallocPatch enlarges a PacketWriter's
 * buffer after construction. Each patch does nothing while Enabled is false.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;

namespace ObraTra.Mechanics.Perf
{
	public static class ChaosPerf
	{
		/// <summary>
		/// Stored as an int so that Volatile and Interlocked can be used across threads.
		/// </summary>
		private static int _enabled;
		public static bool Enabled
		{
			get => Volatile.Read(ref _enabled) != 0;
			set => Volatile.Write(ref _enabled, value ? 1 : 0);
		}

		public static long Start()
		{
			// A return of 0 is the "not timed" sentinel, which both LogIfSlow overloads reject.
			if (!Enabled) return 0L;
			return Stopwatch.GetTimestamp();
		}

		private readonly struct MarkEntry
		{
			public readonly long Timestamp;
			public readonly string Message;
			public MarkEntry(long timestamp, string message)
			{
				Timestamp = timestamp;
				Message = message;
			}
		}

		/// <summary>
		/// Ring of the 32 most recent marks; older entries are overwritten.
		/// </summary>
		private const int MarkCapacity = 32;
		private static int _markIndex;
		private static readonly MarkEntry[] _marks = new MarkEntry[MarkCapacity];

		public static void Mark(string message)
		{
			if (!Enabled) return;
			// The first mark gets index 1, so slot 0 is first filled by the 32nd mark.
			int idx = Interlocked.Increment(ref _markIndex);
			_marks[idx % MarkCapacity] = new MarkEntry(Stopwatch.GetTimestamp(), message);
		}
		public static string DumpMarks()
		{
			if (!Enabled) return string.Empty;
			int lastIdx = Volatile.Read(ref _markIndex);
			var sb = new StringBuilder(512);
			// With lastIdx 40, i runs 9..40, which is slots 9..31 and then 0..8, oldest to newest.
			int firstIdx = Math.Max(0, lastIdx - MarkCapacity + 1);
			for (int i = firstIdx; i <= lastIdx; i++)
			{
				var entry = _marks[i % MarkCapacity];
				// Slots that have never been written have a null message and are skipped.
				if (entry.Message == null) continue;
				if (sb.Length > 0) sb.Append(" | ");
				sb.Append(entry.Message);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Both LogIfSlow overloads share this budget, so at most 200 slow lines are logged in
		/// total.
		/// </summary>
		private static int _remaining = 200;

		public static void LogIfSlow(long startTimestamp, string message)
			=> LogIfSlow(startTimestamp, message, 4);

		public static void LogIfSlow(long startTimestamp, string message, int thresholdMs)
		{
			if (!Enabled || startTimestamp == 0L) return;
			long ms = ElapsedMs(startTimestamp);
			if (ms < thresholdMs) return;
			// Decrementing before logging makes the cap hold even with concurrent callers.
			if (Interlocked.Decrement(ref _remaining) < 0) return;
			Log.Info("[ObraTra][Perf] " + message + " ms=" + ms, 2);
		}

		// Lazy variant: skips string interpolation when not slow.
		public static void LogIfSlow(long startTimestamp, Func<string> messageFactory, int thresholdMs = 4)
		{
			if (!Enabled || startTimestamp == 0L) return;
			long ms = ElapsedMs(startTimestamp);
			if (ms < thresholdMs) return;
			if (Interlocked.Decrement(ref _remaining) < 0) return;
			Log.Info("[ObraTra][Perf] " + messageFactory() + " ms=" + ms, 2);
		}

		/// <summary>
		/// Truncates toward zero. At a frequency of 10,000,000, 45,000 ticks gives 4.5, which logs
		/// as 4.
		/// </summary>
		private static long ElapsedMs(long startTimestamp)
			=> (long)((Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency);
	}

	[HarmonyPatch(typeof(NControllerManager), nameof(NControllerManager._Process))]
	public static class FrameSpikeProbePatch
	{
		private static int _remaining = 30;

		[HarmonyPostfix]
		public static void Postfix(double delta)
		{
			if (!ChaosPerf.Enabled) return;
			// delta is in seconds, so 0.05 becomes 50 ms. Anything under 33 ms is ignored.
			double ms = delta * 1000.0;
			if (ms < 33.0) return;
			if (Interlocked.Decrement(ref _remaining) < 0) return;
			// The spike is marked before dumping, so it appears last in its own report.
			ChaosPerf.Mark("FrameSpike " + ((int)ms) + "ms");
			Log.Warn("[ObraTra][Perf] Frame spike ms=" + ((int)ms)
				+ " marks=" + ChaosPerf.DumpMarks(), 2);
		}
	}
	[HarmonyPatch(typeof(PacketWriter))]
	public static class PacketWriterPreallocPatch
	{
		private static int _once;
		private static readonly MethodInfo _bufferSetter
			= AccessTools.PropertySetter(typeof(PacketWriter), "Buffer");

		[HarmonyPatch(MethodType.Constructor)]
		[HarmonyPostfix]
		public static void AfterCtor(PacketWriter __instance)
		{
			if (!ChaosPerf.Enabled) return;
			// The buffer is only replaced when it is smaller than 8192 bytes; a larger buffer is
			// kept.
			if (__instance.Buffer.Length < 8192)
			{
				_bufferSetter.Invoke(__instance, new object[] { new byte[8192] });
			}
			// Exchange returns the previous value, so only the first constructor call logs.
			if (Interlocked.Exchange(ref _once, 1) == 0)
			{
				Log.Info("[ObraTra][Perf] PacketWriter prealloc=8192", 2);
			}
		}
	}
}
