// Stands in for the Unity engine: audio mixers as stores of groups and exposed values; nothing is heard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        internal string Path;
    }

    public class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> _groups = new();
        readonly Dictionary<string, float> _values = new();

        /// A mixer with groups at the given paths ("Master", "Master/Sfx", ...).
        public AudioMixer(params string[] groupPaths)
        {
            foreach (var path in groupPaths)
                _groups.Add(new AudioMixerGroup { Path = path, name = path.Split('/').Last() });
        }

        /// Groups whose path contains subPath, as the engine matches them.
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            _groups.Where(g => g.Path.Contains(subPath, StringComparison.Ordinal)).ToArray();

        public bool SetFloat(string name, float value)
        {
            _values[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => _values.TryGetValue(name, out value);
    }
}
