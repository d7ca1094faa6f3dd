using NAudio.Midi;
using Theater.Windows.Models;

namespace Theater.Windows.Services;

public sealed record MidiDeviceInfo(uint Index, string Name);

/// <summary>
/// Listens on every MIDI input, learns and fires the mappings stored in the settings. Its events are
/// raised on the MIDI driver's thread: subscribers marshal to the UI themselves.
/// </summary>
public sealed class MidiManager : IDisposable
{
    private readonly LocalSettings settings;
    // Several inputs call back on their own threads while the UI reads state and toggles learning.
    private readonly object gate = new();
    private readonly List<MidiIn> inputs = [];
    private bool disposed;

    public MidiManager(LocalSettings settings)
    {
        this.settings = settings;
        RefreshInputs();
    }

    public IReadOnlyList<MidiDeviceInfo> Devices { get; private set; } = [];

    public string Status { get; private set; } = "";

    public string LastMessage { get; private set; } = "";

    public string? LearningTarget { get; private set; }

    public event Action? StateChanged;

    public event Action<string>? TargetTriggered;

    public MidiMapping? Mapping(string target)
    {
        lock (gate) return settings.MidiMappings.FirstOrDefault(item => item.Target == target);
    }

    public void ToggleLearning(string target)
    {
        lock (gate) LearningTarget = LearningTarget == target ? null : target;
        StateChanged?.Invoke();
    }

    public void Clear(string target)
    {
        lock (gate)
        {
            settings.MidiMappings.RemoveAll(item => item.Target == target);
            LocalSettingsService.Save(settings);
        }
        StateChanged?.Invoke();
    }

    /// <summary>Closes the open inputs and opens every input present now, so a controller plugged in
    /// after start becomes usable.</summary>
    public void RefreshInputs()
    {
        // Inputs open and close outside the lock: a driver callback waiting on it could otherwise
        // hold up the close.
        List<MidiIn> old;
        lock (gate)
        {
            if (disposed) return;
            old = [.. inputs];
            inputs.Clear();
        }
        Close(old);
        var opened = new List<MidiIn>();
        var devices = new List<MidiDeviceInfo>();
        var errors = new List<string>();
        try
        {
            for (var index = 0; index < MidiIn.NumberOfDevices; index++)
            {
                var device = new MidiDeviceInfo((uint)index, MidiIn.DeviceInfo(index).ProductName);
                MidiIn? input = null;
                try
                {
                    input = new MidiIn(index);
                    input.MessageReceived += (_, e) => Received(device, e.MidiEvent);
                    input.Start();
                    opened.Add(input);
                    devices.Add(device);
                }
                catch (Exception ex)
                {
                    input?.Dispose();
                    // Usually another program holds the port; the other inputs still open.
                    DiagnosticLog.Write($"MIDI input {device.Name} could not be opened", ex);
                    errors.Add($"{device.Name}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("MIDI inputs could not be listed", ex);
            errors.Add(ex.Message);
        }
        lock (gate)
        {
            if (!disposed)
            {
                inputs.AddRange(opened);
                opened.Clear();
                Devices = devices;
                Status = (devices.Count switch
                {
                    0 => "No MIDI input found",
                    1 => "1 MIDI input",
                    var count => $"{count} MIDI inputs"
                }) + (errors.Count > 0 ? " · could not open " + string.Join("; ", errors) : "");
            }
        }
        Close(opened);
        StateChanged?.Invoke();
    }

    private void Received(MidiDeviceInfo device, MidiEvent midiEvent)
    {
        // Note On with velocity 0 arrives as a plain NoteEvent, like Note Off: both are releases.
        MidiInputMessage? parsed = midiEvent switch
        {
            NoteEvent note when note.CommandCode is MidiCommandCode.NoteOn or MidiCommandCode.NoteOff =>
                new(device.Index, device.Name, MidiMessageKinds.Note, note.Channel, note.NoteNumber,
                    note.CommandCode == MidiCommandCode.NoteOn ? note.Velocity : 0),
            ControlChangeEvent control =>
                new(device.Index, device.Name, MidiMessageKinds.ControlChange, control.Channel, (int)control.Controller, control.ControllerValue),
            _ => null
        };
        if (parsed is not { } message) return;
        var triggered = new List<string>();
        lock (gate)
        {
            if (disposed) return;
            var mapping = new MidiMapping
            {
                DeviceID = message.DeviceID,
                DeviceName = message.DeviceName,
                Kind = message.Kind,
                Channel = message.Channel,
                Number = message.Number
            };
            LastMessage = $"{mapping.Label} · {message.Value}";
            if (message.IsPressed && LearningTarget is { } target)
            {
                // One input drives one target, and a target has one input.
                mapping.Target = target;
                settings.MidiMappings.RemoveAll(item => item.Target == target || item.SameInput(mapping));
                settings.MidiMappings.Add(mapping);
                LearningTarget = null;
                LocalSettingsService.Save(settings);
            }
            else if (message.IsPressed)
            {
                triggered.AddRange(settings.MidiMappings.Where(item => item.Matches(message)).Select(item => item.Target));
            }
        }
        StateChanged?.Invoke();
        foreach (var target in triggered) TargetTriggered?.Invoke(target);
    }

    private static void Close(List<MidiIn> closing)
    {
        foreach (var input in closing)
        {
            try
            {
                input.Stop();
                input.Dispose();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("MIDI input could not be closed", ex);
            }
        }
    }

    public void Dispose()
    {
        List<MidiIn> closing;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            closing = [.. inputs];
            inputs.Clear();
        }
        Close(closing);
    }
}
