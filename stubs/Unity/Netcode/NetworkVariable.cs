// Stand-in for the engine: Netcode's NetworkVariable and NetworkList in one world. A write that changes the
// value fires OnValueChanged / OnListChanged at once. Not [Serializable], so a cloned object keeps fresh ones.
using System.Collections;
using System.Collections.Generic;

namespace Unity.Netcode
{
    /// <summary>
    /// Netcode's synchronised value and list are held as local containers. A write equal to the
    /// stored value is skipped, and any other write raises its change callback at once on the
    /// caller's side.
    /// </summary>
    public enum NetworkVariableReadPermission
    {
        Everyone,
        Owner,
    }

    public enum NetworkVariableWritePermission
    {
        Server,
        Owner,
    }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        // A field, as in the engine: callers add and remove with += and -=.
        public OnValueChangedDelegate OnValueChanged;

        T value;

        // Permissions are accepted; in one world every write is the server's.
        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType : byte
        {
            Add,
            Insert,
            Remove,
            RemoveAt,
            Value,
            Clear,
            Full,
        }

        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> : IEnumerable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

        public event OnListChangedDelegate OnListChanged;

        readonly List<T> list = new List<T>();

        public NetworkList() { }

        public int Count => list.Count;

        public T this[int index]
        {
            get => list[index];
            set
            {
                T previous = list[index];
                if (EqualityComparer<T>.Default.Equals(previous, value)) return;
                list[index] = value;
                Raise(NetworkListEvent<T>.EventType.Value, value, previous, index);
            }
        }

        public void Add(T item)
        {
            list.Add(item);
            Raise(NetworkListEvent<T>.EventType.Add, item, default, list.Count - 1);
        }

        public void RemoveAt(int index)
        {
            T removed = list[index];
            list.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.RemoveAt, removed, default, index);
        }

        public void Clear()
        {
            list.Clear();
            Raise(NetworkListEvent<T>.EventType.Clear, default, default, 0);
        }

        public IEnumerator<T> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();

        void Raise(NetworkListEvent<T>.EventType type, T value, T previous, int index)
        {
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Value = value, PreviousValue = previous, Index = index });
        }
    }
}
