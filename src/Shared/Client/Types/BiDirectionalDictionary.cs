using System.Collections.Generic;

namespace Shared.Client.Types
{
    /// <summary>
    /// Two-way map between objects and ids. Adding overwrites the earlier pairing of the id or the
    /// object. Thread-safe.
    /// </summary>
    public class BiDirectionalDictionary<T> where T : class
    {
        private readonly Dictionary<string, T> _byId = new Dictionary<string, T>();
        private readonly Dictionary<T, string> _byObject = new Dictionary<T, string>();

        public void AddObject(T obj, string id)
        {
            lock (_byId)
            {
                if (_byId.TryGetValue(id, out var oldObject))
                    _byObject.Remove(oldObject);
                if (_byObject.TryGetValue(obj, out var oldId))
                    _byId.Remove(oldId);
                _byId[id] = obj;
                _byObject[obj] = id;
            }
        }

        public T GetObject(string id)
        {
            lock (_byId)
            {
                return id != null && _byId.TryGetValue(id, out var obj) ? obj : null;
            }
        }
    }
}
