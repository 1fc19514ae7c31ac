// Stand-in for the Input System's InputSystem: the device list, state events applied at the start of each frame,
// device-change and any-button notifications. A Keyboard and a Mouse are present from the start, as on a desktop.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected }

    public static partial class InputSystem
    {
        sealed class Presses : IObservable<InputControl>
        {
            internal readonly List<IObserver<InputControl>> observers = new List<IObserver<InputControl>>();

            public IDisposable Subscribe(IObserver<InputControl> observer)
            {
                observers.Add(observer);
                return new Unsubscriber(() => observers.Remove(observer));
            }
        }

        static readonly List<InputDevice> s_devices = new List<InputDevice>();
        static InputDevice[] s_deviceArray = new InputDevice[0];
        static readonly List<(InputDevice device, object state)> s_queue = new List<(InputDevice, object)>();
        static readonly Presses s_presses = new Presses();
        static int s_nextId = 1;
        static bool s_ready;
        internal static int StandInUpdate;

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static IObservable<InputControl> onAnyButtonPress => s_presses;

        internal static void StandInEnsure()
        {
            if (s_ready) return;
            s_ready = true;
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            StandInEnsure();
            var device = Activator.CreateInstance<TDevice>();
            string baseName = name ?? typeof(TDevice).Name;
            device.name = baseName;
            for (int n = 1; s_devices.Exists(d => d.name == device.name); n++) device.name = baseName + n;
            device.displayName = baseName;
            AddDevice(device);
            return device;
        }

        /// <summary>Adds the device (or puts a removed one back), makes it current and reports it Added.</summary>
        public static void AddDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            StandInEnsure();
            if (device.added) throw new InvalidOperationException($"Device '{device.name}' has already been added to the system");
            if (device.deviceId == InputDevice.InvalidDeviceId) device.deviceId = s_nextId++;
            device.name ??= device.GetType().Name;
            device.displayName ??= device.name;
            device.added = true;
            s_devices.Add(device);
            s_deviceArray = s_devices.ToArray();
            device.StandInOnAdded();
            device.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException($"Device '{device.name}' has not been added to the system");
            device.added = false;
            s_devices.Remove(device);
            s_deviceArray = s_devices.ToArray();
            device.StandInOnRemoved();
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        /// <summary>Queues the device's whole new state; it takes effect at the start of the next frame.</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException($"Cannot queue state event for device '{device.name}' because it has not been added to the system");
            if (!(state is GamepadState && device is Gamepad) && !(state is KeyboardState && device is Keyboard))
                throw new ArgumentException($"A {typeof(TState).Name} does not fit device '{device.name}' ({device.GetType().Name})", nameof(state));
            s_queue.Add((device, state));
        }

        /// <summary>Start of a frame: queued state events, then the player's presses (UnityEngine.StandIn.Keys), take effect;
        /// a button's wasPressedThisFrame/wasReleasedThisFrame hold for this frame only.</summary>
        internal static void StandInBeginFrame()
        {
            StandInEnsure();
            StandInUpdate++;
            foreach (var d in s_deviceArray)
                if (d is Mouse m) { m.delta.Set(Vector2.zero); m.scroll.Set(Vector2.zero); }
            var queued = s_queue.ToArray();
            s_queue.Clear();
            foreach (var (device, state) in queued)
            {
                if (!device.added) continue;
                if (state is GamepadState g) g.StandInApply((Gamepad)device);
                else if (state is KeyboardState k) k.StandInApply((Keyboard)device);
            }
            UnityEngine.StandIn.Keys.StandInApply();
            foreach (var d in s_deviceArray)
                if (d is Keyboard kb) kb.StandInSync();
        }

        internal static void StandInButtonPressed(ButtonControl button)
        {
            foreach (var o in s_presses.observers.ToArray()) o.OnNext(button);
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>A read-only view of an array.</summary>
    public readonly partial struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;
        public ReadOnlyArray(TValue[] array) { this.array = array; }
        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];
        public TValue[] ToArray() => array == null ? new TValue[0] : (TValue[])array.Clone();
        public IEnumerator<TValue> GetEnumerator() { for (int i = 0; i < Count; i++) yield return array[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class Observable
    {
        sealed class ActionObserver<TValue> : IObserver<TValue>
        {
            readonly Action<TValue> action;
            public ActionObserver(Action<TValue> action) { this.action = action; }
            public void OnNext(TValue value) => action(value);
            public void OnCompleted() { }
            public void OnError(Exception error) => Debug.LogException(error);
        }

        public static IDisposable Call<TValue>(this IObservable<TValue> source, Action<TValue> action) =>
            source.Subscribe(new ActionObserver<TValue>(action));
    }

    sealed class Unsubscriber : IDisposable
    {
        Action undo;
        public Unsubscriber(Action undo) { this.undo = undo; }
        public void Dispose() { undo?.Invoke(); undo = null; }
    }
}
