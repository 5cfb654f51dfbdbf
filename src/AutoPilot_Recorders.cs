/*
 * Measures a running Unity game and records it to video. PerfMeter starts its profiler recorders
 * in OnEnable. Between Begin and End, its Update gathers per-frame times, allocation, render
 * counters and, when "-perf-deep" is passed, every nanosecond-unit profiler marker, and End turns
 * these into one "PERF {...}" JSON line. PerfProbe is a static accumulator of wall time and heap
 * growth for named using-scopes, plus the heap growth of the whole frame when Frame is called once
 * per frame. Its Report fragment has no outer braces, so it fits End's extra argument.
 * TrailerRecorder captures the composited screen at a fixed rate, reads it back from the GPU
 * asynchronously and writes the raw RGBA bytes to an ffmpeg process.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
	public partial class AutoPilot : MonoBehaviour
	{
	}
	/// <summary>
	/// Frame times, allocation and render counters over a named run; End reports
	/// them as one line of JSON.
	/// </summary>
	public class PerfMeter : MonoBehaviour
	{
		/// <summary>
		/// Recorders are created in OnEnable and disposed in OnDisable. Capacity 1 with wrap-around
		/// keeps only the latest frame, so LastValue is always the most recent frame's value, with
		/// samples within a frame summed.
		/// </summary>
		private global::Unity.Profiling.ProfilerRecorder gcAlloc;
		private global::Unity.Profiling.ProfilerRecorder batches;
		private global::Unity.Profiling.ProfilerRecorder drawCalls;
		private global::Unity.Profiling.ProfilerRecorder setPass;
		private global::Unity.Profiling.ProfilerRecorder totalUsed;
		private global::Unity.Profiling.ProfilerRecorder gcUsed;
		private global::Unity.Profiling.ProfilerRecorder gfxUsed;
		private global::Unity.Profiling.ProfilerRecorder systemUsed;
		private global::Unity.Profiling.ProfilerRecorder textureMemory;
		private global::Unity.Profiling.ProfilerRecorder textureCount;
		/// <summary>
		/// Sums of FrameTimingManager milliseconds over the `timed` frames that reported a
		/// main-thread time; End divides each by timed.
		/// </summary>
		private double cpuMain;
		private double cpuRender;
		private double gpu;
		private int timed;
		/// <summary>
		/// Last reading of the per-thread allocation counter; allocatedSum adds up the non-negative
		/// steps between readings.
		/// </summary>
		private long allocatedBefore;
		private long allocatedSum;
		/// <summary>
		/// Render counter sums over the `counted` frames in which the batches recorder was valid.
		/// </summary>
		private long batchSum;
		private long drawSum;
		private long setPassSum;
		private int counted;
		/// <summary>
		/// Gen-0 collection count at Begin; End reports the difference as gcRuns.
		/// </summary>
		private int gcAtStart;
		/// <summary>
		/// Gates Update, so nothing is collected before Begin or after End.
		/// </summary>
		private bool measuring;
		private void OnEnable()
		{
			gcAlloc = global::Unity.Profiling.ProfilerRecorder.StartNew(global::Unity.Profiling.ProfilerCategory.Memory, "GC Allocated In Frame", 1, global::Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | global::Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
			batches = global::Unity.Profiling.ProfilerRecorder.StartNew(global::Unity.Profiling.ProfilerCategory.Render, "Batches Count", 1, global::Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | global::Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
			drawCalls = global::Unity.Profiling.ProfilerRecorder.StartNew(global::Unity.Profiling.ProfilerCategory.Render, "Draw Calls Count", 1, global::Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | global::Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
			setPass = global::Unity.Profiling.ProfilerRecorder.StartNew(global::Unity.Profiling.ProfilerCategory.Render, "SetPass Calls Count", 1, global::Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | global::Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
			totalUsed = global::Unity.Profiling.ProfilerRecorder.StartNew(global::Unity.Profiling.ProfilerCategory.Memory, "Total Used Memory", 1, global::Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | global::Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
			gcUsed = global::Unity.Profiling.ProfilerRecorder.StartNew(global::Unity.Profiling.ProfilerCategory.Memory, "GC Used Memory", 1, global::Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | global::Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
			gfxUsed = global::Unity.Profiling.ProfilerRecorder.StartNew(global::Unity.Profiling.ProfilerCategory.Memory, "Gfx Used Memory", 1, global::Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | global::Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
			systemUsed = global::Unity.Profiling.ProfilerRecorder.StartNew(global::Unity.Profiling.ProfilerCategory.Memory, "System Used Memory", 1, global::Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | global::Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
			textureMemory = global::Unity.Profiling.ProfilerRecorder.StartNew(global::Unity.Profiling.ProfilerCategory.Memory, "Texture Memory", 1, global::Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | global::Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
			textureCount = global::Unity.Profiling.ProfilerRecorder.StartNew(global::Unity.Profiling.ProfilerCategory.Memory, "Texture Count", 1, global::Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | global::Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
		}
		private void OnDisable()
		{
			// Releases the ten recorders from OnEnable and any marker recorders that Begin added.
			foreach (var r in new[] { gcAlloc, batches, drawCalls, setPass, totalUsed, gcUsed, gfxUsed, systemUsed, textureMemory, textureCount })
				r.Dispose();
			foreach (var v in deep)
			{
				v.Item2.Dispose();
			}
		}
		/// <summary>Start a new measuring run under this name; also used as the scene name.</summary>
		public void Begin(string name)
		{
			scene = name;
			frames.Clear();
			allocs.Clear();
			batchSum = drawSum = setPassSum = 0;
			counted = 0;
			gcAtStart = System.GC.CollectionCount(0);
			cpuMain = cpuRender = gpu = 0;
			timed = 0;
			allocatedSum = 0;
			// Baseline, so the first measured frame's delta covers only allocation since Begin.
			allocatedBefore = Allocated();
			// Marker recorders are built once and reused by later runs, since the list is only
			// filled while empty. Only nanosecond-unit markers are taken, so dividing by 1e6
			// always gives milliseconds.
			if (SelbevanApp.HasArg("-perf-deep") && deep.Count == 0)
			{
				var handles = new System.Collections.Generic.List<Unity.Profiling.LowLevel.Unsafe.ProfilerRecorderHandle>();
				Unity.Profiling.LowLevel.Unsafe.ProfilerRecorderHandle.GetAvailable(handles);
				foreach (var handle in handles)
				{
					var desc = Unity.Profiling.LowLevel.Unsafe.ProfilerRecorderHandle.GetDescription(handle);
					if (desc.UnitType == Unity.Profiling.ProfilerMarkerDataUnit.TimeNanoseconds)
						deep.Add((desc.Name, global::Unity.Profiling.ProfilerRecorder.StartNew(desc.Category, desc.Name, 1, global::Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | global::Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame)));
				}
			}
			// Per-run results are cleared while the marker recorders persist.
			deepSum.Clear();
			spikes.Clear();
			measuring = true;
		}
		private void Update()
		{
			if (!measuring) return;
			// Frame time in ms, unscaled so Time.timeScale does not change it.
			frames.Add(Time.unscaledDeltaTime * 1000f);
			long now = Allocated();
			// A delta counts only when the counter has a previous nonzero reading and has not gone
			// backwards. Where Allocated returns 0, allocatedSum stays 0 and End prints null.
			// Example: 1,000,000 then 1,050,000 adds 50,000.
			if (now >= allocatedBefore && allocatedBefore > 0) allocatedSum += now - allocatedBefore;
			allocatedBefore = now;
			foreach (var d in deep)
				if (d.Item2.Valid && d.Item2.LastValue > 0) deepSum[d.Item1] = (deepSum.TryGetValue(d.Item1, out var o) ? o : 0) + d.Item2.LastValue / 1e6;
			// A spike is a frame over 30 ms. It is recorded only with marker recorders present,
			// and at most 12 are kept per run.
			if (deep.Count > 0 && Time.unscaledDeltaTime > 0.03f && spikes.Count < 12)
			{
				var hot = new System.Collections.Generic.List<(string name, double ms)>();
				// Candidates are markers over 2 ms in that frame, excluding names in Totals and
				// those starting "GfxResource" or "Object."; they are sorted slowest first.
				foreach (var d in deep)
					if (d.Item2.Valid && d.Item2.LastValue > 2_000_000 && !Totals.Contains(d.Item1) && !d.Item1.StartsWith("GfxResource") && !d.Item1.StartsWith("Object."))
						hot.Add((d.Item1, d.Item2.LastValue / 1e6));
				hot.Sort((a, b) => b.ms.CompareTo(a.ms));
				// Builds {"ms":45.0,"frame":N,"top":{...}}, where N counts frames including this
				// one. At most 10 markers are listed, with quotes stripped from their names so the
				// JSON stays valid.
				var sb = new System.Text.StringBuilder("{\"ms\":").Append(F(Time.unscaledDeltaTime * 1000f)).Append(",\"frame\":").Append(frames.Count).Append(",\"top\":{");
				for (int i = 0; i < Mathf.Min(10, hot.Count); i++) sb.Append(i > 0 ? "," : "").Append('"').Append(hot[i].name.Replace("\"", "")).Append("\":").Append(F(hot[i].ms));
				spikes.Add(sb.Append("}}").ToString());
			}
			// Capture first, then read one timing into the reused one-element buffer. Frames
			// reporting zero main-thread time are skipped, which is why the averages use timed and
			// not frames.Count.
			FrameTimingManager.CaptureFrameTimings();
			var n = FrameTimingManager.GetLatestTimings(1u, timing);
			if (n > 0 && timing[0].cpuMainThreadFrameTime > 0)
			{
				cpuMain += timing[0].cpuMainThreadFrameTime;
				cpuRender += timing[0].cpuRenderThreadFrameTime;
				gpu += timing[0].gpuFrameTime;
				timed++;
			}
			// One per-frame GC allocation sample whenever the recorder is valid; End averages
			// these and takes their maximum.
			if (gcAlloc.Valid) allocs.Add(gcAlloc.LastValue);
			// The batches recorder's validity stands in for all three render counters.
			if (batches.Valid)
			{
				batchSum += batches.LastValue;
				drawSum += drawCalls.LastValue;
				setPassSum += setPass.LastValue;
				counted++;
			}
		}
		/// <summary>Per-thread allocation counter; 0 where the platform does not count.</summary>
		private static long Allocated()
		{
			// Any exception yields 0, which Update and End treat as "not counted".
			try { return System.GC.GetAllocatedBytesForCurrentThread(); }
			catch (System.Exception) { return 0; }
		}
		/// <summary>
		/// Invariant culture keeps '.' as the decimal point in the JSON. The default format gives
		/// one decimal.
		/// </summary>
		private static string F(double v, string format = "0.0") { return v.ToString(format, System.Globalization.CultureInfo.InvariantCulture); }
		/// <summary>Stop and return one line of JSON, which CI collects from the log.</summary>
		public string End(string extra = "")
		{
			measuring = false;
			// With fewer than two frames, only the scene and "frames":0 are reported.
			if (frames.Count < 2) return "PERF {\"scene\":\"" + scene + "\",\"frames\":0}";
			var sorted = new List<float>(frames);
			sorted.Sort();
			double sum = 0;
			foreach (var f in frames) sum += f;
			double avg = sum / frames.Count;
			// 1% low is the mean of the slowest 1% of frames, with at least one frame. Example:
			// 250 frames gives worstCount 2, so the two largest sorted values are averaged, and
			// low1fps is 1000 divided by that mean; 50 frames uses just the worst frame.
			int worstCount = Mathf.Max(1, frames.Count / 100);
			double low = 0;
			for (int i = sorted.Count - worstCount; i < sorted.Count; i++) low += sorted[i];
			low /= worstCount;
			int over33 = 0;
			// 33.4 sits just above 1000/30 ≈ 33.33 ms, so frames at exactly 30 fps are not
			// counted.
			foreach (var f in frames) if (f > 33.4f) over33++;
			double allocAvg = 0;
			long allocMax = 0;
			foreach (var a in allocs) { allocAvg += a; if (a > allocMax) allocMax = a; }
			if (allocs.Count > 0) allocAvg /= allocs.Count;
			var sb = new System.Text.StringBuilder("PERF {");
			sb.Append("\"scene\":\"").Append(scene).Append("\",");
			// Quotes are removed from device names to keep the string literal valid.
			sb.Append("\"device\":\"").Append(SystemInfo.deviceModel.Replace("\"", "")).Append(" / ").Append(SystemInfo.graphicsDeviceName.Replace("\"", "")).Append("\",");
			sb.Append("\"screen\":\"").Append(Screen.width).Append('x').Append(Screen.height).Append("\",");
			sb.Append("\"preset\":\"").Append(Gfx.Current).Append("\",");
			sb.Append("\"frames\":").Append(frames.Count).Append(',');
			sb.Append("\"targetFps\":").Append(Application.targetFrameRate).Append(",\"vsync\":").Append(QualitySettings.vSyncCount).Append(",\"focused\":").Append(Application.isFocused ? "true" : "false").Append(",\"refreshHz\":").Append(F(Screen.currentResolution.refreshRateRatio.value, "0")).Append(',');
			// fps comes from the mean frame time: a mean of 16.7 ms gives 59.9.
			sb.Append("\"fps\":").Append(F(1000.0 / avg)).Append(',');
			sb.Append("\"ms\":").Append(F(avg, "0.00")).Append(',');
			sb.Append("\"low1fps\":").Append(F(1000.0 / low)).Append(','); // 1% low, as FPS
			sb.Append("\"worstMs\":").Append(F(sorted[sorted.Count - 1])).Append(',');
			sb.Append("\"over33\":").Append(over33).Append(','); // frames slower than 30 fps
			sb.Append("\"gcKBPerFrame\":").Append(F(allocAvg / 1024.0, "0.00")).Append(',');
			sb.Append("\"gcKBMax\":").Append(F(allocMax / 1024.0)).Append(',');
			sb.Append("\"gcRuns\":").Append(System.GC.CollectionCount(0) - gcAtStart).Append(',');
			// Bytes counted by the per-thread counter, in KB per measured frame; null when nothing
			// was counted.
			sb.Append("\"allocKBPerFrame\":").Append(allocatedSum > 0 ? F(allocatedSum / 1024.0 / frames.Count) : "null").Append(',');
			sb.Append("\"cpuMainMs\":").Append(timed > 0 ? F(cpuMain / timed, "0.00") : "null").Append(',');
			sb.Append("\"cpuRenderMs\":").Append(timed > 0 ? F(cpuRender / timed, "0.00") : "null").Append(',');
			sb.Append("\"gpuMs\":").Append(timed > 0 ? F(gpu / timed, "0.00") : "null").Append(',');
			sb.Append("\"batches\":").Append(counted > 0 ? F(batchSum / (double)counted, "0") : "null").Append(',');
			sb.Append("\"drawCalls\":").Append(counted > 0 ? F(drawSum / (double)counted, "0") : "null").Append(',');
			sb.Append("\"setPass\":").Append(counted > 0 ? F(setPassSum / (double)counted, "0") : "null").Append(',');
			// Memory fields are the latest frame's values at End, not run averages, converted from
			// bytes to MB by 1,048,576.
			sb.Append("\"memTotalMB\":").Append(totalUsed.Valid ? F(totalUsed.LastValue / 1048576.0, "0") : "null").Append(',');
			sb.Append("\"memGcMB\":").Append(gcUsed.Valid ? F(gcUsed.LastValue / 1048576.0, "0") : "null").Append(',');
			sb.Append("\"memGfxMB\":").Append(gfxUsed.Valid ? F(gfxUsed.LastValue / 1048576.0, "0") : "null").Append(',');
			sb.Append("\"memSystemMB\":").Append(systemUsed.Valid ? F(systemUsed.LastValue / 1048576.0, "0") : "null").Append(',');
			sb.Append("\"memTextureMB\":").Append(textureMemory.Valid ? F(textureMemory.LastValue / 1048576.0, "0") : "null").Append(',');
			sb.Append("\"textures\":").Append(textureCount.Valid ? textureCount.LastValue.ToString() : "null").Append(',');
			sb.Append("\"memProcessMB\":").Append(F(Gfx.RamProcess / 1048576.0, "0"));
			var buckets = new int[5]; // <20ms, <40, <70, <100, rest
			// Bucket edges are exclusive upper bounds: 19.9 ms goes to 0, 35 ms to 1, and exactly
			// 100 ms to 4.
			foreach (var f in frames) buckets[f < 20 ? 0 : f < 40 ? 1 : f < 70 ? 2 : f < 100 ? 3 : 4]++;
			sb.Append(",\"histogram\":[").Append(string.Join(",", buckets)).Append("],\"firstFramesMs\":[");
			// First 40 frame times rounded to whole ms, showing start-up behaviour.
			for (int i = 0; i < Mathf.Min(40, frames.Count); i++) sb.Append(i > 0 ? "," : "").Append(F(frames[i], "0"));
			sb.Append(']');
			if (deepSum.Count > 0)
			{
				// Markers are ordered by total time and the 40 largest are written as mean ms per
				// frame. Totals filtering does not apply here.
				var top = new List<KeyValuePair<string, double>>(deepSum);
				top.Sort((a, b) => b.Value.CompareTo(a.Value));
				sb.Append(",\"markersMsPerFrame\":{");
				for (int i = 0; i < Mathf.Min(40, top.Count); i++)
				{
					if (i > 0) sb.Append(',');
					sb.Append('"').Append(top[i].Key.Replace("\"", "")).Append("\":").Append(F(top[i].Value / frames.Count, "0.00"));
				}
				sb.Append('}');
			}
			if (spikes.Count > 0) sb.Append(",\"spikes\":[").Append(string.Join(",", spikes)).Append(']');
			// extra is appended as-is after a comma, so it must already be JSON members without
			// braces.
			if (extra.Length > 0) sb.Append(',').Append(extra);
			sb.Append('}');
			var line = sb.ToString();
			// The log line carries a "[perf] " prefix before the returned "PERF {...}" text.
			Debug.Log("[perf] " + line);
			return line;
		}
		/// <summary>
		/// frames holds one ms value per measured Update, and allocs one per-frame GC sample.
		/// deepSum is keyed by marker name, and spikes holds ready-made JSON objects.
		/// </summary>
		private readonly List<float> frames = new();
		private readonly List<long> allocs = new();
		private readonly FrameTiming[] timing = new FrameTiming[1];
		private readonly List<(string name, global::Unity.Profiling.ProfilerRecorder recorder)> deep = new();
		private readonly Dictionary<string, double> deepSum = new();
		private string scene = "";
		private readonly List<string> spikes = new();

		/// <summary>
		/// Marker names left out of spike lists only; markersMsPerFrame still includes them.
		/// </summary>
		private static readonly HashSet<string> Totals = new()
		{
			"PlayerLoop", "Main Thread", "CPU Total Frame Time", "CPU Main Thread Frame Time", "CPU Render Thread Frame Time", "GPU Frame Time", "Idle", "BeginJob", "EndJob", "ScheduleJob", "WaitForCompleted", "KickJobs", "ScheduleAllocJob", "Semaphore.WaitForSignal", "Gfx.WaitForGfxCommandsFromMainThread"
		};
	}
	/// <summary>Wall time, allocation per scope, plus whole-frame
	/// allocation: everything allocates somewhere the scopes don't reach.</summary>
	public static class PerfProbe
	{
		/// <summary>
		/// Read when Time creates a scope. A scope made while On is false has no name and measures
		/// nothing, even if On is set before it ends.
		/// </summary>
		public static bool On;
		/// <summary>
		/// Milliseconds per scope name, summed over every use; allocated holds positive heap growth
		/// in bytes per name.
		/// </summary>
		private static readonly System.Collections.Generic.Dictionary<string, double> totals = new();
		private static readonly System.Collections.Generic.Dictionary<string, long> allocated = new();
		/// <summary>
		/// Frame calls since Reset; outside is positive whole-frame heap growth in bytes.
		/// </summary>
		private static int frames;
		private static long outside;
		/// <summary>
		/// Started once for the process; scopes use only tick differences.
		/// </summary>
		private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
		/// <summary>
		/// Scope marker that exists with profiling off too: same code path in
		/// every build; it only measures while profiling is on.
		///
		/// `using (PerfProbe.Time("AssetPipeline.AssetBundle.CreateFromFile"))
		///     return AssetBundle.LoadFromFile(fullPath);`
		/// </summary>
		public static Scope Time(string name) { return new Scope(On ? name : null); }
		/// <summary>Time spent inside `using (PerfProbe.Time("name"))` scopes.</summary>
		public readonly struct Scope : System.IDisposable
		{
			private readonly string name;
			private readonly long start;
			private readonly long heap;
			/// <summary>
			/// Ticks and heap size are read only for a named scope, so an unnamed one costs no
			/// clock or GC query.
			/// </summary>
			public Scope(string name) { this.name = name; start = name != null ? clock.ElapsedTicks : 0; heap = name != null ? System.GC.GetTotalMemory(false) : 0; }
			public void Dispose()
			{
				if (name == null) return; // no clock, no allocation: profiling is off
				// Ticks become ms through Stopwatch.Frequency: 20,000 ticks at 10 MHz add 2 ms.
				totals[name] = (totals.TryGetValue(name, out var total) ? total : 0) + (clock.ElapsedTicks - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
				var grown = System.GC.GetTotalMemory(false) - heap; // a collection between the two reads can run this negative
				// Only growth is added, so a collection inside a scope never subtracts from its
				// total.
				if (grown > 0) allocated[name] = (allocated.TryGetValue(name, out var bytes) ? bytes : 0) + grown;
			}
		}
		/// <summary>
		/// Clearing frameHeap makes the next Frame take a fresh baseline instead of comparing
		/// against a reading from before the reset.
		/// </summary>
		public static void Reset() { totals.Clear(); allocated.Clear(); frames = 0; outside = 0; frameHeap = 0; }
		/// <summary>Once per frame: what the whole frame allocated, scoped or
		/// not. GetTotalMemory moves with the collector, so an unmeasurable
		/// frame counts as nothing rather than as a gain.</summary>
		public static void Frame()
		{
			if (!On) return;
			frames++;
			var now = System.GC.GetTotalMemory(false);
			// The first call after a reset only records the baseline. A drop caused by a
			// collection adds nothing.
			if (frameHeap > 0 && now > frameHeap) outside += now - frameHeap;
			frameHeap = now;
		}
		/// <summary>
		/// Heap size at the previous Frame call; 0 means no baseline yet.
		/// </summary>
		private static long frameHeap;
		/// <summary>One JSON fragment: where the frame time went and what it allocated.</summary>
		public static string Report()
		{
			// Slowest first, divided by frames with a floor of 1, so a report before any Frame
			// call shows totals and not a division by zero.
			var times = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>(totals);
			times.Sort((a, b) => b.Value.CompareTo(a.Value));
			var sb = new System.Text.StringBuilder("\"probeMsPerFrame\":{");
			for (int i = 0; i < times.Count; i++) sb.Append(i > 0 ? "," : "").Append('"').Append(times[i].Key).Append("\":").Append((times[i].Value / System.Math.Max(1, frames)).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
			sb.Append("},\"probeAllocKBPerFrame\":{");
			var allocs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>>(allocated);
			long inScopes = 0;
			foreach (var a in allocs) inScopes += a.Value;
			// The whole-frame total is listed as a pseudo scope "(whole frame)" and sorted
			// together with the named scopes.
			allocs.Add(new System.Collections.Generic.KeyValuePair<string, long>("(whole frame)", outside));
			allocs.Sort((a, b) => b.Value.CompareTo(a.Value));
			for (int i = 0; i < allocs.Count; i++) sb.Append(i > 0 ? "," : "").Append('"').Append(allocs[i].Key).Append("\":").Append((allocs[i].Value / 1024.0 / System.Math.Max(1, frames)).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
			// The result looks like "probeMsPerFrame":{...},"probeAllocKBPerFrame":{...}, with no
			// outer braces.
			return sb.Append('}').ToString();
		}
	}
	/// <summary>
	/// Records the running game to a video file: at a fixed frame rate each
	/// composited frame is captured, read back from the GPU asynchronously and
	/// piped to an ffmpeg process, so the game does not wait for the encoder.
	/// </summary>
	public class TrailerRecorder : MonoBehaviour
	{
		/// <summary>
		/// Clip frame rate, given to ffmpeg as -r and used by Capture to decide how many clip
		/// frames are due.
		/// </summary>
		public const int Fps = 30;
		private System.Diagnostics.Process ffmpeg;
		private System.IO.Stream pipe;
		private RenderTexture target;
		private float startedAt;
		// Each request carries a count because one capture can stand for several
		// clip frames when the game runs slower than the clip; it is written that many times.
		private int framesDue;
		/// <summary>
		/// Clip frames actually written to the pipe, which can lag or fall short of framesDue when
		/// readbacks fail or ffmpeg exits.
		/// </summary>
		private int framesWritten;
		/// <summary>
		/// When set, ffmpeg's filter chain starts with vflip.
		/// </summary>
		private bool flip;
		/// <summary>
		/// Recording lasts exactly while an ffmpeg process is held, from Begin until End.
		/// </summary>
		public bool Recording => ffmpeg != null;
		/// <summary>
		/// Start recording to a file that ffmpeg writes. The size is held to
		/// even numbers: most encoders refuse odd dimensions, and a cropped
		/// pixel column is invisible while a refusal loses the clip.
		/// </summary>
		public void Begin(string file, string ffmpegPath)
		{
			// Starting again finishes the current clip first.
			if (Recording) End();
			// `& ~1` clears the lowest bit: 1919 becomes 1918. The capture and ffmpeg's -s keep
			// the full size; the crop filter trims the last row or column.
			int outW = Screen.width & ~1, outH = Screen.height & ~1;
			target = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
			flip = SelbevanApp.HasArg("-trailer-flip"); // which read is flipped moves with the pipeline
			// ffmpeg reads raw RGBA frames of screen size from stdin ("-i -"), overwrites the
			// output (-y), converts to yuv420p and encodes H.264 with videotoolbox at 24 Mbit/s.
			// Quotes in the file name are escaped for the argument string.
			var args = $"-y -loglevel error -f rawvideo -pix_fmt rgba -s {Screen.width}x{Screen.height} -r {Fps} -i - " +
				$"-vf \"{(flip ? "vflip," : "")}crop={outW}:{outH}:0:0,format=yuv420p\" -c:v h264_videotoolbox -b:v 24M \"{file.Replace("\"", "\\\"")}\"";
			// Standard input is redirected so frames can be written to it; no shell is used.
			var start = new System.Diagnostics.ProcessStartInfo { FileName = ffmpegPath, Arguments = args, UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true };
			ffmpeg = System.Diagnostics.Process.Start(start);
			// Raw byte stream, so frame bytes go in without any text encoding.
			pipe = ffmpeg.StandardInput.BaseStream;
			// Baseline for the due-frame count in Capture.
			startedAt = Time.unscaledTime;
			framesDue = framesWritten = 0;
			StartCoroutine(Capture());
			Debug.Log("[trailer] recording " + file);
		}
		private System.Collections.IEnumerator Capture()
		{
			var endOfFrame = new WaitForEndOfFrame();
			while (Recording)
			{
				yield return endOfFrame;
				if (!Recording) yield break;
				// The count of clip frames that should exist by now. At 0.1 s elapsed it is
				// floor(3) + 1 = 4; with framesDue at 2, this capture is written twice.
				int due = Mathf.FloorToInt((Time.unscaledTime - startedAt) * Fps) + 1;
				// When the game runs faster than the clip, frames are skipped until the next clip
				// frame is due.
				if (due <= framesDue) continue;
				int copies = due - framesDue;
				framesDue = due;
				// The composited, UI-included frame as one rectangle.
				ScreenCapture.CaptureScreenshotIntoRenderTexture(target);
				// copies is captured by value for this request, so a later capture cannot change
				// it. Write runs when the readback completes, frames later.
				UnityEngine.Rendering.AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32, r => Write(r, copies));
			}
		}
		private void Write(UnityEngine.Rendering.AsyncGPUReadbackRequest request, int copies)
		{
			// Readbacks that finish after End, or that fail, are dropped, and framesWritten does
			// not count them.
			if (pipe == null || request.hasError) return;
			var data = request.GetData<byte>();
			var bytes = data.ToArray(); // the native array goes back to the GPU after the callback returns
			try
			{
				// Each copy is one full frame of width × height × 4 bytes, matching the size given
				// to ffmpeg.
				for (int i = 0; i < copies; i++) pipe.Write(bytes, 0, bytes.Length);
				framesWritten += copies;
			}
			catch (System.IO.IOException e) // ffmpeg has gone; the clip is whatever was written
			{
				Debug.Log("[trailer] ffmpeg closed: " + e.Message);
			}
		}
		public void End()
		{
			if (!Recording) return;
			// Let pending readbacks land before the pipe closes.
			UnityEngine.Rendering.AsyncGPUReadback.WaitAllRequests();
			// Closing stdin signals end of input so ffmpeg can finish the file. An IOException
			// here means ffmpeg has already gone.
			try { pipe.Flush(); pipe.Close(); } catch (System.IO.IOException) { }
			// Waits up to 30 seconds; if ffmpeg is still running, the log says so instead of
			// giving an exit code.
			ffmpeg.WaitForExit(30000);
			Debug.Log("[trailer] clip done: " + framesWritten + " frames, exit " + (ffmpeg.HasExited ? ffmpeg.ExitCode.ToString() : "still running"));
			ffmpeg.Dispose();
			ffmpeg = null;
			pipe = null;
			// The capture texture is released and destroyed here because Begin creates a new one
			// for every clip.
			target.Release();
			Destroy(target);
			target = null;
		}
		/// <summary>
		/// Destroying the component finishes any clip in progress.
		/// </summary>
		private void OnDestroy() => End();
	}
}
