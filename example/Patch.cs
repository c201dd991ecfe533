/*
 * Builds one of two fixed node graphs and runs it frame by frame. Reflection puts a Pin<T> object
 * in every pin field of each node and gives each ILogger import a logger that writes to the shared
 * writer. Links and the schedules from Set decide what each input pin holds in a given frame.
 * RunFrame evaluates the nodes in the order they were added, so a linked input reads the output
 * its upstream node wrote earlier in the same frame. It then updates the DirectX 11 resources and
 * pulls audio for the wall time that has passed. Output and Print read the output pins as the last
 * frame left them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FeralTic.DX11;
using FeralTic.DX11.Resources;
using NAudio.Wave;
using SlimDX;
using VVVV.Audio;
using VVVV.Core.Logging;
using VVVV.DX11;
using VVVV.Nodes;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;

namespace Example
{
    /// <summary>
    /// Does vvvv's part for one patch: creates its nodes with their pins, links and logger, runs
    /// frames in real time and reads the output pins.
    /// </summary>
    public class Patch : IDisposable
    {
        /// <summary>
        /// Run paces frames against this rate: frame i must end by (i+1)*1000/60 ms, so frame 0
        /// ends by 16 ms and frame 59 by 1000 ms.
        /// </summary>
        public const int FramesPerSecond = 60;

        /// <summary>
        /// One pin of a node, either an input or an output, with the state RunFrame needs to feed
        /// it and to detect changes.
        /// </summary>
        class PinSlot
        {
            internal string name;
            /// <summary>
            /// A Pin&lt;T&gt; created through reflection. It is reached only through reflection and
            /// IEnumerable, because T is known only at run time.
            /// </summary>
            internal object pin;
            internal Type sliceType;
            /// <summary>
            /// Null marks an output pin. For inputs, DefaultSlice and SlicesAt read the defaults
            /// and the bang flag from it.
            /// </summary>
            internal InputAttribute input;
            /// <summary>
            /// Set only by Link. When it is set, the input copies the upstream output every frame
            /// and its schedule is never read.
            /// </summary>
            internal PinSlot link;
            /// <summary>
            /// Null until the pin's first RunFrame. Frame 0 marks every input changed without
            /// comparing, so this null is never compared.
            /// </summary>
            internal object[] previous;
            // First frame -> slices, for the pins set from the command line
            internal SortedList<int, object[]> schedule = new SortedList<int, object[]>();
        }

        /// <summary>
        /// Inputs and outputs keep the order in which Add finds their fields: the concrete type's
        /// fields first, then each base type's.
        /// </summary>
        class Node
        {
            internal string name;
            internal object instance;
            internal List<PinSlot> inputs = new List<PinSlot>();
            internal List<PinSlot> outputs = new List<PinSlot>();
        }

        /// <summary>
        /// The order of Add is the order of evaluation, so upstream nodes must be added before the
        /// nodes linked to them.
        /// </summary>
        readonly List<Node> _nodes = new List<Node>();
        /// <summary>
        /// Update gets this one context for every node, and Format resolves textures through the
        /// same context.
        /// </summary>
        readonly DX11RenderContext _context = new DX11RenderContext();
        readonly TextWriter _log;
        /// <summary>
        /// Never started before the first PullAudio, so the first pull covers zero seconds. Each
        /// later pull covers the time since the previous one.
        /// </summary>
        readonly Stopwatch _audioClock = new Stopwatch();
        /// <summary>
        /// Null unless WriteAudioTo was called. PullAudio still pulls audio then, but drops the
        /// blocks.
        /// </summary>
        WaveFileWriter _wav;
        /// <summary>
        /// Index of the frame being run. It starts at 0, and the frame numbers given to Set count
        /// on this scale.
        /// </summary>
        int _frame;

        /// <summary>
        /// "player": HapPlayer, HapPlayerState and HapAudio; "reader": HapReader, HapAudioClock,
        /// HapState, HapTexture and HapAudio.
        /// </summary>
        public Patch(string patch, TextWriter log)
        {
            _log = log;
            // Each Link names the upstream node and its output, then the downstream node and its
            // input.
            if (patch == "player")
            {
                Add(new HapPlayerNode());
                Add(new HapPlayerStateNode());
                Add(new HapAudioNode());
                Link("HapPlayer", "State", "HapPlayerState", "HapPlayerState");
                Link("HapPlayer", "Media (HapAudio)", "HapAudio", "Hap Media");
            }
            else if (patch == "reader")
            {
                Add(new HapReaderNode());
                Add(new HapAudioClockNode());
                Add(new HapStateNode());
                Add(new HapTextureNode());
                Add(new HapAudioNode());
                // HapAudioClock sits between the reader and its three consumers, so they all see
                // the media after the clock has evaluated.
                Link("HapReader", "Hap Media", "HapAudioClock", "Hap Media");
                Link("HapAudioClock", "Hap Media", "HapState", "Hap Media");
                Link("HapAudioClock", "Hap Media", "HapTexture", "Hap Media");
                Link("HapAudioClock", "Hap Media", "HapAudio", "Hap Media");
            }
            else
                throw new ArgumentException("Unknown patch " + patch + ": player or reader");
        }

        /// <summary>
        /// Ignores the log type. Every message becomes one line on the shared writer.
        /// </summary>
        class Logger : ILogger
        {
            internal TextWriter writer;

            public void Log(LogType logType, string message)
            {
                // The lock is taken on the writer, not on this Logger, so separate Logger
                // instances, including the ones Guard creates, still write whole lines one at a
                // time.
                lock (writer)
                    writer.WriteLine(message);
            }
        }

        void Add(object instance)
        {
            var node = new Node { instance = instance, name = instance.GetType().GetCustomAttribute<PluginInfoAttribute>().Name };
            // DeclaredOnly together with the walk up BaseType sees each field once, including
            // private fields declared in base classes.
            for (var type = instance.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (field.GetCustomAttribute<ImportAttribute>() != null && field.FieldType == typeof(ILogger))
                        field.SetValue(instance, new Logger { writer = _log });

                    // GetCustomAttribute returns attributes of type OutputAttribute or of a type
                    // derived from it. The cast to InputAttribute below decides which list the pin
                    // joins.
                    var attribute = field.GetCustomAttribute<OutputAttribute>();
                    if (attribute == null)
                        continue;
                    // The slice type is the field type's first generic argument. The Pin<> built
                    // from it must be assignable to the field, or SetValue throws.
                    var sliceType = field.FieldType.GetGenericArguments()[0];
                    var slot = new PinSlot { name = attribute.Name, sliceType = sliceType, input = attribute as InputAttribute };
                    slot.pin = Activator.CreateInstance(typeof(Pin<>).MakeGenericType(sliceType));
                    field.SetValue(instance, slot.pin);
                    if (slot.input != null)
                    {
                        // An input holds one default slice at once, so a node that reads its
                        // inputs in OnImportsSatisfied never sees an empty pin.
                        Write(slot, new[] { DefaultSlice(slot) });
                        node.inputs.Add(slot);
                    }
                    else
                        node.outputs.Add(slot);
                }
            }
            (instance as IPartImportsSatisfiedNotification)?.OnImportsSatisfied();
            _nodes.Add(node);
        }

        Node NodeNamed(string name)
        {
            // The first match wins. Node names come from PluginInfo, and each patch adds each node
            // once.
            return _nodes.Find(n => n.name == name) ?? throw new ArgumentException("No node " + name + " in this patch");
        }

        static PinSlot PinNamed(List<PinSlot> pins, Node node, string name)
        {
            return pins.Find(p => p.name == name) ?? throw new ArgumentException("No pin " + node.name + "." + name);
        }

        void Link(string fromNode, string output, string toNode, string input)
        {
            var from = NodeNamed(fromNode);
            var to = NodeNamed(toNode);
            // An input keeps only its last link. An unknown node or pin throws ArgumentException.
            PinNamed(to.inputs, to, input).link = PinNamed(from.outputs, from, output);
        }

        /// <summary>
        /// "[FRAME:]NODE.PIN=VALUE[,VALUE...]": the slices hold from that frame (0 without one) on;
        /// on a bang pin only in that frame.
        /// </summary>
        public void Set(string assignment)
        {
            // "5:HapReader.Path=a,b" gives frame 5 and leaves "HapReader.Path=a,b". In
            // "HapReader.Path=C:\x" the text before the colon is not all digits, so it is not read
            // as a frame. A colon in first place is never a frame.
            int frame = 0;
            int colon = assignment.IndexOf(':');
            if (colon > 0 && assignment.Take(colon).All(char.IsDigit))
            {
                frame = int.Parse(assignment.Substring(0, colon), CultureInfo.InvariantCulture);
                assignment = assignment.Substring(colon + 1);
            }
            // The first dot ends the node name. A value may hold dots, but "A=1.5" has its first
            // dot after the '=' and is rejected.
            int dot = assignment.IndexOf('.');
            int equals = assignment.IndexOf('=');
            if (dot < 0 || equals < dot)
                throw new ArgumentException("Not NODE.PIN=VALUE: " + assignment);

            var node = NodeNamed(assignment.Substring(0, dot));
            var slot = PinNamed(node.inputs, node, assignment.Substring(dot + 1, equals - dot - 1));
            var values = assignment.Substring(equals + 1).Split(',');
            // A second assignment for the same frame replaces the first. "a,,b" gives three
            // slices, the middle one empty, and an empty string that cannot convert to the slice
            // type throws FormatException.
            slot.schedule[frame] = values.Select(v => Parse(slot.sliceType, v)).ToArray();
        }

        static object Parse(Type type, string value)
        {
            if (type == typeof(string))
                return value;
            // Only "1" and "true" in any case give true. Every other text, "yes" included, gives
            // false.
            if (type == typeof(bool))
                return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
            // Enum.Parse is case-sensitive here and also accepts numbers.
            if (type.IsEnum)
                return Enum.Parse(type, value);
            // Uses the invariant culture, so "0.5" parses and "0,5" does not.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        static object DefaultSlice(PinSlot slot)
        {
            var type = slot.sliceType;
            if (type == typeof(string))
                return "";
            // True when either the boolean default or the numeric default is set.
            if (type == typeof(bool))
                return slot.input.DefaultBoolean || slot.input.DefaultValue != 0;
            // Without a named entry, it takes the first value Enum.GetValues lists, which is the
            // lowest value.
            if (type.IsEnum)
                return slot.input.DefaultEnumEntry != null ? Enum.Parse(type, slot.input.DefaultEnumEntry) : Enum.GetValues(type).GetValue(0);
            if (type.IsPrimitive)
                return Convert.ChangeType(slot.input.DefaultValue, type, CultureInfo.InvariantCulture);
            // Every other type, such as textures or media, starts as a null slice.
            return null;
        }

        object[] SlicesAt(PinSlot slot)
        {
            if (slot.link != null)
                return Read(slot.link);
            // The newest setting from this frame back; a bang's only in its own frame
            var set = slot.schedule.LastOrDefault(s => s.Key <= _frame);
            // A bang scheduled for frame 60 gives its slices in frame 60 and the default from
            // frame 61 on. A bang set for a frame that has already run never fires.
            if (set.Value == null || (slot.input.IsBang && set.Key != _frame))
                return new[] { DefaultSlice(slot) };
            return set.Value;
        }

        static object[] Read(PinSlot slot)
        {
            return ((IEnumerable)slot.pin).Cast<object>().ToArray();
        }

        static void Write(PinSlot slot, object[] slices)
        {
            var type = slot.pin.GetType();
            // SliceCount is set first, so the pin is resized before the indexer writes into it.
            type.GetProperty("SliceCount").SetValue(slot.pin, slices.Length);
            var indexer = type.GetProperty("Item");
            for (int i = 0; i < slices.Length; i++)
                indexer.SetValue(slot.pin, slices[i], new object[] { i });
        }

        /// <summary>
        /// One frame as vvvv's main loop runs it: every node evaluated in patch order, upstream
        /// first, then the DirectX 11 nodes updated.
        /// </summary>
        public void RunFrame()
        {
            foreach (var node in _nodes)
            {
                foreach (var slot in node.inputs)
                {
                    var slices = SlicesAt(slot);
                    // Compared slice by slice with Equals. A linked input whose upstream output
                    // repeats the same objects reads as unchanged.
                    slot.pin.GetType().GetProperty("IsChanged").SetValue(slot.pin, _frame == 0 || !slices.SequenceEqual(slot.previous));
                    slot.previous = slices;
                    Write(slot, slices);
                }
                // Any empty input makes the spread empty
                int spreadMax = node.inputs.Any(s => s.previous.Length == 0) ? 0 : node.inputs.Max(s => s.previous.Length);
                Guard(node, () => ((IPluginEvaluate)node.instance).Evaluate(spreadMax));
            }
            // Updates run after every node has evaluated, so resources reflect this frame's
            // outputs.
            foreach (var node in _nodes)
                Guard(node, () => (node.instance as IDX11ResourceHost)?.Update(_context));
            PullAudio();
            // Incremented last, so the first RunFrame runs as frame 0.
            _frame++;
        }

        /// <summary>
        /// As vvvv does, a node that throws is reported and the patch runs on.
        /// </summary>
        void Guard(Node node, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // Logs only the exception's type name and message, not the stack, and the next
                // node still runs.
                new Logger { writer = _log }.Log(LogType.Error, node.name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Writes what the audio device pulls to a WAV file, until the patch is disposed.
        /// </summary>
        public void WriteAudioTo(string path)
        {
            // Samples are 32-bit float, at the engine's sample rate and with the device's output
            // channel count, matching the blocks that PullAudio writes.
            var format = WaveFormat.CreateIeeeFloatWaveFormat(AudioService.Engine.Settings.SampleRate, AudioService.Engine.AsioOut.NumberOfOutputChannels);
            _wav = new WaveFileWriter(path, format);
        }

        /// <summary>
        /// The device pulls the signals of the Audio Out pins for the time since the last frame.
        /// </summary>
        void PullAudio()
        {
            // Collects every MultiChannelSignal slice from every output that can hold one. OfType
            // drops null slices.
            var signals = _nodes.SelectMany(n => n.outputs)
                                .Where(slot => typeof(MultiChannelSignal).IsAssignableFrom(slot.sliceType))
                                .SelectMany(Read).OfType<MultiChannelSignal>().ToList();
            // The device pulls as much audio as wall time has passed, not a fixed amount per
            // frame.
            double seconds = _audioClock.Elapsed.TotalSeconds;
            _audioClock.Restart();
            foreach (var block in AudioService.Engine.AsioOut.Pull(signals, seconds))
            {
                // Blocks are still pulled without a file, so the device advances either way.
                if (_wav == null)
                    continue;
                // Blocks are indexed block[channel][sample]. Two channels of 512 samples give 1024
                // floats. Index i takes channel i % 2 and sample i / 2, giving L0 R0 L1 R1.
                var interleaved = new float[block.Length * block[0].Length];
                for (int i = 0; i < interleaved.Length; i++)
                    interleaved[i] = block[i % block.Length][i / block.Length];
                _wav.WriteSamples(interleaved, 0, interleaved.Length);
            }
        }

        public void Run(int frames)
        {
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < frames; i++)
            {
                RunFrame();
                // The target is measured from the start of the run, so sleep errors do not add up.
                // A frame that runs late skips its wait, and Run(0) runs nothing.
                int wait = (int)((i + 1) * 1000L / FramesPerSecond - clock.ElapsedMilliseconds);
                if (wait > 0)
                    Thread.Sleep(wait);
            }
        }

        /// <summary>
        /// The slices of an output pin, as Print writes them.
        /// </summary>
        public string[] Output(string node, string pin)
        {
            var n = NodeNamed(node);
            // Looks only among outputs, so an input pin name throws ArgumentException.
            return Read(PinNamed(n.outputs, n, pin)).Select(Format).ToArray();
        }

        string Format(object slice)
        {
            switch (slice)
            {
                case null:
                    return "null";
                case bool b:
                    // "1" and "0" match what Parse accepts on input.
                    return b ? "1" : "0";
                case float f:
                    // At most three decimals: 2f prints "2" and 0.04f prints "0.04".
                    return f.ToString("0.###", CultureInfo.InvariantCulture);
                case Vector2 v:
                    return v.X.ToString(CultureInfo.InvariantCulture) + "x" + v.Y.ToString(CultureInfo.InvariantCulture);
                case DX11Resource<DX11Texture2D> resource:
                    var texture = resource[_context];
                    // A resource that holds nothing for this context prints "null". Otherwise it
                    // prints size and format, such as "64x32 ...".
                    return texture == null ? "null" : texture.Width + "x" + texture.Height + " " + texture.Format;
                default:
                    return Convert.ToString(slice, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Every output pin of every node, one line each: NODE.PIN = slice, slice
        /// </summary>
        public void Print(TextWriter writer)
        {
            // Lists pins in node order, then in pin order.
            foreach (var node in _nodes)
                foreach (var slot in node.outputs)
                    writer.WriteLine(node.name + "." + slot.name + " = " + string.Join(", ", Output(node.name, slot.name)));
        }

        public void Dispose()
        {
            foreach (var node in _nodes)
                (node.instance as IDisposable)?.Dispose();
            // The WAV file is closed only here, after the nodes, so it should be read only after
            // Dispose.
            _wav?.Dispose();
        }
    }
}
