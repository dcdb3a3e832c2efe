// A stand-in for NAudio.Wasapi's device classes, for the tests build only: the members
// SpeakerSync calls, with NAudio's signatures, over the devices in Endpoints.
using System.Collections;
using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

[Flags]
public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

public enum Role { Console, Multimedia, Communications }

public struct PropertyKey(Guid formatId, int propertyId)
{
    public Guid formatId = formatId;
    public int propertyId = propertyId;
}

public static class PropertyKeys
{
    public static readonly PropertyKey PKEY_AudioEndpoint_FormFactor = new(new Guid("1da5d803-d492-4edd-8c23-e0c0ffee7f0e"), 0);
}

public readonly struct PropertyStoreProperty(object value)
{
    public object Value { get; } = value;
}

/// <summary>A device's properties: only its form factor, 9 for a display's speakers, 1 otherwise.</summary>
public sealed class PropertyStore(Endpoint endpoint)
{
    public bool Contains(PropertyKey key) => key.Equals(PropertyKeys.PKEY_AudioEndpoint_FormFactor);

    public PropertyStoreProperty this[PropertyKey key] =>
        Contains(key) ? new((uint)(endpoint.Display ? 9 : 1)) : throw new COMException("No such property.");
}

public sealed class MMDeviceEnumerator : IDisposable
{
    public MMDevice GetDevice(string id) =>
        new(Endpoints.Find(id) ?? throw new COMException("Element not found.", unchecked((int)0x80070490)));

    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow flow, DeviceState states)
    {
        lock (Endpoints.Gate)
            return Endpoints.All.Where(e => (flow == DataFlow.All || e.Flow == flow) && (e.State & states) != 0)
                .Select(e => new MMDevice(e)).ToList();
    }

    /// <summary>
    /// The role is ignored in this stub, which has one default output and one default microphone,
    /// while Windows keeps a default for each role.
    /// </summary>
    public bool HasDefaultAudioEndpoint(DataFlow flow, Role role) => Default(flow) is not null;

    public MMDevice GetDefaultAudioEndpoint(DataFlow flow, Role role) =>
        new(Default(flow) ?? throw new COMException("Element not found.", unchecked((int)0x80070490)));

    static Endpoint? Default(DataFlow flow) =>
        (flow == DataFlow.Render ? Endpoints.DefaultOutput : Endpoints.DefaultMicrophone) is { } id ? Endpoints.Find(id) : null;

    public void Dispose() { }
}

public sealed class MMDevice(Endpoint endpoint) : IDisposable
{
    public string ID => endpoint.Id;
    public string FriendlyName => endpoint.Name;
    public DeviceState State => endpoint.State;
    public PropertyStore Properties { get; } = new(endpoint);
    public AudioEndpointVolume AudioEndpointVolume { get; } = new(endpoint);
    public AudioSessionManager AudioSessionManager { get; } = new(endpoint);

    public AudioClient CreateAudioClient() => new(endpoint);

    public void Dispose() { }
}

public sealed class AudioEndpointVolume(Endpoint endpoint)
{
    public bool Mute { get => endpoint.Muted; set => endpoint.Muted = value; }
}

public sealed class AudioSessionManager(Endpoint endpoint)
{
    public SessionCollection Sessions => new(endpoint.Sessions);
}

public sealed class SessionCollection(AudioSessionControl[] sessions)
{
    public int Count => sessions.Length;
    public AudioSessionControl this[int index] => sessions[index];
}

/// <summary>One program's sound on an output.</summary>
public sealed class AudioSessionControl(uint processId)
{
    public uint GetProcessID => processId;
    public SimpleAudioVolume SimpleAudioVolume { get; } = new();
}

public sealed class SimpleAudioVolume
{
    public bool Mute { get; set; }
}
