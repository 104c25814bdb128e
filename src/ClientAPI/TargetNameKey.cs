/*
 * Provides a key made of a target and a name that compares by value, with a nested comparer so the
 * key can be used in hashed collections.
 */
using System.Collections.Generic;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// A key of a target and a name, equal by value.
    /// </summary>
    internal class TargetNameKey
    {
        public TargetNameKey(string target, string name)
        {
            // Null becomes empty, so a null key and an empty-string key are equal and hashing
            // never meets a null string.
            Target = target ?? string.Empty;
            Name = name ?? string.Empty;
        }

        public string Target { get; private set; }

        public string Name { get; private set; }

        internal class EqualityComparer : IEqualityComparer<TargetNameKey>
        {
            public bool Equals(TargetNameKey x, TargetNameKey y)
            {
                return x.Target == y.Target && x.Name == y.Name;
            }

            public int GetHashCode(TargetNameKey key)
            {
                // XOR is symmetric, so ("A","B") and ("B","A") get the same hash. Equals still
                // tells them apart because it compares Target with Target and Name with Name.
                return key.Target.GetHashCode() ^ key.Name.GetHashCode();
            }
        }
    }
}
