using System;
using System.Collections.Generic;

namespace ValheimVisuals
{
    // Tracks who a writable value currently belongs to so that restoration can tell us
    // apart from the game rewriting it. Restore puts the vanilla value back only while
    // the value is still what we wrote - if the game has taken it, the result is theirs
    // to keep. Plain reads/writes, not Unity-specific - usable over any GetValue/SetValue
    // pair.
    internal sealed class OwnedSetting<T>
    {
        private readonly Func<T> _read;
        private readonly Action<T> _write;
        private T _vanilla;
        private T _lastWritten;
        private bool _owned;

        public OwnedSetting(Func<T> read, Action<T> write)
        {
            _read = read;
            _write = write;
        }

        public void Apply(bool use, T value)
        {
            if (!use)
            {
                Restore();
                return;
            }
            T current = _read();
            // The game has rewritten this since we last wrote it, which makes what it
            // wrote the best available vanilla value to restore if this stops applying.
            // Also true when we never owned it.
            if (!_owned || !EqualityComparer<T>.Default.Equals(current, _lastWritten))
            {
                _vanilla = current;
                _owned = true;
            }
            _write(value);
            _lastWritten = value;
        }

        public void Restore()
        {
            if (!_owned) return;
            if (EqualityComparer<T>.Default.Equals(_read(), _lastWritten)) _write(_vanilla);
            _owned = false;
        }

        // Lets go - the game wrote the value without anyone asking for it, so what it
        // holds now is the best vanilla value available. Only for settings the game
        // rewrites in bulk (QualitySettings); the next Apply recaptures.
        public void Disown()
        {
            _owned = false;
        }
    }
}
