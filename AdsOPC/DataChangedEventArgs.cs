using System;

namespace JALMENO.AdsOPC
{
    public class DataChangedEventArgs : EventArgs
    {
        public string ItemName { get; set; }

        /// <summary>
        /// Always an object[]: a scalar value as one element, an array value as its elements.
        /// </summary>
        public object States { get; set; }
    }
}
