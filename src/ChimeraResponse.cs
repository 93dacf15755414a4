/*
 * Holds the service's JSON reply to a setup confirmation; confirm treats errorCode 0 as success.
 */
namespace Chimera
{
    using System;

    public class ChimeraResponse
    {
        public uint errorCode { get; set; }

        [Obsolete("Use errorCode instead.")]
        public uint error { get; set; }

        public string message { get; set; }

        public DateTime dts { get; set; }
    }
}
