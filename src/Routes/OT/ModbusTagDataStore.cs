using System;
using System.Collections.Generic;
using NModbus;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// The data store a MODBUS_SERVER route exposes to masters: four tables of declared
    /// addresses (one per Modbus bank). The engine declares each tag's addresses and writes
    /// broker values with SetInternal; masters read any address (undeclared ones read as 0)
    /// and may write only addresses declared writable. Master writes are reported through the
    /// trace hook (message, rejected).
    /// </summary>
    public sealed class ModbusTagDataStore : ISlaveDataStore
    {
        public ModbusTagDataStore(Action<string, bool> trace)
        {
            Coils = new TagPointSource<bool>("coil", trace);
            Discretes = new TagPointSource<bool>("discrete input", trace);
            Holding = new TagPointSource<ushort>("holding register", trace);
            Input = new TagPointSource<ushort>("input register", trace);
        }

        public TagPointSource<bool> Coils { get; }
        public TagPointSource<bool> Discretes { get; }
        public TagPointSource<ushort> Holding { get; }
        public TagPointSource<ushort> Input { get; }

        IPointSource<bool> ISlaveDataStore.Coils => Coils;
        IPointSource<bool> ISlaveDataStore.DiscreteInputs => Discretes;
        IPointSource<ushort> ISlaveDataStore.HoldingRegisters => Holding;
        IPointSource<ushort> ISlaveDataStore.InputRegisters => Input;
    }

    /// <summary>One Modbus table of a <see cref="ModbusTagDataStore"/>.</summary>
    public sealed class TagPointSource<T> : IPointSource<T>
    {
        private readonly string _bank;
        private readonly Action<string, bool> _trace;
        private readonly object _lock = new object();
        private readonly Dictionary<ushort, T> _values = new Dictionary<ushort, T>();
        private readonly HashSet<ushort> _writable = new HashSet<ushort>();

        public TagPointSource(string bank, Action<string, bool> trace)
        {
            _bank = bank;
            _trace = trace;
        }

        /// <summary>Declares an address (value 0/false); writable lets masters write it.</summary>
        public void Declare(ushort address, bool writable)
        {
            lock (_lock)
            {
                if (!_values.ContainsKey(address)) _values[address] = default;
                if (writable) _writable.Add(address);
            }
        }

        /// <summary>Broker-side write: no writable check, no trace.</summary>
        public void SetInternal(ushort address, T value)
        {
            lock (_lock) _values[address] = value;
        }

        public T GetInternal(ushort address)
        {
            lock (_lock) return _values.TryGetValue(address, out var v) ? v : default;
        }

        public T[] ReadPoints(ushort startAddress, ushort numberOfPoints)
        {
            var points = new T[numberOfPoints];
            lock (_lock)
            {
                for (int i = 0; i < numberOfPoints; i++)
                    points[i] = _values.TryGetValue((ushort)(startAddress + i), out var v) ? v : default;
            }
            return points;
        }

        public void WritePoints(ushort startAddress, T[] points)
        {
            lock (_lock)
            {
                for (int i = 0; i < points.Length; i++)
                {
                    var address = (ushort)(startAddress + i);
                    if (!_writable.Contains(address))
                    {
                        _trace?.Invoke($"Master write to {_bank} {startAddress} (count {points.Length}) rejected: address {address} is not writable.", true);
                        throw new ArgumentOutOfRangeException(nameof(startAddress), $"{_bank} {address} is not writable");
                    }
                }
                for (int i = 0; i < points.Length; i++)
                    _values[(ushort)(startAddress + i)] = points[i];
            }
            _trace?.Invoke($"Master wrote {_bank} {startAddress} (count {points.Length}): {string.Join(",", points)}.", false);
        }
    }
}
