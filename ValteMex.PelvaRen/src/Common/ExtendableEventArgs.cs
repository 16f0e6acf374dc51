using System;
using System.Collections.Generic;

namespace ValteMex.PelvaRen.Common
{
    /// <summary>
    /// Represents a blank event.
    /// </summary>
    [Serializable]
    [System.Diagnostics.DebuggerStepThrough()]
    public class ExtendableEventArgs : EventArgs
    {
        /// <summary>
        /// Additional custom objects to be carried together with the event.
        /// </summary>
        public IDictionary<string, object> Args { get; set; }

        /// <summary> 
        /// Initializes a new instance of the <see cref="ExtendableEventArgs"/> class.
        /// </summary> 
        public ExtendableEventArgs()
        {}

        /// <summary> 
        /// Initializes a new instance of the <see cref="ExtendableEventArgs"/> class.
        /// </summary>
        /// <param name="args">Additional custom objects to be carried together
        /// with the event</param>
        public ExtendableEventArgs(IDictionary<string, object> args)
        {
            this.Args = args;
        }

        /// <summary> 
        /// If any of the contents of <see cref="Args"/> cannot be serialized they
        /// will be removed to ensure this whole object can be serialized.
        /// </summary>
        public void RemoveNotSerializable()
        {
            // Null Args means nothing to strip, so the call does nothing.
            if (null == Args)
                return;

            // Removal is deferred to a second pass because the dictionary cannot be changed while
            // it is being enumerated.
            IDictionary<string, object> nsKeys = null;
            foreach (var nvp in Args)
            {
                // Null values are kept; only entries whose runtime type is not marked serializable
                // are dropped.
                if (null != nvp.Value && !nvp.Value.GetType().IsSerializable)
                {
                    if (null == nsKeys)
                        nsKeys = new Dictionary<string, object>();

                    // The whole key/value pair is stored so the removal below matches on both key
                    // and value.
                    nsKeys.Add(nvp);
                }
            }

            if (null != nsKeys)
            {
                foreach (var nvp in nsKeys)
                {
                    Args.Remove(nvp);
                }
            }
        }
    }
}
