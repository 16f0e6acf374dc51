using System;

namespace ValteMex.Licensing.Framework
{
    /// <summary>
    /// A licensed feature: how many instances the license grants and how many are not checked out.
    /// </summary>
    public class LicenseFeature
    {
        public LicenseFeature(string name, ulong maxValue)
        {
            Name = name;
            MaxValue = maxValue;
            Available = maxValue;
        }

        public string Name { get; }

        public ulong MaxValue { get; }

        public ulong Available { get; private set; }

        /// <summary>
        /// Takes up to the given number of instances; returns how many were taken.
        /// </summary>
        internal ulong Checkout(ulong instances)
        {
            lock (this)
            {
                ulong taken = Math.Min(instances, Available);
                Available -= taken;
                return taken;
            }
        }

        /// <summary>
        /// Gives back up to the given number of instances; returns how many came back.
        /// </summary>
        internal ulong Checkin(ulong instances)
        {
            lock (this)
            {
                ulong returned = Math.Min(instances, MaxValue - Available);
                Available += returned;
                return returned;
            }
        }
    }
}
