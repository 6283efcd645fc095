// Stand-in for Devices.KeyHook, the keyboard hook that reads what a QR scanner or card reader
// types. Written from the plug-in's calls; no hook is installed. As with a system-wide hook, what
// is typed on the device reaches every live listener: Type() feeds the keystrokes, and a line
// ended by Enter is raised as NewText on each listener.
using System;
using System.Collections.Generic;
using System.Text;

namespace Devices.KeyHook
{
    public class NewStringEventArgs : EventArgs
    {
        public NewStringEventArgs(string text) { Text = text; }
        public string Text { get; }
    }

    public class KeyboardListener
    {
        private static readonly List<WeakReference<KeyboardListener>> Listeners = new List<WeakReference<KeyboardListener>>();
        private readonly StringBuilder _buffer = new StringBuilder();

        public event EventHandler<NewStringEventArgs> NewText;

        public KeyboardListener()
        {
            lock (Listeners) Listeners.Add(new WeakReference<KeyboardListener>(this));
        }

        /// <summary>Drops the keystrokes gathered since the last line.</summary>
        public void Clear()
        {
            lock (_buffer) _buffer.Clear();
        }

        /// <summary>Keystrokes from the device; '\n' or '\r' ends a line.</summary>
        public static void Type(string keys)
        {
            var live = new List<KeyboardListener>();
            lock (Listeners)
            {
                Listeners.RemoveAll(r => !r.TryGetTarget(out _));
                foreach (var reference in Listeners)
                    if (reference.TryGetTarget(out var listener)) live.Add(listener);
            }
            foreach (var listener in live) listener.Receive(keys);
        }

        private void Receive(string keys)
        {
            foreach (var key in keys)
            {
                string line = null;
                lock (_buffer)
                {
                    if (key != '\n' && key != '\r')
                        _buffer.Append(key);
                    else if (_buffer.Length > 0)
                    {
                        line = _buffer.ToString();
                        _buffer.Clear();
                    }
                }
                if (line != null) NewText?.Invoke(this, new NewStringEventArgs(line));
            }
        }
    }
}
